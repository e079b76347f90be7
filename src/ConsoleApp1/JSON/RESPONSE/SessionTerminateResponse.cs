/*
 * Reply to session termination; its fields are reported in the final result line.
 */
namespace ConsoleApp1.JSON.RESPONSE
{
    class SessionTerminateResponse
    {
        public int processingCode { get; set; }
        public string processingDescription { get; set; }
        public string referenceNumber { get; set; }
        public string timestamp { get; set; }
    }
}
