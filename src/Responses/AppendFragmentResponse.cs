/*
 * Keeps only the reply code from the base class; any payload is ignored.
 */
namespace RennoVex.Responses
{
    public class AppendFragmentResponse : DeviceResponse
    {
        public AppendFragmentResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
        }
    }
}
