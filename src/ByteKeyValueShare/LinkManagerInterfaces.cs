/*
 * Contracts for byte key/value messaging over a link, split into peripheral and central roles that
 * share state handling, sending and receiving through ILinkManager. Peripherals advertise and
 * raise events for received data and connection changes. Centrals discover, disconnect and raise
 * events for notifications and connection changes. A separate internal interface takes the
 * messages an implementation treats as reserved.
 */
using System;

namespace RennoVex.ByteKeyValueShare
{
    public interface ILinkManager
    {
        ConnectionState State { get; }

        void HandleLinkStateChange(ConnectionState state);

        void SendMessage(byte key, byte[] value);

        void HandleByteKeyValueMessage(byte key, byte[] value);
    }

    public interface IPeripheral : ILinkManager
    {
        event EventHandler<ReceivedMessageEventArgs> PeripheralReceivedData;

        event EventHandler<LinkStateChangedEventArgs> PeripheralToCentralConnectionStateChanged;

        void StartAdvertising();

        void StopAdvertising();
    }

    public interface ICentral : ILinkManager
    {
        event EventHandler<LinkStateChangedEventArgs> CentralToPeripheralConnectionStateChanged;

        event EventHandler<ReceivedMessageEventArgs> CentralReceivedNotification;

        void StartDiscovery();

        void StopDiscovery();

        void DisconnectPeripheral();
    }
}

namespace RennoVex.ByteKeyValueShare.Internal
{
    using RennoVex.Internal;

    internal interface IReservedMessageHandler
    {
        void HandleReservedMessage(byte key, byte[] value);
    }
}
