/*
 * Only the reply code is kept; the payload bytes are not parsed.
 */
namespace RennoVex.Responses
{
    public class GetPersistentOptionFlagsResponse : DeviceResponse
    {
        public GetPersistentOptionFlagsResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
        }
    }
}
