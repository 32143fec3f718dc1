/*
 * Defines two bridge updates for the byte-key-value link. ConnectionStateUpdate sends a link state
 * change to the central or peripheral link manager, chosen by the destination role. DataUpdate
 * splits a raw message into a one-byte key and a value, then passes both to the message handler
 * with the destination. The central and peripheral instances are found by reflection from
 * assembly-qualified type names.
 */
using System;
using System.Reflection;
using RennoVex.Utils;

namespace RennoVex.Internal.Bridge.BridgeUpdate.ByteKeyValueShare
{
    class ConnectionStateUpdate : IBridgeUpdate
    {

        const string CentralTypeIdentifier = "RennoVex.Platform.ByteKeyValueShare.Central, Assembly-CSharp-firstpass";
        const string PeripheralTypeIdentifier = "RennoVex.Platform.ByteKeyValueShare.Peripheral, Assembly-CSharp-firstpass";
        const string InstanceIdentifier = "Instance";
        /// <summary>
        /// FlattenHierarchy lets the lookup find a public static Instance property that is declared
        /// on a base class of the target type.
        /// </summary>
        const BindingFlags InstanceBindingFlags = BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy;

        readonly RennoVex.ByteKeyValueShare.ConnectionState _state;
        readonly RennoVex.ByteKeyValueShare.LeDeviceRole _destination;


        public ConnectionStateUpdate(RennoVex.ByteKeyValueShare.LeDeviceRole destination, RennoVex.ByteKeyValueShare.ConnectionState state)
        {
            _state = state;
            _destination = destination;
        }

        /// <summary>
        /// Resolved once, when the class is first initialized; if the type name does not resolve,
        /// Type.GetType returns null and the initializer throws.
        /// </summary>
        internal static readonly RennoVex.ByteKeyValueShare.ICentral _central = (RennoVex.ByteKeyValueShare.ICentral)Type.GetType(CentralTypeIdentifier).GetProperty(InstanceIdentifier, InstanceBindingFlags).GetValue(null, null);

        internal static readonly RennoVex.ByteKeyValueShare.IPeripheral _peripheral = (RennoVex.ByteKeyValueShare.IPeripheral)Type.GetType(PeripheralTypeIdentifier).GetProperty(InstanceIdentifier, InstanceBindingFlags).GetValue(null, null);



        /// <summary>
        /// Picks the link manager for the destination role; any role other than Central or
        /// Peripheral is logged and dropped.
        /// </summary>
        public void Perform()
        {
            RennoVex.ByteKeyValueShare.ILinkManager linkManager = null;
            switch (_destination)
            {
                case RennoVex.ByteKeyValueShare.LeDeviceRole.Central:
                    linkManager = _central;
                    break;
                case RennoVex.ByteKeyValueShare.LeDeviceRole.Peripheral:
                    linkManager = _peripheral;
                    break;
                default:
                    DLog.Error("Cannot perform ByteKeyValueShareConnectionStateUpdate, {0} is not a valid LeDeviceRole", _destination);
                    return;
            }
            linkManager.HandleLinkStateChange(_state);
        }
    }

    class DataUpdate : IBridgeUpdate
    {
        readonly byte[] _data;
        readonly RennoVex.ByteKeyValueShare.LeDeviceRole _destination;

        public DataUpdate(RennoVex.ByteKeyValueShare.LeDeviceRole destination, byte[] data)
        {
            _destination = destination;
            _data = data;
        }
        /// <summary>
        /// _data must hold at least the key byte; for example, {0xC8, 0x00} yields key 0xC8 and
        /// value {0x00}, and {0xC8} yields an empty value.
        /// </summary>
        public void Perform()
        {
            var key = _data[0];
            var value = new byte[_data.Length - 1]; //message[0] is the key for the message
            Array.Copy(_data, 1, value, 0, value.Length);
            RennoVex.ByteKeyValueShare.Internal.MessageHandler.Instance.HandleInboundMessage(key, value, _destination);
        }
    }
}
