/*
 * Carries an unsolicited message from a robot, identified by its id string, and delivers it when
 * performed.
 */
namespace RennoVex.Internal.Bridge.BridgeUpdate
{
    class AsyncUpdate : IBridgeUpdate
    {

        private readonly string _robotId;
        private readonly byte _deviceId;
        private readonly byte _commandId;
        private readonly byte[] _data;

        public AsyncUpdate(string robotId, byte deviceId, byte commandId, byte[] data)
        {
            _robotId = robotId;
            _deviceId = deviceId;
            _commandId = commandId;
            _data = data;
        }

        #region IBridgeUpdate

        /// <summary>
        /// Looks the robot up by id alone and casts it to RobotBase before handing over the device
        /// id, command id and data.
        /// </summary>
        public void Perform()
        {
            ((RobotBase)RobotProvider.Instance.GetRobot(_robotId)).ReceiveAsyncMessage(_deviceId, _commandId, _data);
        }

        /// <summary>
        /// The byte array argument prints as its type name, not its contents.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Response update[{0}, {1}]", _robotId, _data);
        }

        #endregion
    }
}
