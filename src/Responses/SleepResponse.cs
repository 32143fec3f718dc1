/*
 * Keeps the reply code only; any data is discarded.
 */
namespace RennoVex.Responses
{
    public class SleepResponse : DeviceResponse
    {
        public SleepResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
        }
    }
}
