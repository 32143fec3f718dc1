/*
 * Reads the first four bytes of an Ok reply as a big-endian uint; shorter or error replies leave
 * Crc at 0.
 */
using RennoVex.Utils;

namespace RennoVex.Responses
{
    public class GetPersistentPageCrcResponse : DeviceResponse
    {
        public GetPersistentPageCrcResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
            if (CanParse(data, 4))
            {
                Crc = BitUtils.ToUInt32(data, 0, false);
            }
        }

        public uint Crc { get; private set; }
    }
}
