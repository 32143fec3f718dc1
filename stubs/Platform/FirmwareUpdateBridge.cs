// Stand-in for the platform's firmware update bridge: the firmware-update server and the flasher.
// It knows one latest firmware version, answers a check by the robot's firmware revision (from its
// versioning reply) and "flashes" by reporting progress, then Success. The answers go back the way the
// native bridge sends them: BridgeUpdateFactory + BridgeBase.Instance.Dispatch.
using RennoVex.Internal.Bridge;
using RennoVex.Internal.FirmwareUpdate;
using RennoVex.Internal.Version;

namespace RennoVex.Platform
{
    public class FirmwareUpdateBridge : IFirmwareUpdateBridge
    {
        public const float LatestVersion = 3.50f;

        private const int ProgressSteps = 4;

        public string GetUpdateVersion(string robotId)
        {
            return LatestVersion.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        public void CheckForUpdate(string robotId, bool useRemote)
        {
            IRobot robot = FindRobot(robotId);
            if (robot == null || robot.ConfigurationControl.Version == null)
            {
                DispatchError(robotId);
                return;
            }

            var notification = MajorMinorHelpers.IsGreaterThanOrEqual(robot.ConfigurationControl.Version.FirmwareRevision, LatestVersion)
                ? FirmwareNotification.UpToDate
                : FirmwareNotification.NeedsUpdate;
            BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateFirmwareNotificationUpdate(robotId, (byte)notification));
        }

        public void FlashLatestImage(string robotId, bool useRemote)
        {
            if (FindRobot(robotId) == null)
            {
                DispatchError(robotId);
                return;
            }

            for (int i = 1; i <= ProgressSteps; i++)
            {
                BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateFirmwareProgressUpdate(robotId, i / (float)ProgressSteps));
            }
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

        private static IRobot FindRobot(string robotId)
        {
            foreach (IRobot robot in RobotProvider.Instance.Robots)
            {
                if (robot.Identifier == robotId)
                {
                    return robot;
                }
            }
            return null;
        }

        private static void DispatchError(string robotId)
        {
            BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateFirmwareErrorUpdate(robotId, (byte)FirmwareError.Unknown));
        }
    }
}
