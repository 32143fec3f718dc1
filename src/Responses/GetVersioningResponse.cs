/*
 * Builds a VersioningInfo only when an Ok reply holds at least VersioningInfo.Length bytes;
 * otherwise Versioning stays null.
 */
using RennoVex.Internal.Version;

namespace RennoVex.Responses
{
    public class GetVersioningResponse : DeviceResponse
    {
        public GetVersioningResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
            if (CanParse(data, VersioningInfo.Length))
            {
                Versioning = new VersioningInfo(data);
            }
        }

        public VersioningInfo Versioning { get; private set; }
    }
}
