using RennoVex.Commands;
using RennoVex.Internal.Control;
using RennoVex.Internal.Initialization;
using RennoVex.Utils;

namespace RennoVex
{
    /// <summary>
    /// SPRK+
    /// </summary>
    public class SPRKPlus : RobotLE, IBackLEDHandler, ISytavan
    {
        /// <summary>
        /// Creates the robot with the specified identifier.
        /// </summary>
        /// <param name="id">The robot identifier.</param>
        public SPRKPlus(string id) : base(id)
        {
            // Soft calibration starts off with a zero offset, the same defaults Sytavan uses.
            SoftCalibrateEnable = false;
            SoftCalibrateOffset = 0;

            // The Sytavan strategy is reused, so this robot is initialized as a Sytavan is.
            _initializationStrategy = new SytavanInitializationStrategy(this);
        }

        public bool SoftCalibrateEnable { get; set; }

        public int SoftCalibrateOffset { get; set; }

        /// <summary>
        /// <para>
        /// Set SPRK+ Stabilization.
        /// </para>
        /// </summary>
        /// <param name="stabilization">Enables or disables stabilization</param>
        public void SetStabilization(bool stabilization)
        {
            // The payload is one byte: 1 turns stabilization on and 0 turns it off.
            ByteCommand command = new ByteCommand(DeviceId.Sytavan,
                SytavanCommandId.Stabilization,
                new byte[] { (byte)(stabilization ? 0x1 : 0x0) });
            SendCommand(command);
        }

        public bool HasFirmwareSoul
        {
            // This is a fixed false, whatever firmware the robot reports.
            get { return false; }
        }

        public ISoulControl SoulControl { get; set; }
        public bool IsS3
        {
            // This is a fixed false, unlike Sytavan, which reads it from the model number.
            get { return false; }
        }

        /// <summary>
        /// Allows you to roll the SPRK+ at a given
        /// heading and speed values.
        /// </summary>
        /// <param name="heading">
        /// heading {Byte, 0-359}
        /// 0 is straight, 90 is right, 180 is back, and 270 is left
        /// </param>
        /// <param name="speed">
        /// The speed value is a scale factor between {0 - 1.0}
        /// where 0 is stopped and 1.0 is max speed
        /// </param>
        public void Roll(int heading, float speed)
        {
            DriveControl.Roll(heading, speed);
        }

        /// <summary>
        /// Will attempt to bring the SPRK+ to a stop.
        /// </summary>
        public void Stop()
        {
            DriveControl.Stop();
        }

        /// <summary>
        /// Allows you to spin the SPRK+ in place at a given heading
        /// </summary>
        /// <param name="heading">
        /// heading {Byte, 0-359}
        /// 0 is straight, 90 is right, 180 is back, and 270 is left
        /// </param>
        public void Spin(int heading)
        {
            // Speed 0 with the extra 0x02 argument, the same call Sytavan.Spin makes.
            DriveControl.Roll(heading, 0.0f, 0x02);
        }

        /// <summary>
        /// Sets the heading of the SPRK+ drive system
        /// </summary>
        /// <param name="heading">
        /// heading {Byte, 0-359}
        /// 0 is straight, 90 is right, 180 is back, and 270 is left
        /// </param>
        public void SetHeading(int heading)
        {
            DriveControl.SetHeading(heading);
        }

        /// <summary>
        /// Disconnects the <see cref="RobotLE"/>
        /// </summary>
        public override void Disconnect()
        {
            // Calling this when not connected only logs a warning and returns, with no exception.
            if (!IsConnected)
            {
                DLog.Warn("Disconnect called on robot with invalid state: " + State);
                return;
            }

           
            DLog.Verbose("SPRKPlus.Disconnect()");
            // With a background connection kept, the native link is dropped directly. Otherwise
            // the robot is only sent Sleep() here.
            if (MaintainBackgroundConnection)
            {
                DLog.Warn("Maintain background connection is set, disconnecting without sleep");
                DisconnectNative();
            }
            else
            {
                Sleep();
            }
        }

        public override void Reset()
        {
            // The soul control is disposed before the base reset. The cast throws if the assigned
            // object is not a SoulControl.
            if (SoulControl != null)
            {
                ((SoulControl)SoulControl).Dispose();
            }

            base.Reset();
        }

    }
}
