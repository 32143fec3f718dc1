/*
 * Decodes the whole Ok payload as ASCII and strips trailing zero bytes.
 */
using System.Text;

namespace RennoVex.Responses
{
    public class GetSkuResponse : DeviceResponse
    {
        public GetSkuResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
            // A length of 0 lets any non-null payload through, so an empty one gives ""; on error
            // SkuString stays null.
            if (CanParse(data, 0))
            {
                SkuString = Encoding.ASCII.GetString(data).TrimEnd('\0');
            }
        }

        public string SkuString { get; private set; }
    }
}
