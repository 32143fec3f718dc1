/*
 * Runs one batch of general robot info initialization steps through an initialization engine and
 * reports progress and completion to the robot through its initialization listener interface.
 * Initialize subscribes to the provider's robot state changes and to the engine's
 * all-steps-completed event, then runs the engine. Abort and normal completion both remove those
 * two subscriptions and clear the running flag, so Initialize can be called again afterwards. If
 * this robot goes offline or disconnects mid-run, the run is aborted.
 */
using System;
using RennoVex.Internal.Initialization.Batch;
using RennoVex.Utils;

namespace RennoVex.Internal.Initialization
{
    /// <summary>
    /// A generic initialization strategy. This does only very basic things and usually something else is executed
    /// after this has completed. This will run the GeneralRobotInfo Init batch.
    /// </summary>
    internal class GenericRobotInitializationStrategy : IRobotInitializationStrategy
    {
        private readonly RobotProvider _robotProvider;

        protected InitializationEngine _initEngine;
        protected IRobot _robot;

        /// <summary>
        /// Guards against a double Initialize or Abort, and decides whether step progress is
        /// forwarded to the robot.
        /// </summary>
        private bool _running;

        public GenericRobotInitializationStrategy(IRobot robot)
        {
            _robot = robot;
            _robotProvider = RobotProvider.Instance;

            _initEngine = new InitializationEngine();
            _initEngine.AddStepBatch(new GeneralRobotInfoInitializationStepBatch(robot));
            // Subscribed once for the object's lifetime and never removed, which is why the
            // handler checks _running before forwarding.
            _initEngine.InitializationStepCompleted += InitEngine_InitializationStepCompleted;

        }

        public void Abort()
        {
            if (!_running)
            {
                DLog.Verbose("Already stopped");
                return;
            }
            _running = false;
            _robotProvider.RobotChangedState -= RobotProviderOnRobotChangedState;
            _initEngine.AllInitializationStepsCompleted -= InitEngine_InitializationStepsCompleted;
            _initEngine.Abort();
        }

        public void Initialize()
        {
            if (_running)
            {
                DLog.Warn("Initialization engine is already running. Ignoring call.");
                return;
            }
            _robotProvider.RobotChangedState += RobotProviderOnRobotChangedState;
            _initEngine.AllInitializationStepsCompleted += InitEngine_InitializationStepsCompleted;
            // Set before Run so that step events raised during Run are already forwarded.
            _running = true;
            _initEngine.Run();
        }

        private void RobotProviderOnRobotChangedState(IRobot robot, RobotState previousState, RobotState newState)
        {
            // The provider raises state changes for every robot it tracks, so only events whose
            // identifier matches this robot are handled.
            if (!robot.Identifier.Equals(_robot.Identifier))
                return;

            switch (newState)
            {
                case RobotState.Offline:
                case RobotState.Disconnecting:
                case RobotState.Disconnected:
                    DLog.Warn("Robot went offline during initializtaion. Stopping engine...");
                    Abort();
                    break;
                case RobotState.Visible:
                case RobotState.Connecting:
                case RobotState.Connected:
                case RobotState.Online:
                case RobotState.FailedConnect:
                    break;
                default:
                    // Any state value not listed above throws, so a new RobotState must be placed
                    // in one of the two groups.
                    throw new ArgumentOutOfRangeException("newState", newState, null);
            }
        }

        private void InitEngine_InitializationStepCompleted(string lastCompletedCommandDci)
        {
            if (_running)
            {
                ((IRobotInitializationListener)_robot).InitialzationStatusUpdated(_robot, lastCompletedCommandDci);
            }
        }

        private void InitEngine_InitializationStepsCompleted()
        {
            _robotProvider.RobotChangedState -= RobotProviderOnRobotChangedState;
            _initEngine.AllInitializationStepsCompleted -= InitEngine_InitializationStepsCompleted;
            _running = false;

            ((IRobotInitializationListener)_robot).InitializationCompleted(_robot);
        }
    }
}
