/*
 * Keeps only the first byte of an Ok reply as MacroId; the bytes after it are not read, and
 * MacroId stays 0 otherwise.
 */
namespace RennoVex.Responses
{
    public class GetMacroStatusResponse : DeviceResponse
    {
        // [macroId, cmdHi, cmdLo]
        public GetMacroStatusResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
            if (CanParse(data, 1))
            {
                MacroId = data[0];
            }
        }

        public byte MacroId { get; private set; }
    }
}
