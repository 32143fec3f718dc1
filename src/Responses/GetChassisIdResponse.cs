/*
 * Reads the first two bytes of an Ok reply as a big-endian ushort, so 0x01 0x02 gives 258.
 * Otherwise ChassisId stays 0.
 */
using RennoVex.Utils;

namespace RennoVex.Responses
{
    public class GetChassisIdResponse : DeviceResponse
    {
        public GetChassisIdResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
            if (CanParse(data, 2))
            {
                ChassisId = BitUtils.ToUInt16(data, 0, false);
            }
        }

        public ushort ChassisId { get; private set; }
    }
}
