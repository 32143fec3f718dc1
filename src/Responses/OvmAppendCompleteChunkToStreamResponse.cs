/*
 * Only the reply code is kept; the payload bytes are ignored.
 */
namespace RennoVex.Responses
{
    public class OvmAppendCompleteChunkToStreamResponse : DeviceResponse
    {
        public OvmAppendCompleteChunkToStreamResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
        }
    }
}
