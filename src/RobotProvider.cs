using System;
using RennoVex.Internal;
using RennoVex.Utils;
using System.Collections.Generic;
using UnityEngine;
using Application = UnityEngine.Application;
namespace RennoVex
{
    /// <summary>
    /// The <see cref="RobotProvider"/> is the primary interface for interacting with the device's radio.
    /// Use the <see cref="RobotProvider.Instance"/> property to retrieve the singleton instance of this object.
    /// From there, use the exposed methods to start scanning for robots and connecting to them.
    /// </summary>
    /// <remarks>
    /// <para>
    /// From this object, you may scan for robots using Bluetooth Low Energy.
    /// This is done by calling the <see cref="StartDiscovery"/> method.
    /// This will add robots to the collection retrievable from <see cref="RobotProvider.Robots"/>.  You may
    /// listen to the <see cref="RobotChangedState"/> event to be alerted when you discover a robot.
    /// </para>
    /// <para>
    /// You may connect to a robot by get an instance of it using the <see cref="RobotProvider.Robots"/> collection
    /// and calling the Connect method on the object itself. You may also use the
    /// <see cref="ConnectToRobotWithName(string)"/> method on your <see cref="RobotProvider"/> to connect.
    /// Discovery does not automatically stop when you connect to a robot, but you may want to so the scanning
    /// does not interfere with any <see cref="IRobot"/> events.
    /// </para>
    /// </remarks>
    public abstract class RobotProvider : IRobotChangedStateNotifier, IRobotSignalStrengthUpdatedNotifier
    {
        /// <summary>
        /// Built by CreateNewInstance on the first access to Instance.
        /// </summary>
        private static RobotProvider _instance;
        /// <summary>
        /// StartDiscovery records this so the MaxConnectedRobots setter and a postponed restart
        /// reuse the same protocol. Before the first StartDiscovery call it holds the enum default.
        /// </summary>
        private DiscoveryProtocol _lastProtocol;
        /// <summary>
        /// Set when discovery is refused while a connected robot is Disconnecting. It is cleared,
        /// and discovery restarted, on the next Disconnected state change.
        /// </summary>
        private bool _restartingDiscoveryAfterRobotSleeps;
        /// <summary>
        /// Backing delegates for the custom event accessors. They are null with no subscribers, so
        /// every invoke site checks first.
        /// </summary>
        private RobotChangedStateDelegate _robotChangedStateInvoker;
        private RobotSignalStrengthUpdatedDelegate _robotSignalStrengthUpdatedInvoker;

        /// <summary>
        /// Occurs anytime an <see cref="IRobot"/> has updated it's state.
        /// </summary>
        public event RobotChangedStateDelegate RobotChangedState
        {
            add { _robotChangedStateInvoker += value; }
            remove { _robotChangedStateInvoker -= value; }
        }

        public event RobotSignalStrengthUpdatedDelegate RobotSignalStrengthUpdated
        {
            add { _robotSignalStrengthUpdatedInvoker += value; }
            remove { _robotSignalStrengthUpdatedInvoker -= value; }
        }
        

        /// <summary>
        /// Gets the primary instance for this object.
        /// </summary>
        public static RobotProvider Instance
        {
            // If the platform is unsupported, this getter throws on every access, because
            // _instance stays null.
            get { return _instance ?? (_instance = CreateNewInstance()); }
        }

        /// <summary>
        /// Gets the <see cref="IRobot"/> objects known to this singleton.
        /// </summary>
        /// <value>
        /// The list of <see cref="IRobot"/> objects.
        /// </value>
        public List<IRobot> Robots
        {
            get
            {
                lock (_robots)
                {
                    // Returns a copy taken under the lock, so callers can iterate while other
                    // threads add robots.
                    return new List<IRobot>(_robots);
                }
            }
        }

        /// <summary>
        /// Returns the Robots which are currently connected
        /// </summary>
        public List<IRobot> ConnectedRobots
        {
            get
            {
                // Works on the snapshot, so each call allocates two new lists.
                List<IRobot> robots = Robots;
                List<IRobot> connectedRobots = new List<IRobot>();
                for (int i = 0; i < robots.Count; i++)
                {
                    if (robots[i].IsConnected)
                        connectedRobots.Add(robots[i]);
                }
                return connectedRobots;
            }
        }

        /// <summary>
        /// A set, so re-adding the same instance on every Visible change adds nothing.
        /// </summary>
        private readonly HashSet<IRobot> _robots = new HashSet<IRobot>();
        private int _maxConnectedRobots = 1;

        /// <summary>
        /// Set the maximum number of Robots which can be connected to at once.
        /// This number must be greater than 0.
        /// </summary>
        public int MaxConnectedRobots
        {
            get { return _maxConnectedRobots; }
            set
            {
                // Stored and passed to the platform with the last discovery protocol. The value is
                // not range-checked here.
                _maxConnectedRobots = value;
                SetMaxConnectedRobots(_lastProtocol, value);
            }
        }

        protected RobotProvider()
        {
            SytavanBridgeBehaviour.Instance.ApplicationBackgroundStateChanged += HandleApplicationBackgroundStateChanged;
        }

        public abstract void StopDiscovery(DiscoveryProtocol protocol);
        public abstract void SetMaxConnectedRobots(DiscoveryProtocol protocol, int max);
        public abstract void ConnectToRobotWithName(string name);
        public abstract void SetConnectionStrategy(ConnectStrategyIdentifier identifier);
        public abstract void SetRadioDescriptor(RadioDescriptorIdentifier identifier);
        public abstract void SetProximitySignalStrengthThreshold(float threshold);
        public abstract void SetRobotNameToConnect(string name);

        public virtual bool StartDiscovery(DiscoveryProtocol protocol)
        {
            _lastProtocol = protocol;

            // At the limit, discovery is refused. If any connected robot is already Disconnecting,
            // a restart is arranged for when it reports Disconnected.
            if (ConnectedRobots.Count >= _maxConnectedRobots)
            {
                foreach (var robot in ConnectedRobots)
                {
                    if (robot.State == RobotState.Disconnecting)
                    {
                        DLog.Verbose("Postponing discovery start until robot is disconnected");
                        _restartingDiscoveryAfterRobotSleeps = true;
                        break;
                    }
                }
                // Returns false even when a restart has been postponed.
                return false;
            }
            return true;
        }

        public void ConnectRobot(IRobot robot)
        {
            robot.Connect();
        }

        public void DisconnectRobots()
        {
            foreach (IRobot robot in ConnectedRobots)
            {
                robot.Disconnect();
            }
        }

        internal IRobot GetRobot(string id, int modelNumber = 0)
        {
            lock (_robots)
            {
                foreach (IRobot robot in _robots)
                {
                    if (robot.Identifier.Equals(id))
                    {
                        return robot;
                    }
                }
            }
            // An unknown id creates a new robot. With the default modelNumber of 0, MakeRobot
            // throws ArgumentException.
            return MakeRobot(id, modelNumber);
        }

        internal IRobot MakeRobot(string id, int modelNumber)
        {
            IRobot robot;
            // Mapping: 30 and 40 give BB8, 10 gives Ollie, 1-9 give Sytavan, and 50 gives
            // SPRKPlus. Every other value, including 0 and negatives, throws.
            if (modelNumber == 30)
            {
                DLog.Info("Making a ray with info [{0}:{1}]", id, modelNumber);
                robot = new BB8(id);
            }
            else if (modelNumber == 40)
            {
                DLog.Info("Making a ray to be weball with info [{0}:{1}]", id, modelNumber);
                robot = new BB8(id);
            }
            else if (modelNumber == 10)
            {
                DLog.Info("Making an ollie with info [{0}:{1}]", id, modelNumber);
                robot = new Ollie(id);
            }
            else if (modelNumber > 0 && modelNumber < 10)
            {
                DLog.Info("Making a sytavan with info [{0}:{1}]", id, modelNumber);
                robot = new Sytavan(id);
            }
            else if (modelNumber == 50)
            {
                DLog.Info("Making a SPRK+ with info [{0}:{1}]", id, modelNumber);
                robot = new SPRKPlus(id);
            }
            else
            {
                throw new ArgumentException("Invalid model number for instantiation: " + modelNumber);
            }

            // Only RobotLE instances report signal strength, which is forwarded to
            // RobotSignalStrengthUpdated.
            if (robot is RobotLE)
                ((RobotLE)robot).SignalStrengthUpdated += HandleRobotUpdatedSignalStrength;

            // Every robot created here is registered before it is returned.
            AddRobot(robot);

            return robot;
        }

        void HandleRobotUpdatedSignalStrength(IRobot robot, int signalStrength)
        {
            if (_robotSignalStrengthUpdatedInvoker != null)
                _robotSignalStrengthUpdatedInvoker(robot, signalStrength);
        }

        internal void HandleInternalRobotStateChange(IRobot robot, RobotState previousState, RobotState newState)
        {
            DLog.Verbose("State change {0}: {1} -> {2}", robot.Name, previousState, newState);

            switch (newState)
            {
                case RobotState.Visible:
                    AddRobot(robot);
                    break;
                case RobotState.Disconnected:
                    // The flag is cleared before StartDiscovery because that call may set it again
                    // if the limit is still reached.
                    if (_restartingDiscoveryAfterRobotSleeps)
                    {
                        DLog.Verbose("Starting postponed discovery");
                        _restartingDiscoveryAfterRobotSleeps = false;
                        StartDiscovery(_lastProtocol);
                    }
                    break;
            }


            // Subscribers are notified after the bookkeeping above, so a postponed discovery has
            // already been requested when they see Disconnected.
            if (_robotChangedStateInvoker != null)
            {
                _robotChangedStateInvoker(robot, previousState, newState);
            }
        }

        private static RobotProvider CreateNewInstance()
        {
            Type bridgeType;
            if (Application.platform == RuntimePlatform.Android)
            {
                // Types are resolved by assembly-qualified name. If one is absent, Type.GetType
                // returns null and Activator.CreateInstance throws ArgumentNullException.
                bridgeType = Type.GetType("RennoVex.Platform.AndroidRobotProvider, Assembly-CSharp-firstpass");
            }
            else if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                bridgeType = Type.GetType("RennoVex.Platform.IOSRobotProvider, Assembly-CSharp-firstpass");
            }
            else if (Application.platform == RuntimePlatform.WindowsPlayer ||
                     Application.platform == RuntimePlatform.WSAPlayerARM ||
                     Application.platform == RuntimePlatform.WSAPlayerX64 ||
                     Application.platform == RuntimePlatform.WSAPlayerX86)
            {
                bridgeType = Type.GetType("RennoVex.Platform.WindowsRobotProvider, Assembly-CSharp-firstpass");
            }
            else if (Application.platform == RuntimePlatform.OSXEditor ||
                     Application.platform == RuntimePlatform.WindowsEditor)
            {
                bridgeType = Type.GetType("RennoVex.Platform.EditorRobotProvider, Assembly-CSharp-firstpass");
            }
            else
            {
                throw new ArgumentException(string.Format("Could not determine which bridge to use for platform: {0}", Application.platform));
            }

            // The chosen type needs a public parameterless constructor for
            // Activator.CreateInstance.
            return (RobotProvider)Activator.CreateInstance(bridgeType);
        }

        private void HandleApplicationBackgroundStateChanged(bool pause)
        {
            // Only going to the background stops discovery; returning does not restart it.
            if(pause)
            {
                DLog.Verbose("RobotProvider.HandleApplicationWillEnterBackground()");
                StopDiscovery(DiscoveryProtocol.All);
            }
        }

        private void AddRobot(IRobot robot)
        {
            // All access to _robots locks the set itself, matching the Robots getter and GetRobot.
            lock (_robots)
            {
                _robots.Add(robot);
            }
        }

        private void RemoveRobot(IRobot robot)
        {
            lock (_robots)
            {
                _robots.Remove(robot);
            }
        }
    }
}
