/*
 * Holds the reply code only; the data bytes go unparsed.
 */
namespace RennoVex.Responses
{
    public class GetTemporaryOptionFlagsResponse : DeviceResponse
    {
        public GetTemporaryOptionFlagsResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
        }
    }
}
