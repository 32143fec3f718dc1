/*
 * Robot subclass with a fixed Bluetooth address and the generic initialization strategy. Its
 * Disconnect goes straight to the native bridge, with none of the state check or sleep command
 * that BB8 and Ollie use.
 */
using RennoVex.Internal.Initialization;
using RennoVex.Responses;
using RennoVex.Utils;
using RennoVex.Internal.Control;

namespace RennoVex
{
    public class MockRobot : RobotBase
    {
        public override string BluetoothAddress
        {
            get {
                return "AA:BB:CC:DD:EE:FF";
            }
        }

        public MockRobot( string id ) : base(id)
        {
            DLog.Verbose("MockRobot()");

            _initializationStrategy = new GenericRobotInitializationStrategy(this);
        }


        public override void Disconnect()
        {
            DisconnectNative();
        }
    }
}
