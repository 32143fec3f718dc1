/*
 * Parses a three-byte Ok payload into an id byte and a big-endian ushort at offset 1.
 */
using RennoVex.Utils;

namespace RennoVex.Responses
{
    public class UseConsumableResponse : DeviceResponse
    {
        // [id, remaining(2)]
        public UseConsumableResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
            // Fewer bytes or an error reply leave both properties at zero.
            if (CanParse(data, 3))
            {
                Id = data[0];
                QuantityRemaining = BitUtils.ToUInt16(data, 1, false);
            }
        }

        public byte Id { get; private set; }

        public ushort QuantityRemaining { get; private set; }
    }
}
