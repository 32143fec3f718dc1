/*
 * Keeps the reply code alone; any data bytes are ignored.
 */
namespace RennoVex.Responses
{
    public class FreeRefillBankResponse : DeviceResponse
    {
        public FreeRefillBankResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
        }
    }
}
