/*
 * Keeps only the reply code; any data bytes are ignored.
 */
namespace RennoVex.Responses
{
    public class ReadAutoReconnectResponse : DeviceResponse
    {
        public ReadAutoReconnectResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
        }
    }
}
