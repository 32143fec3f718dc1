// Stand-in for the phone's native BLE peripheral of the byte key value share: the link to the other phone's
// central is looped back inside this one process (see LoopbackLink).
using System;
using RennoVex.ByteKeyValueShare;

namespace RennoVex.Platform.ByteKeyValueShare
{
    public class Peripheral : IPeripheral
    {
        private static readonly Peripheral _instance = new Peripheral();

        private EventHandler<ReceivedMessageEventArgs> _peripheralReceivedDataInvoker;
        private EventHandler<LinkStateChangedEventArgs> _peripheralToCentralConnectionStateChangedInvoker;
        private ConnectionState _state = ConnectionState.Disconnected;

        public static Peripheral Instance
        {
            get { return _instance; }
        }

        public event EventHandler<ReceivedMessageEventArgs> PeripheralReceivedData
        {
            add { _peripheralReceivedDataInvoker += value; }
            remove { _peripheralReceivedDataInvoker -= value; }
        }

        public event EventHandler<LinkStateChangedEventArgs> PeripheralToCentralConnectionStateChanged
        {
            add { _peripheralToCentralConnectionStateChangedInvoker += value; }
            remove { _peripheralToCentralConnectionStateChangedInvoker -= value; }
        }

        public ConnectionState State
        {
            get { return _state; }
        }

        public void StartAdvertising()
        {
            LoopbackLink.SetAdvertising(true);
        }

        public void StopAdvertising()
        {
            LoopbackLink.SetAdvertising(false);
        }

        public void SendMessage(byte key, byte[] value)
        {
            LoopbackLink.Send(LeDeviceRole.Central, key, value);
        }

        public void HandleLinkStateChange(ConnectionState state)
        {
            _state = state;
            if (_peripheralToCentralConnectionStateChangedInvoker != null)
            {
                _peripheralToCentralConnectionStateChangedInvoker(this, new LinkStateChangedEventArgs { State = state });
            }
        }

        public void HandleByteKeyValueMessage(byte key, byte[] value)
        {
            if (_peripheralReceivedDataInvoker != null)
            {
                _peripheralReceivedDataInvoker(this, new ReceivedMessageEventArgs { Key = key, Value = value });
            }
        }
    }
}
