// Stand-in for the platform's firmware update bridge: the firmware-update server and the flasher.
// It knows one latest firmware version, answers a check by the robot's firmware revision (from its
// versioning reply) and "flashes" a connected robot by reporting progress, writing the latest version into
// the simulated robot, then Success. The answers go back the way the native bridge sends them:
// BridgeUpdateFactory + BridgeBase.Instance.Dispatch.
using RennoVex.Internal.Bridge;
using RennoVex.Internal.FirmwareUpdate;
using RennoVex.Internal.Version;
using RennoVex.Utils;

namespace RennoVex.Platform
{
    public class FirmwareUpdateBridge : IFirmwareUpdateBridge
    {
        private const byte LatestMainAppVersion = 3;
        private const byte LatestMainAppRevision = 50;

        public const float LatestVersion = LatestMainAppVersion + LatestMainAppRevision / 100f;
        private const int ProgressSteps = 4;

        public string GetUpdateVersion(string robotId)
        {
            return LatestVersion.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// NeedsUpdate or UpToDate by the versioning the robot gave since it last connected; without it, Unknown.
        /// </summary>
        public void CheckForUpdate(string robotId, bool useRemote)
        {
            IRobot robot = FindRobot(robotId);
            if (robot == null)
            {
                return;
            }
            if (robot.ConfigurationControl.Version == null)
            {
                DispatchError(robotId, FirmwareError.Unknown);
                return;
            }

            var notification = MajorMinorHelpers.IsGreaterThanOrEqual(robot.ConfigurationControl.Version.FirmwareRevision, LatestVersion)
                ? FirmwareNotification.UpToDate
                : FirmwareNotification.NeedsUpdate;
            BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateFirmwareNotificationUpdate(robotId, (byte)notification));
        }

        /// <summary>
        /// A robot that is not connected does not answer the flasher: ResponseTimeoutCountExceeded.
        /// </summary>
        public void FlashLatestImage(string robotId, bool useRemote)
        {
            IRobot robot = FindRobot(robotId);
            if (robot == null)
            {
                return;
            }
            SimulatedRobot simulatedRobot = SimulatedRobot.Get(robotId);
            if (!robot.IsConnected || simulatedRobot == null)
            {
                DispatchError(robotId, FirmwareError.ResponseTimeoutCountExceeded);
                return;
            }

            for (int i = 1; i <= ProgressSteps; i++)
            {
                BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateFirmwareProgressUpdate(robotId, i / (float)ProgressSteps));
            }
            simulatedRobot.MainAppVersion = LatestMainAppVersion;
            simulatedRobot.MainAppRevision = LatestMainAppRevision;
            BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateFirmwareNotificationUpdate(robotId, (byte)FirmwareNotification.Success));
        }

        public void SetAccessCode(string robotId, string accessCode)
        {
        }

        public void SetLocalFirmwareVersioningPath(string robotId, string path)
        {
        }

        public void SetFirmwareServerRootUrl(string url)
        {
        }

        /// <summary>
        /// The SDK's robot of this identifier. The native bridge only ever hears of robots the SDK knows, and the
        /// SDK's firmware updates look the robot up by its identifier, so an unknown one is only logged.
        /// </summary>
        private static IRobot FindRobot(string robotId)
        {
            foreach (IRobot robot in RobotProvider.Instance.Robots)
            {
                if (robot.Identifier == robotId)
                {
                    return robot;
                }
            }
            DLog.Error("FirmwareUpdateBridge: no robot {0}", robotId);
            return null;
        }

        private static void DispatchError(string robotId, FirmwareError error)
        {
            BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateFirmwareErrorUpdate(robotId, (byte)error));
        }
    }
}
