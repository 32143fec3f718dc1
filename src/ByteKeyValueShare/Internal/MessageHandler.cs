using RennoVex.Internal.Bridge.BridgeUpdate.ByteKeyValueShare;
using RennoVex.Utils;

namespace RennoVex.ByteKeyValueShare.Internal
{
    /// <summary>
    /// Routes byte key value messages between the SDK and the platform's central and peripheral links.
    /// </summary>
    class MessageHandler : LazySingleton<MessageHandler>
    {
        // the platform's link managers, as the connection state updates find them
        readonly ICentral _central = ConnectionStateUpdate._central;
        /// <summary>
        /// Reading these statics triggers ConnectionStateUpdate's type initialisation, so its
        /// reflection lookup runs when this singleton is created.
        /// </summary>
        readonly IPeripheral _peripheral = ConnectionStateUpdate._peripheral;

        internal void HandleInboundMessage(byte key, byte[] value, LeDeviceRole destination)
        {
            // Keys claimed by the SDK reserved-key handler are consumed here and never reach a
            // link manager.
            if (SdkReservedKeyHandler.Instance.ParseKeyValuePairForSdkReservation(key, value, destination))
            {
                return;
            }

            ILinkManager linkManager = GetLinkManager(destination);
            // Only Central and Peripheral have a link manager; any other role is logged and the
            // message is dropped.
            if (linkManager == null)
            {
                DLog.Error("Cannot handle byte key value message for key {0}, {1} is not a valid LeDeviceRole", key, destination);
                return;
            }
            linkManager.HandleByteKeyValueMessage(key, value);
        }

        internal LeDeviceRole GetDeviceRole()
        {
            // Central is checked first, so if both links report Connected the role is Central.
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
            // Every destination other than Peripheral, Unknown included, is sent over the
            // peripheral link.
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
