/*
 * Byte command ids for the core device, grouped by hex range: 0x0x basics, 0x1x Bluetooth
 * settings, 0x2x power and charger, 0x30 bootloader jump, 0x4x diagnostics and 0x5x timing.
 */
namespace RennoVex
{
    public static class CoreCommandId
    {
        /// <summary>
        /// These values are consts, so callers compile them in and must be rebuilt if one changes.
        /// </summary>
        public const byte Ping = 0x01;
        public const byte Versioning = 0x02;
        public const byte ForceCharge = 0x0b;
        public const byte SetBluetoothName = 0x10;
        public const byte GetBluetoothInfo = 0x11;
        public const byte SetAutoReconnect = 0x12;
        public const byte GetAutoReconnect = 0x13;
        public const byte GetPowerState = 0x20;
        public const byte SetPowerNotification = 0x21;
        public const byte GoToSleep = 0x22;
        public const byte SetVoltageTripPoints = 0x24;
        public const byte SetInactivityTimeout = 0x25;
        public const byte GetChargerState = 0x26;
        public const byte GetFactoryConfigBlockCrc = 0x27;
        public const byte JumpToBootloader = 0x30;
        public const byte Level1Diagnostics = 0x40;
        public const byte Level1DiagnosticsChunked = 0x43;
        public const byte AssignTimeValue = 0x50;
        public const byte PollPacketTimes = 0x51;
    }
}
