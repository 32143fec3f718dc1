/*
 * Keeps only the reply code; the payload bytes are not read.
 */
namespace RennoVex.Responses
{
    public class EraseStorageResponse : DeviceResponse
    {
        public EraseStorageResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
        }
    }
}
