
/*
 * When performed, passes the captured Bluetooth state to the static
 * BluetoothStateMonitor.ReceiveBluetoothState.
 */
namespace RennoVex.Internal.Bridge.BridgeUpdate
{
    public class BluetoothStateUpdate : IBridgeUpdate
    {
        BluetoothState _bluetoothState;

        public BluetoothStateUpdate(BluetoothState bluetoothState)
        {
            _bluetoothState = bluetoothState;
        }

        #region IBridgeUpdate

        public void Perform()
        {
            BluetoothStateMonitor.ReceiveBluetoothState(_bluetoothState);
        }
        #endregion
    }
}
