/*
 * Takes a zero-padded name and a three-letter code from fixed offsets of an Ok reply, skipping the
 * address bytes between them.
 */
using System.Text;

namespace RennoVex.Responses
{
    public class GetBluetoothInfoResponse : DeviceResponse
    {
        // name (16 bytes ASCII, zero-padded), address (12 ASCII hex), a zero byte, colour code (3 ASCII letters)
        private const int NameLength = 16;
        /// <summary>
        /// The 16 name bytes, 12 address bytes and one zero byte add up to 29, where the code
        /// starts.
        /// </summary>
        private const int ColorCodeOffset = 29;
        private const int ColorCodeLength = 3;

        public GetBluetoothInfoResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
            // At least 32 bytes are needed; otherwise Name and ColorCode stay null.
            if (CanParse(data, ColorCodeOffset + ColorCodeLength))
            {
                // Trailing zero padding is cut from the name, while the code is kept exactly as
                // sent.
                Name = Encoding.ASCII.GetString(data, 0, NameLength).TrimEnd('\0');
                ColorCode = Encoding.ASCII.GetString(data, ColorCodeOffset, ColorCodeLength);
            }
        }

        public string Name { get; private set; }

        public string ColorCode { get; private set; }
    }
}
