using System;
using System.Reflection;
using RennoVex.Utils;

namespace RennoVex.ByteKeyValueShare.Internal
{
    /// <summary>
    /// Routes byte key value messages between the SDK and the platform's central and peripheral links.
    /// </summary>
    class MessageHandler : LazySingleton<MessageHandler>
    {
        const string CentralTypeIdentifier = "RennoVex.Platform.ByteKeyValueShare.Central, Assembly-CSharp-firstpass";
        const string PeripheralTypeIdentifier = "RennoVex.Platform.ByteKeyValueShare.Peripheral, Assembly-CSharp-firstpass";
        const string InstanceIdentifier = "Instance";
        const BindingFlags InstanceBindingFlags = BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy;

        ICentral _central;
        IPeripheral _peripheral;

        protected override void Init()
        {
            _central = (ICentral)Type.GetType(CentralTypeIdentifier).GetProperty(InstanceIdentifier, InstanceBindingFlags).GetValue(null, null);
            _peripheral = (IPeripheral)Type.GetType(PeripheralTypeIdentifier).GetProperty(InstanceIdentifier, InstanceBindingFlags).GetValue(null, null);
        }

        internal void HandleInboundMessage(byte key, byte[] value, LeDeviceRole destination)
        {
            if (SdkReservedKeyHandler.Instance.ParseKeyValuePairForSdkReservation(key, value, destination))
            {
                return;
            }

            ILinkManager linkManager = GetLinkManager(destination);
            if (linkManager == null)
            {
                DLog.Error("Cannot handle byte key value message for key {0}, {1} is not a valid LeDeviceRole", key, destination);
                return;
            }
            linkManager.HandleByteKeyValueMessage(key, value);
        }

        internal LeDeviceRole GetDeviceRole()
        {
            if (_central.State == ConnectionState.Connected)
            {
                return LeDeviceRole.Central;
            }
            if (_peripheral.State == ConnectionState.Connected)
            {
                return LeDeviceRole.Peripheral;
            }
            return LeDeviceRole.Unknown;
        }

        /// <summary>
        /// Sends a message to the other end, whose role is <paramref name="destination"/>: a peripheral is reached over our central link.
        /// </summary>
        internal void NativeSendMessage(byte key, byte[] value, LeDeviceRole destination)
        {
            if (destination == LeDeviceRole.Peripheral)
            {
                _central.SendMessage(key, value);
            }
            else
            {
                _peripheral.SendMessage(key, value);
            }
        }

        ILinkManager GetLinkManager(LeDeviceRole role)
        {
            switch (role)
            {
                case LeDeviceRole.Central:
                    return _central;
                case LeDeviceRole.Peripheral:
                    return _peripheral;
                default:
                    return null;
            }
        }
    }
}
