/*
 * Adds Bluetooth LE behaviour to RobotBase. The serial number is read from the native bridge when
 * the robot comes online and then serves as its Bluetooth address. Local and remote signal
 * strength values raise events whenever they are set, and radio acknowledgements are raised as
 * events. Each native notification is handled here first and then passed on to RobotBase.
 */
using RennoVex.Utils;
using UnityEngine;
using RennoVex.Internal.Bridge;

namespace RennoVex
{
    public abstract class RobotLE : RobotBase, IRadioAckNotifier, IRemoteSignalStrengthNotifier, ISignalStrengthNotifier
    {
        public event RobotReceivedRadioAckDelegate RobotReceivedRadioAck
        {
            add { _robotReceivedRadioAckInvoker += value; }
            remove { _robotReceivedRadioAckInvoker -= value; }
        }

        public event RemoteSignalStrengthUpdateDelegate RemoteSignalStrengthUpdated
        {
            add { _remoteSignalStrengthUpdatedInvoker += value; }
            remove { _remoteSignalStrengthUpdatedInvoker -= value; }
        }

        public event SignalStrengthUpdatedDelegate SignalStrengthUpdated
        {
            add { _signalStrengthUpdatedInvoker += value; }
            remove { _signalStrengthUpdatedInvoker -= value; }
        }

        /// <summary>
        /// Throws until an Online notification has stored the serial number.
        /// </summary>
        public override string BluetoothAddress
        {
            get {
                if (_serialNumber != null) {
                    return _serialNumber;
                } else {
                    throw new System.InvalidOperationException("Serial number could not be found. Ensure that the LE Robot has gone online once before getting its Bluetooth address.");
                }
            }
        }

        public string SerialNumber { get { return _serialNumber; } }

        public int SignalStrength
        {
            get {
                return _signalStrength;
            }

            // The event fires on every set, even when the value has not changed.
            set {
                _signalStrength = value;

                if (_signalStrengthUpdatedInvoker != null) {
                    _signalStrengthUpdatedInvoker(this, _signalStrength);
                }
            }
        }

        public int RemoteSignalStrength
        {
            get {
                return _remoteSignalStrength;
            }

            // The update fires on every set, as with SignalStrength, even for an unchanged value.
            set {
                _remoteSignalStrength = value;

                if (_remoteSignalStrengthUpdatedInvoker != null) {
                    _remoteSignalStrengthUpdatedInvoker(this, _remoteSignalStrength);
                }
            }
        }

        protected RobotLE( string id ) : base(id) { }

        public void SetRemoteSignalStrengthUpdateInterval( int updateInterval )
        {
            // Clamps to the byte range so the cast cannot wrap: 300 becomes 255 instead of 44.
            if (updateInterval > byte.MaxValue) {
                DLog.Warn("Update interval is higher than allowed max ({0}), clamping to max.", byte.MaxValue);
                updateInterval = byte.MaxValue;
            } else if (updateInterval < byte.MinValue) {
                DLog.Warn("Update interval is lower than allowed min ({0}), clamping to min.", byte.MinValue);
                updateInterval = byte.MinValue;
            }

            _nativeDeviceBridge.SetRemoteSignalStrengthUpdateInterval((byte)updateInterval);
        }

        internal void ReceiveSignalStrengthUpdate( int signalStrength )
        {
            SignalStrength = signalStrength;
        }

        internal void ReceiveRemoteSignalStrengthUpdate( int signalStrength )
        {
            RemoteSignalStrength = signalStrength;
        }

        /// <summary>
        /// The serial number is read before base handling, so it is already stored when RobotBase
        /// starts Initialize. RadioAck is absent from RobotBase's translation table, so for that
        /// notification only the event fires.
        /// </summary>
        internal override void ReceiveNativeNotification( NativeNotification notification )
        {
            switch (notification) {
                case NativeNotification.Online:
                    _serialNumber = _nativeDeviceBridge.GetSerialNumber();
                    break;
                case NativeNotification.RadioAck:
                    if (_robotReceivedRadioAckInvoker != null) {
                        _robotReceivedRadioAckInvoker(this);
                    }
                    break;
            }

            base.ReceiveNativeNotification(notification);
        }

        private string _serialNumber;

        /// <summary>
        /// Both strengths stay at 127 until the first update arrives from the bridge.
        /// </summary>
        private int _signalStrength = 127;
        private int _remoteSignalStrength = 127;

        private RobotReceivedRadioAckDelegate _robotReceivedRadioAckInvoker;
        private SignalStrengthUpdatedDelegate _signalStrengthUpdatedInvoker;
        private RemoteSignalStrengthUpdateDelegate _remoteSignalStrengthUpdatedInvoker;
    }
}
