/*
 * Carries a native notification for one robot. When performed, it looks the robot up by id and
 * model number, casts it to RobotBase and delivers the notification.
 */
using RennoVex.Utils;

namespace RennoVex.Internal.Bridge.BridgeUpdate
{
    class NotificationUpdate : IBridgeUpdate
    {
        private readonly string _robotId;
        private readonly int _modelNumber;
        private readonly NativeNotification _notification;

        public NotificationUpdate(string robotId, int modelNumber, NativeNotification notification)
        {
            _robotId = robotId;
            _modelNumber = modelNumber;
            _notification = notification;
        }

        #region IBridgeUpdate

        public void Perform()
        {
            ((RobotBase)RobotProvider.Instance.GetRobot(_robotId, _modelNumber)).ReceiveNativeNotification(_notification);
        }

        #endregion
    }
}
