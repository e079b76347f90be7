/*
 * Reply to the invoice send call; elementReferenceNumber is the key later passed to the status
 * query.
 */
namespace ConsoleApp1.JSON.RESPONSE
{
    class InvoiceSendResponse
    {
        public string elementReferenceNumber { get; set; }
        public int processingCode { get; set; }
        public string processingDescription { get; set; }
        public string referenceNumber { get; set; }
        public string timestamp { get; set; }
    }
}
