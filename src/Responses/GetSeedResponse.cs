/*
 * Reads four big-endian bytes of an Ok reply into Password; shorter or error replies leave it 0.
 */
using RennoVex.Utils;

namespace RennoVex.Responses
{
    public class GetSeedResponse : DeviceResponse
    {
        public GetSeedResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
            if (CanParse(data, 4))
            {
                Password = BitUtils.ToUInt32(data, 0, false);
            }
        }

        public uint Password { get; private set; }
    }
}
