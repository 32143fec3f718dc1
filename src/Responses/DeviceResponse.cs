namespace RennoVex.Responses
{
    /// <summary>
    /// A robot's reply to a command. An error reply carries no data.
    /// </summary>
    public abstract class DeviceResponse
    {
        public enum ResponseCode : byte
        {
            Ok = 0x00,
            MainAppCorrupt = 0x34
        }

        protected DeviceResponse(byte responseCode, byte[] data)
        {
            Code = (ResponseCode)responseCode;
        }

        public ResponseCode Code { get; private set; }

        public bool IsOk
        {
            get { return Code == ResponseCode.Ok; }
        }

        /// <summary>
        /// True when the reply is Ok and holds at least length bytes to parse.
        /// </summary>
        protected bool CanParse(byte[] data, int length)
        {
            return IsOk && data != null && data.Length >= length;
        }
    }
}
