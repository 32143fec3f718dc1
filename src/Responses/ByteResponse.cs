namespace RennoVex.Responses
{
    /// <summary>
    /// The response for a DCI that has no response class registered.
    /// </summary>
    public class ByteResponse : DeviceResponse
    {
        public ByteResponse(byte responseCode, byte deviceId, byte commandId, byte[] data) : base(responseCode, data)
        {
        }
    }
}
