// Stand-in for the phone's Bluetooth radio (the platform's RobotProvider). The robots it finds are the
// simulated ones of SimulatedRobot, each advertising its identifier as its name; EditorNativeDevice plays
// each robot once the SDK connects to it.
using RennoVex.Internal.Bridge;
using RennoVex.Utils;

namespace RennoVex.Platform
{
    public class EditorRobotProvider : RobotProvider
    {
        private const int SimulatedSignalStrength = -50;

        private ConnectStrategyIdentifier _connectStrategy;
        private RadioDescriptorIdentifier _radioDescriptor;
        private string _robotNameToConnect;

        /// <summary>
        /// Whether the radio scans: from a StartDiscovery that the base allows until StopDiscovery.
        /// </summary>
        public bool IsDiscovering { get; private set; }

        public override bool StartDiscovery(DiscoveryProtocol protocol)
        {
            if (!base.StartDiscovery(protocol))
            {
                return false;
            }
            IsDiscovering = true;

            foreach (SimulatedRobot simulatedRobot in SimulatedRobot.All)
            {
                if (!IsFound(protocol, simulatedRobot))
                {
                    continue;
                }

                IRobot robot = FindOrMakeRobot(simulatedRobot);
                if (robot.State == RobotState.Connecting || robot.IsConnected)
                {
                    continue;
                }

                ((RobotBase)robot).State = RobotState.Visible;
                if (simulatedRobot.IsLE)
                {
                    BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateSignalStrengthUpdate(simulatedRobot.Identifier, simulatedRobot.ModelNumber, SimulatedSignalStrength));
                }

                if (_connectStrategy == ConnectStrategyIdentifier.Name && robot.Identifier.Equals(_robotNameToConnect))
                {
                    robot.Connect();
                }
            }
            return true;
        }

        public override void StopDiscovery(DiscoveryProtocol protocol)
        {
            DLog.Verbose("EditorRobotProvider.StopDiscovery({0})", protocol);
            IsDiscovering = false;
        }

        public override void SetMaxConnectedRobots(DiscoveryProtocol protocol, int max)
        {
        }

        public override void ConnectToRobotWithName(string name)
        {
            foreach (IRobot robot in Robots)
            {
                if (robot.Identifier.Equals(name))
                {
                    robot.Connect();
                    return;
                }
            }
            DLog.Warn("No robot named {0} has been discovered", name);
        }

        public override void SetConnectionStrategy(ConnectStrategyIdentifier identifier)
        {
            _connectStrategy = identifier;
        }

        public override void SetRadioDescriptor(RadioDescriptorIdentifier identifier)
        {
            _radioDescriptor = identifier;
        }

        public override void SetProximitySignalStrengthThreshold(float threshold)
        {
        }

        public override void SetRobotNameToConnect(string name)
        {
            _robotNameToConnect = name;
        }

        /// <summary>
        /// Classic robots are found unless only LE is scanned; LE robots unless only Classic is scanned,
        /// and only those the radio descriptor names.
        /// </summary>
        private bool IsFound(DiscoveryProtocol protocol, SimulatedRobot simulatedRobot)
        {
            if (!simulatedRobot.IsLE)
            {
                return protocol != DiscoveryProtocol.LE;
            }
            if (protocol == DiscoveryProtocol.Classic)
            {
                return false;
            }

            switch (_radioDescriptor)
            {
                case RadioDescriptorIdentifier.Ollie:
                    return simulatedRobot.ModelNumber == 10;
                case RadioDescriptorIdentifier.Ray:
                    return simulatedRobot.ModelNumber == 30;
                case RadioDescriptorIdentifier.WeBall:
                    return simulatedRobot.ModelNumber == 40;
                case RadioDescriptorIdentifier.SPRKPlus:
                    return simulatedRobot.ModelNumber == 50;
                default:
                    return true;
            }
        }

        private IRobot FindOrMakeRobot(SimulatedRobot simulatedRobot)
        {
            if (simulatedRobot.ModelNumber != 0)
            {
                return GetRobot(simulatedRobot.Identifier, simulatedRobot.ModelNumber);
            }

            // MakeRobot has no branch for the MockRobot, which has no model number: it is made here
            foreach (IRobot robot in Robots)
            {
                if (robot.Identifier.Equals(simulatedRobot.Identifier))
                {
                    return robot;
                }
            }
            return new MockRobot(simulatedRobot.Identifier);
        }
    }
}
