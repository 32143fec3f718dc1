/*
 * Keeps only the reply code; the payload bytes are not stored or parsed.
 */
namespace RennoVex.Responses
{
    public class AbortProgramResponse : DeviceResponse
    {
        public AbortProgramResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
        }
    }
}
