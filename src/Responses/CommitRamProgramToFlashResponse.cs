/*
 * Holds just the reply code; the payload is passed to the base and dropped.
 */
namespace RennoVex.Responses
{
    public class CommitRamProgramToFlashResponse : DeviceResponse
    {
        public CommitRamProgramToFlashResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
        }
    }
}
