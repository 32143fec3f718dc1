/*
 * Splits an Ok payload into consecutive big-endian uints.
 */
using RennoVex.Utils;

namespace RennoVex.Responses
{
    public class OvalGetStashHashesResponse : DeviceResponse
    {
        // one uint per stash
        public OvalGetStashHashesResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
            // Starting empty means error replies give an empty array rather than null.
            HashCodes = new uint[0];
            if (CanParse(data, 0))
            {
                // Integer division drops a trailing partial group, so 10 bytes give two values.
                HashCodes = new uint[data.Length / 4];
                for (int i = 0; i < HashCodes.Length; i++)
                {
                    HashCodes[i] = BitUtils.ToUInt32(data, i * 4, false);
                }
            }
        }

        public uint[] HashCodes { get; private set; }
    }
}
