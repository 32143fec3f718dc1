/*
 * Holds only the reply code; the payload is discarded unparsed.
 */
namespace RennoVex.Responses
{
    public class ExecuteProgramResponse : DeviceResponse
    {
        public ExecuteProgramResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
        }
    }
}
