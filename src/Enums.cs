/*
 * Small enums and delegates shared across several namespaces: link connection states and roles,
 * bridge command flags, firmware errors and notifications, macro flags, ids and motor modes,
 * battery and charger states, and the delegate types for initialization steps and compile results.
 */
namespace RennoVex.ByteKeyValueShare
{
    public enum ConnectionState : byte
    {
        Connecting = 0,
        Connected,
        Disconnected,
        FailedConnect
    }

    public enum LeDeviceRole : byte
    {
        Central = 0,
        Peripheral,
        Unknown
    }
}

namespace RennoVex.Internal
{
    using System;

    [FlagsAttribute]
    public enum BridgeCommandFlags
    {
        /// <summary>
        /// The two bits are independent, so both can be set together, giving 0x03.
        /// </summary>
        RequestsReponse = 0x01,
        ResetInactivityTimeout = 0x02
    }

}

namespace RennoVex.Internal.FirmwareUpdate
{
    using System;

    /// <summary>
    /// Codes jump from 6 to 129, so they cannot be treated as one dense range.
    /// </summary>
    public enum FirmwareError
    {
        Unknown = 0,
        AlreadyCheckingForUpdate = 1,
        NoImage = 6,
        ResponseTimeoutCountExceeded = 129,
        PowerLow = 130,
        PageIllegal = 131,
        FlashFailed = 132,
        MainAppCorrupt = 133,
        InvalidFirmwareSize = 134,
        AlreadyUploading = 135
    }

    internal enum FirmwareNotification
    {
        NeedsUpdate = 0,
        UpToDate = 1,
        Success = 2
    }
}

namespace RennoVex.Internal.Initialization
{
    using Responses;

    public delegate void InitializationStepCompletedHandler(DeviceResponse response);
}

namespace RennoVex.Internal.Macros
{
    using System;

    [FlagsAttribute]
    public enum MacroFlags
    {
        /// <summary>
        /// Every member, None included, has bit 0x8000 set, so None is not zero and
        /// HasFlag(MacroFlags.None) is true for every member.
        /// </summary>
        None = 0x8000,
        MotorControl = 0x8100,
        ExclusiveDrive = 0x8200,
        StopOnDisconnect = 0x8400,
        InhibitIfConnected = 0x8800,
        EndMarker = 0x9000,
        Stealth = 0xA000,
        Unkillable = 0xC000,
        /// <summary>
        /// 0x8007 equals BypassSpeed | BypassBrightness | BypassShields, that is 0x8001 | 0x8002 |
        /// 0x8004.
        /// </summary>
        BypassLimits = 0x8007,
        BypassSpeed = 0x8001,
        BypassBrightness = 0x8002,
        BypassShields = 0x8004
    }

    public enum MacroId : byte
    {
        Temporary = 255
    }

    public enum MacroRawMotorMode : byte
    {
        Off = 0x00,
        Forward = 0x01,
        Reverse = 0x02,
        Brake = 0x03,
        Ignore = 0x04
    }
}

namespace RennoVex.Internal.Power
{
    public enum BatteryState : byte
    {
        Unknown = 0,
        Charging = 1,
        Ok = 2,
        Low = 3,
        Critical = 4
    }

    public enum ChargerState : byte
    {
        Unknown = 0,
        OutOfCharger = 1,
        InCharger = 2
    }
}

namespace RennoVex.Language
{
    using System;

    public delegate void CompileResultCallback(IntPtr callbackObject, bool errorOccurred, byte[] compiledCode, Int32[] packetSizes, string message);
}
