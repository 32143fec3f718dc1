/*
 * Defines an LE robot that adds oval and persistent-page controls and uses its own initialization
 * strategy. Its disconnect puts the robot to sleep unless a background connection is being
 * maintained.
 */
using RennoVex.Internal.Control;
using RennoVex.Internal.Initialization;
using RennoVex.Language;
using RennoVex.Utils;

namespace RennoVex
{
    public class BB8 : RobotLE, IOvalCompatibleRobot
    {
        public BB8( string id ) : base(id)
        {
            OvalControl = new OvalControl(this);
            PersistentPageControl = new PersistentPageControl(this);
            _initializationStrategy = new RayRobotInitializationStrategy(this);
        }

        public IPersistentPageControl PersistentPageControl { get; private set; }
        public IOvalControl OvalControl { get; private set; }

        public override void Disconnect()
        {
            if (!IsConnected) {
                DLog.Warn("Disconnect called on robot with invalid state: " + State);
                return;
            }

            DLog.Verbose("RayRobot.Disconnect()");

            // State is set before sleeping because RobotBase's State setter aborts initialization
            // when Disconnecting follows Connected.
            State = RobotState.Disconnecting;

            if (MaintainBackgroundConnection) {
                DLog.Warn("Maintain background connection is set, disconnecting without sleep");
                DisconnectNative();
            } else {
                Sleep();
            }
        }
    }
}
