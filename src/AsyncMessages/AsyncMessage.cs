/*
 * Base class for messages the device sends on its own. Each subclass passes its raw payload to the
 * DeviceCommand base and overrides CommandId with the byte that identifies the message. Id reads
 * that same byte back as an AsyncId, so the two always agree.
 */
namespace RennoVex.AsyncMessages
{
    /// <summary>
    /// Abstract class for our async responses.
    /// </summary>
    public abstract class AsyncMessage : Commands.DeviceCommand
    {
        /// <summary>
        /// Async ids are listed here.
        /// </summary>
        public enum AsyncId : byte
        {
            PowerNotification = 0x01,
            Level1DiagnosticResponse = 0x02,
            SensorDataStreaming = 0x03,
            ConfigBlockContents = 0x04,
            PreSleepWarning =0x05,
            MacroMarker = 0x06,
            CollisionDetected = 0x07,
            OrbBasicPrintMessage = 0x08,
            OrbBasicErrorMessageAscii = 0x09,
            OrbBasicErrorMessageBinary = 0x0A,
            SelfLevelResult = 0x0B,
            GyroAxisLimitExceeded = 0x0C,
            SytavanSoulData = 0x0D,
            LevelUpNotification = 0x0E,
            ShieldDamageNotification = 0x0F,
            XpUpdateNotification = 0x10,
            BoostUpdateNotification = 0x11,
            OvmErrorNotification = 0x12,
            OvmAsynchronousMessage = 0x13,
            GoingToSleepNotification = 0x14,
            Level1DiagnosticsChunk = 0x15,
        }

        public AsyncMessage(byte[] data) : base(data)
        {

        }

        /// <summary>
        /// Casts CommandId without any check. A byte that matches no AsyncId member, such as one
        /// carried by ByteAsyncMessage, still casts and gives an unnamed enum value.
        /// </summary>
        public AsyncId Id
        {
            get { return (AsyncId)CommandId; }
        }

        /// <summary>
        /// Fixed at zero for every async message, so subclasses only need to supply CommandId.
        /// </summary>
        public override byte DeviceId
        {
            get { return 0x0; }
        }
    }
}
