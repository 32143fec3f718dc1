/*
 * Only the reply code survives; the payload is passed on and ignored.
 */
namespace RennoVex.Responses
{
    public class ReinitializeMacroExecutiveResponse : DeviceResponse
    {
        public ReinitializeMacroExecutiveResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
        }
    }
}
