/*
 * Builds each kind of bridge update from raw values. Byte codes are cast to their enum types
 * without any range check, so a byte matching no member gives an undefined enum value. Each update
 * does its work only when Perform is called.
 */
using RennoVex.Internal.Bridge.BridgeUpdate;

namespace RennoVex.Internal.Bridge{

    public static class BridgeUpdateFactory {

        public static IBridgeUpdate CreateResponseUpdate(string robotId, byte responseCode, byte deviceId, byte commandId, byte[] data)
        {
            return new ResponseUpdate(robotId, responseCode, deviceId, commandId, data);
        }

        public static IBridgeUpdate CreateAsyncUpdate(string robotId, byte deviceId, byte commandId, byte[] data)
        {
            return new AsyncUpdate(robotId, deviceId, commandId, data);
        }

        /// <summary>
        /// The byte becomes a NativeNotification by a plain cast.
        /// </summary>
        public static IBridgeUpdate CreateNotificationUpdate(string robotId, int modelNumber, byte notification)
        {
            return new NotificationUpdate(robotId, modelNumber, (NativeNotification)notification);
        }
        public static IBridgeUpdate CreateSignalStrengthUpdate(string robotId, int modelNumber, int signalStrength)
        {
            return new SignalStrengthUpdate(robotId, modelNumber, signalStrength);
        }
        public static IBridgeUpdate CreateRemoteSignalStrengthUpdate(string robotId, int signalStrength)
        {
            return new RemoteSignalStrengthUpdate(robotId, signalStrength);
        }
        /// <summary>
        /// Both bytes are cast to enums; a role matching neither Central nor Peripheral is logged
        /// and dropped when the update is performed.
        /// </summary>
        public static IBridgeUpdate CreateByteKeyValueShareConnectionStateUpdate(byte destination, byte state)
        {
            return new BridgeUpdate.ByteKeyValueShare.ConnectionStateUpdate((RennoVex.ByteKeyValueShare.LeDeviceRole)destination, (RennoVex.ByteKeyValueShare.ConnectionState)state);
        }

        /// <summary>
        /// The first byte of data becomes the message key when the update is performed.
        /// </summary>
        public static IBridgeUpdate CreateByteKeyValueShareDataUpdate(byte destination, byte[] data)
        {
            return new BridgeUpdate.ByteKeyValueShare.DataUpdate((RennoVex.ByteKeyValueShare.LeDeviceRole)destination, data);
        }

        /// <summary>
        /// SytavanBridgeBehaviour.ReceiveBridgeUpdate handles this update directly instead of
        /// queueing it.
        /// </summary>
        public static IBridgeUpdate CreateApplicationBackgroundUpdate(bool pause)
        {
            return new ApplicationBackgroundStateChangedUpdate(pause);
        }
        public static IBridgeUpdate CreateAppleWatchConnectedUpdate(bool connected)
        {
            return new AppleWatchConnectedUpdate(connected);
        }
        public static IBridgeUpdate CreateFirmwareNotificationUpdate(string robotId, byte notification)
        {
            return new BridgeUpdate.FirmwareBridge.NotificationUpdate(robotId, (FirmwareUpdate.FirmwareNotification)notification);
        }
        public static IBridgeUpdate CreateFirmwareProgressUpdate(string robotId, float progress)
        {
            return new BridgeUpdate.FirmwareBridge.ProgressUpdate(robotId, progress);
        }
        /// <summary>
        /// The error byte is cast straight to FirmwareError.
        /// </summary>
        public static IBridgeUpdate CreateFirmwareErrorUpdate(string robotIdString, byte errorCode)
        {

            return new BridgeUpdate.FirmwareBridge.ErrorUpdate(robotIdString, (FirmwareUpdate.FirmwareError)errorCode);
        }

        public static IBridgeUpdate CreateBluetoothStateUpdate(BluetoothState bluetoothState)
        {
            return new BluetoothStateUpdate(bluetoothState);
        }

    }
}
