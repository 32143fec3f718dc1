/*
 * When performed, looks the robot up by id alone, casts it to RobotLE and passes on the remote
 * signal strength value.
 */
using RennoVex.Utils;

namespace RennoVex.Internal.Bridge.BridgeUpdate
{
    class RemoteSignalStrengthUpdate : IBridgeUpdate
    {

        private readonly string _robotId;
        private readonly int _signalStrength;

        public RemoteSignalStrengthUpdate(string robotId, int signalStrength)
        {
            _robotId = robotId;
            _signalStrength = signalStrength;
        }

        #region IBridgeUpdate

        public void Perform()
        {
            ((RobotLE)RobotProvider.Instance.GetRobot(_robotId)).ReceiveRemoteSignalStrengthUpdate(_signalStrength);
        }

        #endregion
    }
}
