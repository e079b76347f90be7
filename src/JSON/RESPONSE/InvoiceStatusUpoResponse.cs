/*
 * Reply to the common status query; upo is copied as received into the result line.
 */
namespace KsefClient.JSON.RESPONSE
{
    internal class InvoiceStatusUpoResponse
    {
        public string timestamp { get; set; }
        public string referenceNumber { get; set; }
        public int processingCode { get; set; }
        public string processingDescription { get; set; }
        public string upo { get; set; }
    }
}
