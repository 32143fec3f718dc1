/*
 * Carries a firmware notification for one robot and passes it to that robot's FirmwareControl when
 * performed. The constructor logs when the update is created, not when it is performed.
 */
using RennoVex.Utils;

namespace RennoVex.Internal.Bridge.BridgeUpdate.FirmwareBridge
{
    internal class NotificationUpdate : IBridgeUpdate
    {
        private readonly string _robotId;
        private readonly FirmwareUpdate.FirmwareNotification _notification;

        public NotificationUpdate(string robotId, FirmwareUpdate.FirmwareNotification notification)
        {
            _robotId = robotId;
            _notification = notification;
            DLog.Verbose("FirmwareBridgeNotificationUpdate({0}, {1})", robotId, notification);
        }
        #region IBridgeUpdate

        public void Perform()
        {
            RobotProvider.Instance.GetRobot(_robotId).FirmwareControl.ReceiveFirmwareNotification(_notification);
        }

        #endregion
    }
}
