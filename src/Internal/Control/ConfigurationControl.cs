/*
 * Collects what the robot reports about itself and tracks its power state. The response handler
 * keeps the versioning data of the first versioning response only, and the colour code of each
 * successful Bluetooth info response. The async handler moves the current power state into
 * PreviousPowerState before storing the new one, then raises PowerStateUpdated with both. Power
 * messages are parsed as PowerStateMessage only after EnablePowerStateNotifications registers that
 * type and sends the enable command. Sku and ChassisId are only set from outside.
 */
using RennoVex.AsyncMessages;
using RennoVex.Commands;
using RennoVex.Internal.Power;
using RennoVex.Internal.Version;
using RennoVex.Responses;

namespace RennoVex.Internal.Control
{
    /// <summary>
    /// What initialization learns about the robot (versioning, colour code, SKU, chassis id) and its power state.
    /// </summary>
    public class ConfigurationControl : AbstractFullyDisposable, IPowerStateMonitor
    {
        private static readonly DeviceCommandId SetPowerNotificationDci = new DeviceCommandId(DeviceId.Core, CoreCommandId.SetPowerNotification);

        private readonly IRobot _robot;
        private PowerStateUpdatedDelegate _powerStateUpdatedInvoker;

        public ConfigurationControl(IRobot robot)
        {
            _robot = robot;

            // subscribed before RobotBase.Initialize subscribes, so Version is set before initialization goes on
            _robot.ReceivedResponse += HandleReceivedResponse;
            _robot.ReceivedAsyncMessage += HandleReceivedAsyncMessage;
        }

        public event PowerStateUpdatedDelegate PowerStateUpdated
        {
            add { _powerStateUpdatedInvoker += value; }
            remove { _powerStateUpdatedInvoker -= value; }
        }

        public VersioningInfo Version { get; private set; }

        public string ColorCode { get; private set; }

        public string Sku { get; set; }

        public ushort ChassisId { get; set; }

        public BatteryState PowerState { get; private set; }

        public BatteryState PreviousPowerState { get; private set; }

        public void EnablePowerStateNotifications()
        {
            AsyncMessageFactory.RegisterAsyncMessageType(AsyncMessage.AsyncId.PowerNotification, typeof(PowerStateMessage));
            _robot.SendCommand(new ByteCommand(SetPowerNotificationDci, new byte[] { 1 }));
        }

        protected override void Dispose(bool disposing)
        {
            _powerStateUpdatedInvoker = null;

            _robot.ReceivedResponse -= HandleReceivedResponse;
            _robot.ReceivedAsyncMessage -= HandleReceivedAsyncMessage;
        }

        private void HandleReceivedResponse(IRobot robot, DeviceResponse response)
        {
            var versioningResponse = response as GetVersioningResponse;
            if (versioningResponse != null)
            {
                // Later versioning responses are ignored even if their data differs, so Version
                // keeps whatever arrived first.
                if (Version == null)
                {
                    Version = versioningResponse.Versioning;
                }
                return;
            }

            var bluetoothInfoResponse = response as GetBluetoothInfoResponse;
            // A Bluetooth info response that is not OK leaves ColorCode unchanged. It stays null
            // until one succeeds.
            if (bluetoothInfoResponse != null && bluetoothInfoResponse.IsOk)
            {
                ColorCode = bluetoothInfoResponse.ColorCode;
            }
        }

        private void HandleReceivedAsyncMessage(IRobot robot, AsyncMessage message)
        {
            var powerStateMessage = message as PowerStateMessage;
            if (powerStateMessage == null)
            {
                return;
            }

            // Before the first power message, PowerState holds its type's default value, so the
            // first update reports that default as the previous state.
            PreviousPowerState = PowerState;
            PowerState = powerStateMessage.State;

            if (_powerStateUpdatedInvoker != null)
            {
                _powerStateUpdatedInvoker(_robot, PreviousPowerState, PowerState);
            }
        }
    }
}
