/*
 * Switches the robot's collision detection on or off with one six-byte command and relays
 * collision messages to subscribers. The constructor registers CollisionMessage as the type for
 * the collision async id and subscribes to the robot's async messages. Dispose drops all
 * subscribers and unsubscribes that handler.
 */
using RennoVex.AsyncMessages;
using RennoVex.Commands;
using RennoVex.Sensor;

namespace RennoVex.Internal.Control
{
    public class CollisionControl : AbstractFullyDisposable
    {
        private const byte DetectionMethodOff = 0;
        private const byte DetectionMethodOn = 1;

        private static readonly DeviceCommandId ConfigureCollisionDetectionDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.ConfigureCollisionDetection);

        private readonly IRobot _robot;
        private CollisionDetectedDelegate _collisionDetectedInvoker;

        public CollisionControl(IRobot robot)
        {
            _robot = robot;

            AsyncMessageFactory.RegisterAsyncMessageType(AsyncMessage.AsyncId.CollisionDetected, typeof(CollisionMessage));

            _robot.ReceivedAsyncMessage += HandleRobotReceivedAsyncMessage;
        }

        public event CollisionDetectedDelegate CollisionDetected
        {
            add { _collisionDetectedInvoker += value; }
            remove { _collisionDetectedInvoker -= value; }
        }

        /// <summary>
        /// Turns collision detection on: thresholds and speeds per axis, and the dead time after a collision.
        /// </summary>
        public void StartDetection(byte xThreshold, byte xSpeed, byte yThreshold, byte ySpeed, byte deadTime)
        {
            // The payload is the method byte first, then the five arguments in parameter order.
            // StopDetection sends the same layout with the method set to off and zeros after it.
            _robot.SendCommand(new ByteCommand(ConfigureCollisionDetectionDci,
                new byte[] { DetectionMethodOn, xThreshold, xSpeed, yThreshold, ySpeed, deadTime }));
        }

        public void StopDetection()
        {
            _robot.SendCommand(new ByteCommand(ConfigureCollisionDetectionDci,
                new byte[] { DetectionMethodOff, 0, 0, 0, 0, 0 }));
        }

        protected override void Dispose(bool disposing)
        {
            _collisionDetectedInvoker = null;

            _robot.ReceivedAsyncMessage -= HandleRobotReceivedAsyncMessage;
        }

        private void HandleRobotReceivedAsyncMessage(IRobot robot, AsyncMessage message)
        {
            var collisionMessage = message as CollisionMessage;
            // Async messages of other types, and collision messages whose CollisionData is null,
            // are ignored.
            if (collisionMessage == null || collisionMessage.CollisionData == null)
            {
                return;
            }

            // With no subscribers the invoker is null and the collision is dropped. Handlers
            // receive the robot this control was built for, not the sender argument.
            if (_collisionDetectedInvoker != null)
            {
                _collisionDetectedInvoker(_robot, collisionMessage.CollisionData);
            }
        }

        public delegate void CollisionDetectedDelegate(IRobot robot, CollisionData data);
    }
}
