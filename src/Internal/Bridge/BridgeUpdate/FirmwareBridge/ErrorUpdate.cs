/*
 * When performed, finds the robot by id and passes the firmware error to its FirmwareControl.
 */
namespace RennoVex.Internal.Bridge.BridgeUpdate.FirmwareBridge
{
    class ErrorUpdate : IBridgeUpdate
    {
        private readonly string _robotId;
        private readonly FirmwareUpdate.FirmwareError _error;

        public ErrorUpdate(string robotId, FirmwareUpdate.FirmwareError error)
        {
            _robotId = robotId;
            _error = error;
        }

        #region IBridgeUpdate

        public void Perform()
        {
            RobotProvider.Instance.GetRobot(_robotId).FirmwareControl.ReceiveFirmwareError(_error);

        }

        #endregion
    }
}
