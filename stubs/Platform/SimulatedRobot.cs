// Stand-in for the robots themselves: what each simulated robot on the phone's radio keeps in its firmware,
// held in a registry keyed by its identifier (its advertised name) so that it outlives connections.
// EditorRobotProvider discovers them and EditorNativeDevice plays them; tests read and set them here.
using System.Collections.Generic;

namespace RennoVex.Platform
{
    public class SimulatedRobot
    {
        private static readonly List<SimulatedRobot> _all = new List<SimulatedRobot>();

        static SimulatedRobot()
        {
            _all.Add(new SimulatedRobot("MockRobot", 0, 1, 0, "MCK", "RRR", "0006660A0B01", 1));
            _all.Add(new SimulatedRobot("Sytavan-S3", 3, 3, 44, "SY3", "RGB", "0006660A0B02", 2));
            _all.Add(new SimulatedRobot("Sytavan-S2", 2, 1, 47, "SY2", "GBR", "0006660A0B03", 3));
            _all.Add(new SimulatedRobot("SPRK+", 50, 4, 21, "SPK", "BRG", "0006660A0B04", 4));
            _all.Add(new SimulatedRobot("Ollie", 10, 4, 10, "OL1", "YWB", "0006660A0B05", 5));
            _all.Add(new SimulatedRobot("BB-8", 30, 4, 30, "BB8", "BWY", "0006660A0B06", 6));

            // an S3 carries the soul in its firmware
            Get("Sytavan-S3").SoulFirmware = new SimulatedSoulFirmware();
        }

        private SimulatedRobot(string identifier, int modelNumber, byte mainAppVersion, byte mainAppRevision,
            string sku, string colorCode, string address, ushort chassisId)
        {
            Identifier = identifier;
            ModelNumber = modelNumber;
            MainAppVersion = mainAppVersion;
            MainAppRevision = mainAppRevision;
            Name = identifier;
            Sku = sku;
            ColorCode = colorCode;
            Address = address;
            ChassisId = chassisId;
            Color = new byte[3];
            PageCrcs = new uint[5];
            StashHashes = new uint[4];
            Commands = new List<ReceivedCommand>();
        }

        /// <summary>
        /// Every simulated robot, in the order the radio finds them.
        /// </summary>
        public static List<SimulatedRobot> All
        {
            get { return _all; }
        }

        public string Identifier { get; private set; }

        /// <summary>
        /// 0 for the MockRobot, which has no model number.
        /// </summary>
        public int ModelNumber { get; private set; }

        /// <summary>
        /// Ollie (10), BB-8 (30), WeBall (40) and SPRK+ (50) talk Bluetooth LE; the Sytavans and the MockRobot do not.
        /// </summary>
        public bool IsLE
        {
            get { return ModelNumber >= 10; }
        }

        /// <summary>
        /// 0 means the main app is corrupt: only the bootloader answers.
        /// </summary>
        public byte MainAppVersion { get; set; }
        public byte MainAppRevision { get; set; }
        public string Name { get; set; }
        public string Sku { get; set; }
        public string ColorCode { get; set; }
        public string Address { get; set; }
        public ushort ChassisId { get; set; }
        public int Heading { get; set; }
        public byte Speed { get; set; }
        public byte[] Color { get; set; }
        public byte BackLed { get; set; }
        public byte MacroId { get; set; }
        public byte RemoteSignalStrengthUpdateInterval { get; set; }
        public uint[] PageCrcs { get; private set; }
        public uint[] StashHashes { get; set; }
        internal SimulatedSoulFirmware SoulFirmware { get; private set; }

        /// <summary>
        /// Every command the robot received, oldest first.
        /// </summary>
        public List<ReceivedCommand> Commands { get; private set; }

        /// <summary>
        /// The simulated robot with this identifier, or null when the radio knows none.
        /// </summary>
        public static SimulatedRobot Get(string identifier)
        {
            foreach (SimulatedRobot robot in _all)
            {
                if (robot.Identifier.Equals(identifier))
                {
                    return robot;
                }
            }
            return null;
        }
    }

    public class ReceivedCommand
    {
        public ReceivedCommand(byte deviceId, byte commandId, byte[] data)
        {
            DeviceId = deviceId;
            CommandId = commandId;
            Data = data;
        }

        public byte DeviceId { get; private set; }
        public byte CommandId { get; private set; }
        public byte[] Data { get; private set; }
    }
}
