namespace RennoVex.Internal.Bridge.BridgeUpdate.FirmwareBridge
{
    class ProgressUpdate : IBridgeUpdate
    {
        private readonly string _deviceId;
        private readonly float _progress;

        public ProgressUpdate(string deviceId, float progress)
        {
            _deviceId = deviceId;
            _progress = progress;
        }

        #region IBridgeUpdate

        public void Perform()
        {
            RobotProvider.Instance.GetRobot(_deviceId).FirmwareControl.ReceiveFirmwareProgressUpdate(_progress);
        }

        #endregion
    }
}
