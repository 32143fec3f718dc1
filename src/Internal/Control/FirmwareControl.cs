/*
 * Checks for and flashes firmware, and turns the bridge's answers into events for one robot. The
 * three request methods go to the firmware update bridge held by SytavanBridgeBehaviour.Instance,
 * keyed by the robot's Identifier. Answers come back through the internal Receive methods, which
 * pick the matching invoker and call it with this control's robot. Dispose clears every subscriber
 * list.
 */
using RennoVex.Utils;

namespace RennoVex.Internal.Control
{
    /// <summary>
    /// Checks for and flashes new firmware through the platform's firmware update bridge. The bridge's answers
    /// come back through the bridge updates (FirmwareBridge) and are raised here as events.
    /// </summary>
    public class FirmwareControl : AbstractFullyDisposable
    {
        private readonly IRobot _robot;
        private FirmwareNotificationDelegate _needsUpdateInvoker;
        private FirmwareNotificationDelegate _upToDateInvoker;
        private FirmwareNotificationDelegate _updateSucceededInvoker;
        private FirmwareProgressDelegate _progressUpdatedInvoker;
        private FirmwareErrorDelegate _errorOccurredInvoker;

        public FirmwareControl(IRobot robot)
        {
            _robot = robot;
        }

        public event FirmwareNotificationDelegate NeedsUpdate
        {
            add { _needsUpdateInvoker += value; }
            remove { _needsUpdateInvoker -= value; }
        }

        public event FirmwareNotificationDelegate UpToDate
        {
            add { _upToDateInvoker += value; }
            remove { _upToDateInvoker -= value; }
        }

        public event FirmwareNotificationDelegate UpdateSucceeded
        {
            add { _updateSucceededInvoker += value; }
            remove { _updateSucceededInvoker -= value; }
        }

        public event FirmwareProgressDelegate ProgressUpdated
        {
            add { _progressUpdatedInvoker += value; }
            remove { _progressUpdatedInvoker -= value; }
        }

        public event FirmwareErrorDelegate ErrorOccurred
        {
            add { _errorOccurredInvoker += value; }
            remove { _errorOccurredInvoker -= value; }
        }

        /// <summary>
        /// Asks whether newer firmware exists; the answer raises NeedsUpdate or UpToDate.
        /// </summary>
        public void CheckForUpdate(bool useRemote = true)
        {
            SytavanBridgeBehaviour.Instance.FirmwareUpdateBridge.CheckForUpdate(_robot.Identifier, useRemote);
        }

        /// <summary>
        /// Flashes the latest image; raises ProgressUpdated, then UpdateSucceeded or ErrorOccurred.
        /// </summary>
        public void FlashLatestImage(bool useRemote = true)
        {
            SytavanBridgeBehaviour.Instance.FirmwareUpdateBridge.FlashLatestImage(_robot.Identifier, useRemote);
        }

        public string GetUpdateVersion()
        {
            // Unlike the other two requests, this one gets its answer straight back from the
            // bridge as a string rather than through an event.
            return SytavanBridgeBehaviour.Instance.FirmwareUpdateBridge.GetUpdateVersion(_robot.Identifier);
        }

        internal void ReceiveFirmwareNotification(FirmwareUpdate.FirmwareNotification notification)
        {
            FirmwareNotificationDelegate invoker = null;
            // NeedsUpdate, UpToDate and Success each map to their own event. Any other value is
            // logged as a warning and raises nothing.
            switch (notification)
            {
                case FirmwareUpdate.FirmwareNotification.NeedsUpdate:
                    invoker = _needsUpdateInvoker;
                    break;
                case FirmwareUpdate.FirmwareNotification.UpToDate:
                    invoker = _upToDateInvoker;
                    break;
                case FirmwareUpdate.FirmwareNotification.Success:
                    invoker = _updateSucceededInvoker;
                    break;
                default:
                    DLog.Warn("Unknown firmware notification {0}", notification);
                    break;
            }

            // A recognized notification with no subscribers is dropped without any log.
            if (invoker != null)
            {
                invoker(_robot);
            }
        }

        /// <summary>
        /// Progress is passed through unchanged, and no range is checked here.
        /// </summary>
        internal void ReceiveFirmwareProgressUpdate(float progress)
        {
            if (_progressUpdatedInvoker != null)
            {
                _progressUpdatedInvoker(_robot, progress);
            }
        }

        internal void ReceiveFirmwareError(FirmwareUpdate.FirmwareError error)
        {
            // The error is logged whether or not anyone subscribes to ErrorOccurred.
            DLog.Error("Firmware update error for {0}: {1}", _robot.Identifier, error);

            if (_errorOccurredInvoker != null)
            {
                _errorOccurredInvoker(_robot, error);
            }
        }

        /// <summary>
        /// After disposal the Receive methods still run but find null invokers. Warnings and errors
        /// are still logged, but no event fires.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _needsUpdateInvoker = null;
            _upToDateInvoker = null;
            _updateSucceededInvoker = null;
            _progressUpdatedInvoker = null;
            _errorOccurredInvoker = null;
        }

        public delegate void FirmwareNotificationDelegate(IRobot robot);

        public delegate void FirmwareProgressDelegate(IRobot robot, float progress);

        public delegate void FirmwareErrorDelegate(IRobot robot, FirmwareUpdate.FirmwareError error);
    }
}
