/*
 * Reads the first four bytes of an Ok reply as a big-endian uint; otherwise CoresRemaining stays
 * 0.
 */
using RennoVex.Utils;

namespace RennoVex.Responses
{
    public class GrantCoresResponse : DeviceResponse
    {
        public GrantCoresResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
            if (CanParse(data, 4))
            {
                CoresRemaining = BitUtils.ToUInt32(data, 0, false);
            }
        }

        public uint CoresRemaining { get; private set; }
    }
}
