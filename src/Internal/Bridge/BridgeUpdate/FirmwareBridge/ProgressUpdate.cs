/*
 * When performed, finds the robot by id and passes the firmware progress value to its
 * FirmwareControl.
 */
namespace RennoVex.Internal.Bridge.BridgeUpdate.FirmwareBridge
{
    class ProgressUpdate : IBridgeUpdate
    {
        private readonly string _robotId;
        private readonly float _progress;

        public ProgressUpdate(string robotId, float progress)
        {
            _robotId = robotId;
            _progress = progress;
        }

        #region IBridgeUpdate

        public void Perform()
        {
            RobotProvider.Instance.GetRobot(_robotId).FirmwareControl.ReceiveFirmwareProgressUpdate(_progress);
        }

        #endregion
    }
}
