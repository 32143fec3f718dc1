/*
 * Relays Bluetooth state from a platform bridge to subscribers. RequestBluetoothState finds the
 * bridge type by assembly-qualified name and invokes its public static RequestBluetoothState
 * through reflection. The result arrives later through ReceiveBluetoothState, which forwards it to
 * the handlers attached to the static BluetoothStateReceived event.
 */
using System;
using RennoVex.Platform;
using RennoVex.Utils;

namespace RennoVex
{
    public static class BluetoothStateMonitor
    {
        public delegate void BluetoothStateReceivedHandler( BluetoothState bluetoothState );
        public static event BluetoothStateReceivedHandler BluetoothStateReceived
        {
            add { _bluetoothStateReceivedInvoker += value; }
            remove { _bluetoothStateReceivedInvoker -= value; }
        }

        private static BluetoothStateReceivedHandler _bluetoothStateReceivedInvoker;

        public static void RequestBluetoothState()
        {
            // RobotProvider.Instance is only checked as a sign that the platform bridge is
            // present.
            if (RobotProvider.Instance == null) {
                throw new InvalidOperationException("Cannot find RobotProvider, which means the whole bridge is missing.");
            }
                
            Type bridgeType = Type.GetType("RennoVex.Platform.BluetoothStateBridge, Assembly-CSharp-firstpass");

            DLog.Verbose("Got bridge type: " + bridgeType);

            bridgeType.GetMethod("RequestBluetoothState", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Invoke(null, null);
        }

        internal static void ReceiveBluetoothState( BluetoothState state )
        {
            // With no subscribers, the received state is dropped.
            if (_bluetoothStateReceivedInvoker != null) {
                _bluetoothStateReceivedInvoker(state);
            }
        }
    }
}
