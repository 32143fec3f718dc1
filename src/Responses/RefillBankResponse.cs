/*
 * Holds just the reply code; payload bytes go unread.
 */
namespace RennoVex.Responses
{
    public class RefillBankResponse : DeviceResponse
    {
        public RefillBankResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
        }
    }
}
