/*
 * Carries a robot's reply to a command: response code, device id, command id and data. When
 * performed, it looks the robot up by id, casts it to RobotBase and passes all four values to
 * ReceiveResponse.
 */
using RennoVex.Utils;

namespace RennoVex.Internal.Bridge.BridgeUpdate
{

    class ResponseUpdate : IBridgeUpdate
    {

        private readonly string _robotId;
        private readonly byte _responseCode;
        private readonly byte _deviceId;
        private readonly byte _commandId;
        private readonly byte[] _data;

        public ResponseUpdate(string robotId, byte responseCode, byte deviceId, byte commandId, byte[] data)
        {
            _robotId = robotId;
            _responseCode = responseCode;
            _deviceId = deviceId;
            _commandId = commandId;
            _data = data;
        }

        #region IBridgeUpdate

        public void Perform()
        {
            ((RobotBase)RobotProvider.Instance.GetRobot(_robotId)).ReceiveResponse(_responseCode, _deviceId, _commandId, _data);
        }

        /// <summary>
        /// The byte array argument prints as its type name, not its bytes.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Response update[{0}, {1}]", _robotId, _data);
        }

        #endregion
    }
}
