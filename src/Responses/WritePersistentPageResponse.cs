/*
 * Carries only the response code of a persistent page write reply.
 */
namespace RennoVex.Responses
{
    public class WritePersistentPageResponse : DeviceResponse
    {
        public WritePersistentPageResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
        }
    }
}
