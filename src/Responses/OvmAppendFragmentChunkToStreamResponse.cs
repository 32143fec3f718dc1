/*
 * Keeps the reply code alone; the data bytes are not parsed.
 */
namespace RennoVex.Responses
{
    public class OvmAppendFragmentChunkToStreamResponse : DeviceResponse
    {
        public OvmAppendFragmentChunkToStreamResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
        }
    }
}
