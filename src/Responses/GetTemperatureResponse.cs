/*
 * Keeps only the reply code; any payload bytes are dropped.
 */
namespace RennoVex.Responses
{
    public class GetTemperatureResponse : DeviceResponse
    {
        public GetTemperatureResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
        }
    }
}
