using RennoVex.Utils;

namespace RennoVex.Internal.Bridge.BridgeUpdate.FirmwareBridge
{
    internal class NotificationUpdate : IBridgeUpdate
    {
        private readonly string _deviceId;
        private readonly FirmwareUpdate.FirmwareNotification _notification;

        public NotificationUpdate(string deviceId, FirmwareUpdate.FirmwareNotification notification)
        {
            _deviceId = deviceId;
            _notification = notification;
            DLog.Verbose("FirmwareBridgeNotificationUpdate({0}, {1})", deviceId, notification);
        }
        #region IBridgeUpdate

        public void Perform()
        {
            RobotProvider.Instance.GetRobot(_deviceId).FirmwareControl.ReceiveFirmwareNotification(_notification);
        }

        #endregion
    }
}
