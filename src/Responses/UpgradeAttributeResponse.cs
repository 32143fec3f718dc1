/*
 * Parses a five-byte Ok payload: an id byte at offset 0, then big-endian ushorts at offsets 1 and
 * 3.
 */
using RennoVex.Utils;

namespace RennoVex.Responses
{
    public class UpgradeAttributeResponse : DeviceResponse
    {
        // [attributeId, level(2), points(2)]
        public UpgradeAttributeResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
            // Shorter payloads or error replies leave all three properties at zero.
            if (CanParse(data, 5))
            {
                AttributeId = data[0];
                AttributeLevel = BitUtils.ToUInt16(data, 1, false);
                AttributePoints = BitUtils.ToUInt16(data, 3, false);
            }
        }

        public byte AttributeId { get; private set; }

        public ushort AttributeLevel { get; private set; }

        public ushort AttributePoints { get; private set; }
    }
}
