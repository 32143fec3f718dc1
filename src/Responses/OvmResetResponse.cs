/*
 * Holds only the reply code; the payload is dropped.
 */
namespace RennoVex.Responses
{
    public class OvmResetResponse : DeviceResponse
    {
        public OvmResetResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
        }
    }
}
