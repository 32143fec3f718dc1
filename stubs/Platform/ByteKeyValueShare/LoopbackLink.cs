// Stand-in for the BLE link between two phones that the native byte key value share code keeps:
// both ends live in this one process and are looped back to each other here.
using RennoVex.ByteKeyValueShare;
using RennoVex.Internal.Bridge;
using RennoVex.Utils;

namespace RennoVex.Platform.ByteKeyValueShare
{
    /// <summary>
    /// The link shared by Central and Peripheral: an advertising peripheral and a discovering central link up,
    /// and what one end sends arrives at the other through the bridge, as the native code would deliver it.
    /// </summary>
    internal static class LoopbackLink
    {
        private static readonly object _lock = new object();
        private static bool _advertising;
        private static bool _discovering;
        private static bool _linked;

        internal static void SetAdvertising(bool advertising)
        {
            lock (_lock)
            {
                _advertising = advertising;
                TryLink();
            }
        }

        internal static void SetDiscovering(bool discovering)
        {
            lock (_lock)
            {
                _discovering = discovering;
                TryLink();
            }
        }

        internal static void Unlink()
        {
            lock (_lock)
            {
                if (!_linked)
                {
                    return;
                }
                _linked = false;
                DispatchState(ConnectionState.Disconnected);
            }
        }

        /// <summary>
        /// Sends key and value to the end whose role is <paramref name="destination"/>.
        /// </summary>
        internal static void Send(LeDeviceRole destination, byte key, byte[] value)
        {
            lock (_lock)
            {
                if (!_linked)
                {
                    DLog.Warn("Byte key value share is not linked, dropping message for key {0}", key);
                    return;
                }

                var data = new byte[value.Length + 1];
                data[0] = key;
                value.CopyTo(data, 1);
                BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateByteKeyValueShareDataUpdate((byte)destination, data));
            }
        }

        private static void TryLink()
        {
            if (_linked || !_advertising || !_discovering)
            {
                return;
            }
            _linked = true;
            DispatchState(ConnectionState.Connected);
        }

        private static void DispatchState(ConnectionState state)
        {
            BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateByteKeyValueShareConnectionStateUpdate((byte)LeDeviceRole.Central, (byte)state));
            BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateByteKeyValueShareConnectionStateUpdate((byte)LeDeviceRole.Peripheral, (byte)state));
        }
    }
}
