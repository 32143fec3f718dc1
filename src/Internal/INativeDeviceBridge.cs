/*
 * Contract for the layer that writes commands to a native device. Each write names bridge flags, a
 * device id, a command id and a byte payload. The same contract also covers connecting, reading
 * the serial number, keeping a background connection and setting the signal-strength update
 * interval.
 */
using RennoVex.Internal.Control;
using RennoVex.Internal.FirmwareUpdate;

namespace RennoVex.Internal
{
    public interface INativeDeviceBridge
    {
        void WriteToNativeDevice(
            BridgeCommandFlags bridgeCommandFlags,
            byte deviceId,
            byte commandId,
            byte[] data
        );

        void Connect();

        void Disconnect();

        string GetSerialNumber();

        void SetMaintainBackgroundConnection(bool value);

        void SetRemoteSignalStrengthUpdateInterval(byte updateInterval);
    }
}
