/*
 * Sends roll and set-heading commands, and none of them ask for a response. Every heading is
 * normalized to 0 through 359 before it is packed into two bytes. Roll remembers the heading so
 * that Stop can roll at zero speed on the same heading.
 */
using RennoVex.Commands;
using RennoVex.Utils;

namespace RennoVex.Internal.Control
{
    public class DriveControl : AbstractFullyDisposable, IDriveable
    {
        private const byte DefaultRollMode = 0x01;

        private static readonly DeviceCommandId RollDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.Roll);
        private static readonly DeviceCommandId SetHeadingDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.SetHeading);

        private readonly IRobot _robot;
        private int _heading;

        public DriveControl(IRobot robot)
        {
            _robot = robot;
        }

        public void Roll(int heading, float speed)
        {
            Roll(heading, speed, DefaultRollMode);
        }

        /// <summary>
        /// Rolls at heading (degrees) and speed (0 to 1.0) in the given mode.
        /// </summary>
        public void Roll(int heading, float speed, byte mode)
        {
            // Normalizing also handles negative input, for example -90 gives ((-90 % 360) + 360) %
            // 360 = 270, and 450 gives 90.
            _heading = NormalizeHeading(heading);
            // The payload is the speed scaled to a byte, then the two heading bytes, then the
            // mode. The scaled speed is truncated, so 0.5 gives 127.
            var headingBytes = BitUtils.UnsignedValueToByteArray((ushort)_heading, 2);
            // like the LED commands, drive commands ask for no response
            _robot.SendCommand(new ByteCommand(RollDci,
                new byte[] { (byte)(speed * 255f), headingBytes[0], headingBytes[1], mode }) { RequestsResponse = false });
        }

        public void SetHeading(int heading)
        {
            // SetHeading does not update _heading, so a later Stop uses the last Roll heading, or
            // 0 if Roll was never called.
            var headingBytes = BitUtils.UnsignedValueToByteArray((ushort)NormalizeHeading(heading), 2);
            _robot.SendCommand(new ByteCommand(SetHeadingDci, headingBytes) { RequestsResponse = false });
        }

        public void Stop()
        {
            Roll(_heading, 0.0f);
        }

        protected override void Dispose(bool disposing)
        {
        }

        private static int NormalizeHeading(int heading)
        {
            return ((heading % 360) + 360) % 360;
        }
    }
}
