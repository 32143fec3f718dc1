namespace RennoVex.Internal.Bridge.BridgeUpdate.FirmwareBridge
{
    class ErrorUpdate : IBridgeUpdate
    {
        private readonly string _deviceId;
        private readonly FirmwareUpdate.FirmwareError _error;

        public ErrorUpdate(string deviceId, FirmwareUpdate.FirmwareError error)
        {
            _deviceId = deviceId;
            _error = error;
        }

        #region IBridgeUpdate

        public void Perform()
        {
            RobotProvider.Instance.GetRobot(_deviceId).FirmwareControl.ReceiveFirmwareError(_error);

        }

        #endregion
    }
}
