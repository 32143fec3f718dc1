/*
 * Holds the reply code alone; the payload bytes are not parsed.
 */
namespace RennoVex.Responses
{
    public class SoulBlockWriteModifiersResponse : DeviceResponse
    {
        public SoulBlockWriteModifiersResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
        }
    }
}
