/*
 * Payload holding a request id string and an upload path string.
 */
namespace Dorrevio.Net.RSE
{
    public class RequestLogs : RSEDataObject
    {
        public string RequestId { get; set; }
        public string UploadPath { get; set; }
    }
}
