/*
 * Runs a handshake over the byte-key-value link that moves a robot connection from the other
 * device to this one. TakeControlOfOllie asks the other end for a robot name, and that end answers
 * with the name of its first connected robot or a failure byte. On a name, this end stores it and
 * asks the other end to disconnect; on success it starts LE discovery, connects by the stored name
 * and raises GainedControlOfOllie once a robot comes Online. Both ends run the same
 * HandleReservedMessage and tell requests from replies by payload. Failures on either step raise
 * TakeControlOfOllieFailed, and Init must have run before anything can be sent.
 */
using System;
using System.Text;
using RennoVex.Utils;

namespace RennoVex.ByteKeyValueShare.OllieShare
{
    public class OllieShareManager : LazySingleton<OllieShareManager>,
                                     Internal.IReservedMessageHandler
    {

        public delegate void GainedControlOfOllieDelegate(Ollie ollie);
        public event GainedControlOfOllieDelegate GainedControlOfOllie
        {
            add
            {
                _gainedControlOfOllieInvoker += value;
            }
            remove
            {
                _gainedControlOfOllieInvoker -= value;
            }
        }
        public delegate void TakeControlOfOllieFailedDelegate(string message);
        public event TakeControlOfOllieFailedDelegate TakeControlOfOllieFailed
        {
            add
            {
                _takeControlOfOllieFailedInvoker += value;
            }
            remove
            {
                _takeControlOfOllieFailedInvoker -= value;
            }
        }

        /// <summary>
        /// Set when the name reply arrives and read later, when the disconnect success arrives, so
        /// it links the two steps of the handshake.
        /// </summary>
        private string _connectingRobotName;

        GainedControlOfOllieDelegate _gainedControlOfOllieInvoker;
        Internal.MessageHandler _messageHandler;
        TakeControlOfOllieFailedDelegate _takeControlOfOllieFailedInvoker;

        /// <summary>
        /// Single-byte payloads that mark a message as a request, a success or a no-robot failure;
        /// any other GetRobotNameKey payload is read as a robot name.
        /// </summary>
        readonly byte[] CommandSuccessData = new byte[] { 1 };
        readonly byte[] ExecuteCommandData = new byte[1];
        readonly byte[] NoConnectedRobotResponseData = new byte[] { 2 };

        /// <summary>
        /// Init registers this instance for each value here, so adding a member adds a key routed
        /// to HandleReservedMessage.
        /// </summary>
        enum OllieShareReservedKey : byte
        {
            GetRobotNameKey = 0xC8,
            DisconnectRobotKey = 0xC9,
        }

        public void HandleReservedMessage(byte key, byte[] value)
        {

            switch ((OllieShareReservedKey)key)
            {
                case OllieShareReservedKey.GetRobotNameKey:
                    // A single zero byte means the other end is asking, so this end answers as the
                    // owner of the robot.
                    if (ByteArraysAreEqual(value, ExecuteCommandData))
                    {
                        DLog.Verbose("Executing get robot name command");
                        if (RobotProvider.Instance.ConnectedRobots.Count > 0)
                        {
                            // Only the first connected robot is offered, even when several are
                            // connected.
                            byte[] nameBytes = Encoding.UTF8.GetBytes(RobotProvider.Instance.ConnectedRobots[0].Name);
                            DLog.Verbose("Sending robot name: " + RobotProvider.Instance.ConnectedRobots[0].Name);
                            SendToOtherEnd(OllieShareReservedKey.GetRobotNameKey, nameBytes);
                        }
                        else
                        {
                            DLog.Verbose("No robots connected, sending failue condition");
                            SendToOtherEnd(OllieShareReservedKey.GetRobotNameKey, NoConnectedRobotResponseData);
                        }
                    }
                    else if (ByteArraysAreEqual(value, NoConnectedRobotResponseData))
                    {
                        NotifyTakeControlOfOllieFailed("Other end has no robot connected");
                    }
                    else
                    {
                        // Anything other than the two marker bytes is treated as the UTF-8 name
                        // reply, which moves the handshake on to the disconnect request.
                        _connectingRobotName = Encoding.UTF8.GetString(value);
                        DLog.Verbose("Attempting to take control of robot: " + _connectingRobotName);
                        SendToOtherEnd(OllieShareReservedKey.DisconnectRobotKey, ExecuteCommandData);
                    }
                    break;
                case OllieShareReservedKey.DisconnectRobotKey:
                    // The other end asks this end to give up its robots; every connected robot is
                    // disconnected, not only the one named.
                    if (ByteArraysAreEqual(value, ExecuteCommandData))
                    {
                        DLog.Verbose("Executing disconnect robot command");
                        if (RobotProvider.Instance.ConnectedRobots.Count > 0)
                        {
                            RobotProvider.Instance.DisconnectRobots();
                            DLog.Verbose("Robots disconnected, sending command success");
                            SendToOtherEnd(OllieShareReservedKey.DisconnectRobotKey, CommandSuccessData);
                        }
                        else
                        {
                            DLog.Verbose("No robots to disconnect, sending failure key");
                            SendToOtherEnd(OllieShareReservedKey.DisconnectRobotKey, NoConnectedRobotResponseData);
                        }
                    }
                    else if (ByteArraysAreEqual(value, CommandSuccessData))
                    {
                        DLog.Verbose("Received command success for disconnection, attempting to connect");

                        // Removing before adding keeps a single subscription if a success reply
                        // arrives more than once.
                        RobotProvider.Instance.RobotChangedState -= HandleRobotChangedState;
                        RobotProvider.Instance.RobotChangedState += HandleRobotChangedState;
                        RobotProvider.Instance.StartDiscovery(DiscoveryProtocol.LE);
                        // The handshake completes in HandleRobotChangedState rather than here.
                        RobotProvider.Instance.ConnectToRobotWithName(_connectingRobotName);
                    }
                    else if (ByteArraysAreEqual(value, NoConnectedRobotResponseData))
                    {
                        NotifyTakeControlOfOllieFailed("No connected ollie");
                    }
                    else
                    {
                        // For example, a reply of {3} produces "[C9:03]".
                        NotifyTakeControlOfOllieFailed(string.Format("Unknown response for disconnect robot key: [{0}:{1}]", key.ToString("X2"), BitConverter.ToString(value)));
                    }
                    break;
            }
        }

        /// <summary>
        /// Caches the message handler that SendToOtherEnd relies on and registers for both reserved
        /// keys.
        /// </summary>
        protected override void Init()
        {
            _messageHandler = Internal.MessageHandler.Instance;
            var values = Enum.GetValues(typeof(OllieShareReservedKey));
            foreach (object value in values)
            {
               Internal.SdkReservedKeyHandler.Instance.RegisterHandlerForKey((byte)value, this);
            }
        }
        /// <summary>
        /// Only starts the exchange; the outcome arrives later through GainedControlOfOllie or
        /// TakeControlOfOllieFailed.
        /// </summary>
        public void TakeControlOfOllie()
        {
            SendToOtherEnd(OllieShareReservedKey.GetRobotNameKey, ExecuteCommandData);
        }
        /// <summary>
        /// Addresses the role opposite this device's own. With no link (Unknown) nothing is sent
        /// and the failure event is raised instead, even while answering the other end's request.
        /// </summary>
        private void SendToOtherEnd(OllieShareReservedKey key, byte[] value)
        {
            switch (_messageHandler.GetDeviceRole())
            {
                case LeDeviceRole.Central:
                    _messageHandler.NativeSendMessage((byte)key, value, LeDeviceRole.Peripheral);
                    break;
                case LeDeviceRole.Peripheral:
                    _messageHandler.NativeSendMessage((byte)key, value, LeDeviceRole.Central);
                    break;
                case LeDeviceRole.Unknown:
                    NotifyTakeControlOfOllieFailed(string.Format("Attempted to send message [{0}:{1}] with no BKVS connection", ((byte)key).ToString("X2"), BitConverter.ToString(value)));
                    break;
            }

        }

        void NotifyTakeControlOfOllieFailed(string message)
        {
            if (_takeControlOfOllieFailedInvoker != null)
            {
                _takeControlOfOllieFailedInvoker(message);
            }
        }

        /// <summary>
        /// Reacts to any robot that reaches Online, then unsubscribes and stops discovery so the
        /// event fires once per attempt.
        /// </summary>
        void HandleRobotChangedState(IRobot robot, RobotState previousState, RobotState newState)
        {
            if (newState == RobotState.Online)
            {
                DLog.Verbose("Robot connected!");
                RobotProvider.Instance.RobotChangedState -= HandleRobotChangedState;
                RobotProvider.Instance.StopDiscovery(DiscoveryProtocol.LE);
                if (_gainedControlOfOllieInvoker != null)
                {
                    _gainedControlOfOllieInvoker((Ollie)robot);
                }
            }
        }
        /// <summary>
        /// Compares lengths first, then element by element; for example {0} and {0} match, while
        /// {0} and {0,0} do not.
        /// </summary>
        bool ByteArraysAreEqual(byte[] b1, byte[] b2)
        {
            if (b1.Length != b2.Length) return false;
            for (int i = 0; i < b1.Length; i++)
            {
                if (b1[i] != b2[i]) return false;
            }
            return true;
        }
    }

}
