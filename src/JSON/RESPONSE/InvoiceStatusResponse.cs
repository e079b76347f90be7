/*
 * Shapes for the invoice status reply. InvoiceStatusResponse maps a 200 body.
 * InvoiceStatusResponseException maps any other body: an exception object with a list of code and
 * description details.
 */
using System;
using System.Collections.Generic;

namespace KsefClient.JSON.RESPONSE
{
    class InvoiceStatusResponse
    {
        public string elementReferenceNumber { get; set; }
        public InvoiceStatus invoiceStatus { get; set; }
        public int processingCode { get; set; }
        public string processingDescription { get; set; }
        public string referenceNumber { get; set; }
        public string timestamp { get; set; }


    }

    class InvoiceStatus
    {
        public string invoiceNumber { get; set; }
        public string ksefReferenceNumber { get; set; }
        public string acquisitionTimestamp { get; set; }

    }

    class InvoiceStatusResponseException
    {
        /// <summary>
        /// Inside this namespace, Exception resolves to the class below, not System.Exception.
        /// </summary>
        public Exception exception { get; set; }

    }

    class Exception
    {
        public string serviceCtx { get; set; }
        public string serviceCode { get; set; }
        public string serviceName { get; set; }
        /// <summary>
        /// Parsed as a DateTime, so a timestamp not in ISO 8601 form makes deserialization throw.
        /// </summary>
        public DateTime timestamp { get; set; }
        public string referenceNumber { get; set; }
        public List<ExceptionDetailList> exceptionDetailList { get; set; }
    }

    class ExceptionDetailList
    {
        public int exceptionCode { get; set; }
        public string exceptionDescription { get; set; }
    }
}
