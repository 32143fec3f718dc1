namespace RennoVex.AsyncMessages
{
    /// <summary>
    /// Represents the message for sensor updates
    /// NOTE: This is not implemented into the SDK yet.
    /// </summary>
    public class SensorUpdateMessage : AsyncMessage
    {
        /// <summary>
        /// The payload is not parsed here; only the id is fixed.
        /// </summary>
        public SensorUpdateMessage(byte[] data) : base(data)
        {
        }

        public override byte CommandId
        {
            get { return (byte)AsyncId.SensorDataStreaming; }
        }
    }
}
