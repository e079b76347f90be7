/*
 * JSON body of the invoice send call: a SHA-256 hash with the file size, and the invoice payload
 * as Base64 text.
 */
namespace ConsoleApp1.JSON.REQUEST
{
    class InvoiceSendRequest
    {
        public invoiceHashClass invoiceHash{ get; set; }

        public invoicePayloadClass invoicePayload { get; set; }

        /// <summary>
        /// Creates every nested object up front, so callers can set hashSHA and payload fields
        /// directly; fileSize stays 0 until the caller fills it.
        /// </summary>
        public InvoiceSendRequest()
        {
            invoiceHash = new invoiceHashClass();
            invoiceHash.hashSHA = new hashSHAClass();
            invoiceHash.fileSize = 0;

            invoicePayload = new invoicePayloadClass();
                        
        }
    }

    class invoiceHashClass
    {
        public hashSHAClass hashSHA { get; set; }
        public long fileSize { get; set; }

    }

    class hashSHAClass
    {
        public string algorithm { get; set; }
        public string encoding { get; set; }
        public string value { get; set; }
    }


    class invoicePayloadClass
    {
        public string type { get; set; }
        public string invoiceBody { get; set; }
    }


}
