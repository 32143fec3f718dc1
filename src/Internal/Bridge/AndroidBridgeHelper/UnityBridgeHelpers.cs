/*
 * String names of Java classes and their methods for the Android side: a Unity bridge for
 * discovery, connection, commands and SDK version queries, a firmware bridge for update checks and
 * flashing, and Android's Looper. Because these are plain strings, nothing checks them at compile
 * time, so each must match its Java name exactly, including case.
 */
namespace RennoVex.Internal.Bridge.AndroidBridgeHelper
{
    public static class UnityBridgeHelper
    {
        public const string Class = "com.ixdeno.unity.UnityBridge";

        public static class Method
        {
            /// <summary>
            /// The instance accessor name differs by class: sharedBridge here, but getInstance on
            /// the firmware bridge.
            /// </summary>
            public const string GetInstance = "sharedBridge";

            public const string StartDiscovery = "startDiscovery";
            public const string StopDiscovery = "stopDiscovery";

            public const string GetBtState = "getBluetoothState";

            public const string GetDiscoveryAgent = "getDiscoveryAgent";

            public const string SetMaxConnectedRobots = "setMaxConnectedRobots";

            public const string ConnectRobot = "connectRobot";
            public const string DisconnectRobot = "disconnectRobot";

            public const string SendCommand = "sendCommand";
            public const string Sleep = "sleep";

            public const string GetSerialNumber = "getSerialNumber";

            public const string SetRadioDescriptor = "setRadioDescriptor";
            public const string SetConnectStrategy = "setConnectStrategy";

            public const string SetProximitySignalStrengthThreshold =
                "setProximitySignalStrengthThreshold";

            public const string SetRobotNameToConnect = "setRobotNameToConnect";

            /// <summary>
            /// The Java names carry an SDK prefix that the C# constant names leave out.
            /// </summary>
            public const string GetMajorVersion = "getSDKMajorVersion";
            public const string GetMinorVersion = "getSDKMinorVersion";
            public const string GetBuildNumber = "getSDKBuildNumber";
        }
    }

    public static class FirmwareBridgeHelper
    {
        public const string Class = "com.ixdeno.firmware.unity.FirmwareBridge";

        public static class Method
        {
            public const string GetInstance = "getInstance";

            public const string CheckForFirmwareUpdate = "checkForUpdate";

            public const string FlashLatestImage = "flashLatestImage";

            public const string SetAccessCode = "setAccessCode";

            public const string SetLocalFirmwareVersioningUsingFilename =
                "setLocalFirmwareVersioningUsingFilename";

            public const string SetContext = "setContext";

            public const string GetUpdateVersion = "getUpdateVersion";

            public const string SetFirmwareServerRootUrl = "setFirmwareServerRootUrl";
        }
    }

    public static class LooperHelper
    {
        /// <summary>
        /// Looper.prepare attaches a message queue to the calling thread, and Android throws if it
        /// is called a second time on the same thread.
        /// </summary>
        public const string Class = "android.os.Looper";

        public static class Method
        {
            public const string Prepare = "prepare";
        }
    }
}
