/*
 * Parses a six-byte Ok payload as a big-endian ushort quantity followed by a big-endian uint.
 */
using RennoVex.Utils;

namespace RennoVex.Responses
{
    public class BuyConsumableResponse : DeviceResponse
    {
        // [quantity(2), cores(4)]
        public BuyConsumableResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
            // Shorter payloads or error replies leave both properties at zero.
            if (CanParse(data, 6))
            {
                Quantity = BitUtils.ToUInt16(data, 0, false);
                CoresRemaining = BitUtils.ToUInt32(data, 2, false);
            }
        }

        public ushort Quantity { get; private set; }

        public uint CoresRemaining { get; private set; }
    }
}
