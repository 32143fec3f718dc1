using RennoVex.Utils;

namespace RennoVex.Internal.Bridge.BridgeUpdate
{
    class SignalStrengthUpdate : IBridgeUpdate
    {

        private readonly string _deviceId;
        private readonly int _modelNumber;
        private readonly int _signalStrength;

        public SignalStrengthUpdate(string deviceId, int modelNumber, int signalStrength)
        {
            _deviceId = deviceId;
            _modelNumber = modelNumber;
            _signalStrength = signalStrength;
        }

        #region IBridgeUpdate

        public void Perform()
        {
            ((RobotLE)RobotProvider.Instance.GetRobot(_deviceId, _modelNumber)).ReceiveSignalStrengthUpdate(_signalStrength);
        }

        #endregion
    }
}
