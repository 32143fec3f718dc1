using RennoVex.Utils;

namespace RennoVex.Internal.Bridge.BridgeUpdate
{
    class NotificationUpdate : IBridgeUpdate
    {
        private readonly string _deviceId;
        private readonly int _modelNumber;
        private readonly NativeNotification _notification;

        public NotificationUpdate(string deviceId, int modelNumber, NativeNotification notification)
        {
            _deviceId = deviceId;
            _modelNumber = modelNumber;
            _notification = notification;
        }

        #region IBridgeUpdate

        public void Perform()
        {
            ((RobotBase)RobotProvider.Instance.GetRobot(_deviceId, _modelNumber)).ReceiveNativeNotification(_notification);
        }

        #endregion
    }
}
