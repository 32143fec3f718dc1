// Stand-in for the phone's native BLE central of the byte key value share: the link to the other phone's
// peripheral is looped back inside this one process (see LoopbackLink).
using System;
using RennoVex.ByteKeyValueShare;

namespace RennoVex.Platform.ByteKeyValueShare
{
    public class Central : ICentral
    {
        private static readonly Central _instance = new Central();

        private EventHandler<LinkStateChangedEventArgs> _centralToPeripheralConnectionStateChangedInvoker;
        private EventHandler<ReceivedMessageEventArgs> _centralReceivedNotificationInvoker;
        private ConnectionState _state = ConnectionState.Disconnected;

        public static Central Instance
        {
            get { return _instance; }
        }

        public event EventHandler<LinkStateChangedEventArgs> CentralToPeripheralConnectionStateChanged
        {
            add { _centralToPeripheralConnectionStateChangedInvoker += value; }
            remove { _centralToPeripheralConnectionStateChangedInvoker -= value; }
        }

        public event EventHandler<ReceivedMessageEventArgs> CentralReceivedNotification
        {
            add { _centralReceivedNotificationInvoker += value; }
            remove { _centralReceivedNotificationInvoker -= value; }
        }

        public ConnectionState State
        {
            get { return _state; }
        }

        public void StartDiscovery()
        {
            LoopbackLink.SetDiscovering(true);
        }

        public void StopDiscovery()
        {
            LoopbackLink.SetDiscovering(false);
        }

        public void DisconnectPeripheral()
        {
            LoopbackLink.Unlink();
        }

        public void SendMessage(byte key, byte[] value)
        {
            LoopbackLink.Send(LeDeviceRole.Peripheral, key, value);
        }

        public void HandleLinkStateChange(ConnectionState state)
        {
            _state = state;
            if (_centralToPeripheralConnectionStateChangedInvoker != null)
            {
                _centralToPeripheralConnectionStateChangedInvoker(this, new LinkStateChangedEventArgs { State = state });
            }
        }

        public void HandleByteKeyValueMessage(byte key, byte[] value)
        {
            if (_centralReceivedNotificationInvoker != null)
            {
                _centralReceivedNotificationInvoker(this, new ReceivedMessageEventArgs { Key = key, Value = value });
            }
        }
    }
}
