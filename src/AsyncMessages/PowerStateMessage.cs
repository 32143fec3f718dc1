using RennoVex.Utils;
using RennoVex.Internal.Power;

namespace RennoVex.AsyncMessages
{
    /// <summary>
    /// Power notification sent by the core processor when the
    /// robot transitions to a different power state
    /// </summary>
    public class PowerStateMessage : AsyncMessage
    {
        public PowerStateMessage(byte[] data) : base(data)
        {
            // The byte is cast straight to BatteryState. An empty payload throws, and unlisted
            // values pass through unnamed.
            State = (BatteryState)data[0];
        }

        public BatteryState State { get; private set; }

        public override byte CommandId
        {
            get { return (byte)AsyncId.PowerNotification; }
        }
    }
}
