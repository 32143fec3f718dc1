using RennoVex.Utils;

namespace RennoVex.Internal.Bridge.BridgeUpdate
{
    class RemoteSignalStrengthUpdate : IBridgeUpdate
    {

        private readonly string _deviceId;
        private readonly int _signalStrength;

        public RemoteSignalStrengthUpdate(string deviceId, int signalStrength)
        {
            _deviceId = deviceId;
            _signalStrength = signalStrength;
        }

        #region IBridgeUpdate

        public void Perform()
        {
            ((RobotLE)RobotProvider.Instance.GetRobot(_deviceId)).ReceiveRemoteSignalStrengthUpdate(_signalStrength);
        }

        #endregion
    }
}
