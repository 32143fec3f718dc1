// Stand-in for the platform's Bluetooth state bridge: the phone's Bluetooth radio, which is always Enabled here.
// The state goes back the way the native bridge sends it: BridgeUpdateFactory + BridgeBase.Instance.Dispatch.
using RennoVex.Internal.Bridge;

namespace RennoVex.Platform
{
    public static class BluetoothStateBridge
    {
        public static void RequestBluetoothState()
        {
            BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateBluetoothStateUpdate(BluetoothState.Enabled));
        }
    }
}
