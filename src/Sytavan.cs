using RennoVex.Commands;
using RennoVex.Internal.Control;
using RennoVex.Internal.Initialization;
using RennoVex.Internal.Version;
using RennoVex.Utils;

namespace RennoVex
{
    /// <summary>
    /// Classic-base counterpart of SPRKPlus with the same drive and stabilization calls. Here IsS3
    /// and HasFirmwareSoul come from the robot's reported version.
    /// </summary>
    public class Sytavan : RobotBase, IBackLEDHandler, ISytavan
    {
        /// <summary>
        /// Sytavan constructor - only RobotProvider should instantiate these!
        /// </summary>
        /// <param name="id"></param>
        public Sytavan(string id) : base(id)
        {
            SoftCalibrateEnable = false;
            SoftCalibrateOffset = 0;

            // The same initialization strategy as SPRKPlus.
            _initializationStrategy = new SytavanInitializationStrategy(this);
        }

        public override void Reset()
        {
            // The soul control is disposed first, then the base reset runs. The cast throws if the
            // assigned object is not a SoulControl.
            if (SoulControl != null)
            {
                ((SoulControl)SoulControl).Dispose();
            }

            base.Reset();
        }

        /// <summary>
        /// Returns a string with the Sytavan ID.
        /// </summary>
        public override string BluetoothAddress
        {
            // The Bluetooth address is the robot identifier itself.
            get { return Identifier; }
        }

        public bool IsS3
        {
            // True only when the reported model number is exactly 3.
            get { return ConfigurationControl.Version.ModelNumber == 3; }
        }

        public bool HasFirmwareSoul
        {
            get
            {
                MajorMinorVersion firmwareVersion = ConfigurationControl.Version.FirmwareRevision;
                // Both conditions are needed: model 3 with firmware 3.38 gives false, and model 2
                // gives false at any firmware.
                return (IsS3 && MajorMinorHelpers.IsGreaterThanOrEqual(firmwareVersion, 3.39f));
            }
        }

        /// <summary>
        /// Enables or disables Sytavan soft calibrate - default is disabled ( false )
        /// </summary>
        public bool SoftCalibrateEnable { get; set; }

        /// <summary>
        /// When <see cref="SoftCalibrateEnable"/> is <c>true</c>
        /// the value of this property is the soft calibrate offset in degrees.
        /// </summary>
        public int SoftCalibrateOffset { get; set; }

        /// <summary>
        /// The <see cref="SoulControl"/> object that handles soul communications. Use this to set your desired MatrixControl
        /// object that will be used to by the Soul services to control the display
        /// </summary>
        public RennoVex.Internal.Control.ISoulControl SoulControl { get; set; }

        /// <summary>
        /// Disconnects the robot
        /// </summary>
        public override void Disconnect()
        {
            // Calling this when not connected only logs a warning and returns.
            if (!IsConnected)
            {
                DLog.Warn("Disconnect called on robot with invalid state: " + State);
                return;
            }

            // Unlike SPRKPlus, this always drops the native link without sending Sleep, whether or
            // not a background connection is kept.
            DisconnectNative();
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Gives the name, then the state, in angle brackets.
            return string.Format("<Sytavan: {0} {1}>", Name, State);
        }

        /// <summary>
        /// <para>
        /// Set Sytavan Stabilization.
        /// </para>
        /// </summary>
        public void SetStabilization(bool stabilization)
        {
            // The payload is one byte: 1 turns stabilization on and 0 turns it off.
            ByteCommand command = new ByteCommand(DeviceId.Sytavan,
                SytavanCommandId.Stabilization,
                new byte[] { (byte)(stabilization ? 0x1 : 0x0) });
            SendCommand(command);
        }

        /// <summary>
        /// Allows you to roll Sytavan at a given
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
        /// Will attempt to bring Sytavan to a stop.
        /// </summary>
        public void Stop()
        {
            DriveControl.Stop();
        }

        /// <summary>
        /// Allows you to spin Sytavan in place at a given heading
        /// </summary>
        /// <param name="heading">
        /// heading {Byte, 0-359}
        /// 0 is straight, 90 is right, 180 is back, and 270 is left
        /// </param>
        public void Spin(int heading)
        {
            // Speed 0 with the extra 0x02 argument, the same call SPRKPlus.Spin makes.
            DriveControl.Roll(heading, 0.0f, 0x02);
        }

        /// <summary>
        /// Sets the heading of Sytavan's drive system
        /// </summary>
        /// <param name="heading">
        /// heading {Byte, 0-359}
        /// 0 is straight, 90 is right, 180 is back, and 270 is left
        /// </param>
        public void SetHeading(int heading)
        {
            DriveControl.SetHeading(heading);
        }
    }
}
