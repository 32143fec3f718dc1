/*
 * When performed, looks the robot up by id and model number, casts it to RobotLE and passes on the
 * signal strength.
 */
using RennoVex.Utils;

namespace RennoVex.Internal.Bridge.BridgeUpdate
{
    class SignalStrengthUpdate : IBridgeUpdate
    {

        private readonly string _robotId;
        private readonly int _modelNumber;
        private readonly int _signalStrength;

        public SignalStrengthUpdate(string robotId, int modelNumber, int signalStrength)
        {
            _robotId = robotId;
            _modelNumber = modelNumber;
            _signalStrength = signalStrength;
        }

        #region IBridgeUpdate

        public void Perform()
        {
            ((RobotLE)RobotProvider.Instance.GetRobot(_robotId, _modelNumber)).ReceiveSignalStrengthUpdate(_signalStrength);
        }

        #endregion
    }
}
