using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using RennoVex.Internal.Control;
using RennoVex.Platform;
using UnityEngine;
using Xunit;

namespace RennoVex.Tests
{
    /// <summary>
    /// Issue 3: find, connect, initialize, drive and put robots to sleep, through RobotProvider, the robots
    /// and frames as the example joins them.
    /// </summary>
    public class ConnectAndDriveTests : RobotTestBase
    {
        /// <summary>
        /// Full type names of the last initialization step as InitializationStatusUpdated reports
        /// them. Rows whose robot has no such step pass null.
        /// </summary>
        private const string SoulStep = "RennoVex.Internal.Initialization.Step.SetupSoulControlInitializationStep";
        private const string OvalStep = "RennoVex.Internal.Initialization.Step.SetupOvalInitializationStep";

        /// <summary>
        /// Every state change of every robot, in the order raised, as "identifier:state". Each test
        /// clears it before the part it checks.
        /// </summary>
        private readonly List<string> _changes = new List<string>();
        private readonly RobotChangedStateDelegate _recordChange;

        /// <summary>
        /// Each test instance adds this handler to the process-wide provider, so Dispose must take
        /// it off again. Otherwise later tests would keep filling a list nobody reads.
        /// </summary>
        public ConnectAndDriveTests()
        {
            _recordChange = delegate(IRobot robot, RobotState previous, RobotState now)
            {
                _changes.Add(robot.Identifier + ":" + now);
            };
            Provider.RobotChangedState += _recordChange;
        }

        public override void Dispose()
        {
            Provider.RobotChangedState -= _recordChange;
            base.Dispose();
        }

        /// <summary>
        /// The prefix includes the colon, so a name that begins another name does not pick up its
        /// changes. Only the states are returned, in order.
        /// </summary>
        private List<string> ChangesOf(string name)
        {
            var states = new List<string>();
            foreach (string change in _changes)
            {
                if (change.StartsWith(name + ":"))
                {
                    states.Add(change.Substring(name.Length + 1));
                }
            }
            return states;
        }

        /// <summary>
        /// Formats a command as "device/command data", for example "02/30 7F-00-0A-01". Both ids
        /// are written as two hex digits.
        /// </summary>
        private static string Bytes(ReceivedCommand command)
        {
            return command.DeviceId.ToString("X2") + "/" + command.CommandId.ToString("X2") + " " + BitConverter.ToString(command.Data);
        }

        private static List<string> Bytes(List<ReceivedCommand> commands)
        {
            return commands.ConvertAll(Bytes);
        }

        [Fact]
        public void StartDiscovery_ListsEverySimulatedRobot_AndTheLeOnesSignalStrength()
        {
            var strengths = new List<string>();
            RobotSignalStrengthUpdatedDelegate record = delegate(IRobot robot, int strength) { strengths.Add(robot.Identifier + " " + strength); };
            Provider.RobotSignalStrengthUpdated += record;
            try
            {
                Assert.True(Provider.StartDiscovery(DiscoveryProtocol.All));
                Frames(1);

                var kinds = new Dictionary<string, string>
                {
                    { "MockRobot", "MockRobot" }, { "Sytavan-S3", "Sytavan" }, { "Sytavan-S2", "Sytavan" },
                    { "SPRK+", "SPRKPlus" }, { "Ollie", "Ollie" }, { "BB-8", "BB8" }
                };
                foreach (KeyValuePair<string, string> kind in kinds)
                {
                    // The concrete class is checked by its simple name, keyed on the advertised
                    // name.
                    Assert.Equal(kind.Value, Find(kind.Key).GetType().Name);
                    // Discovery raises exactly one change per robot, to Visible.
                    Assert.Equal(new List<string> { "Visible" }, ChangesOf(kind.Key));
                }
                // Only SPRK+, Ollie and BB-8 report a strength, each -50, in this order. The other
                // robots raise nothing.
                Assert.Equal(new List<string> { "SPRK+ -50", "Ollie -50", "BB-8 -50" }, strengths);
            }
            finally
            {
                Provider.RobotSignalStrengthUpdated -= record;
            }
        }

        [Fact]
        public void StartDiscovery_ReturnsFalse_OnceMaxConnectedRobotsAreConnected()
        {
            // The test relies on a limit of one, so a single online robot fills it.
            Assert.Equal(1, Provider.MaxConnectedRobots);
            ConnectOnline("MockRobot");

            Assert.False(Provider.StartDiscovery(DiscoveryProtocol.All));
        }

        [Theory]
        [InlineData("MockRobot", "MCK", 0, "1.0", "RRR", null)]
        [InlineData("Sytavan-S3", "SY3", 3, "3.44", "RGB", SoulStep)]
        [InlineData("Sytavan-S2", "SY2", 2, "1.47", "GBR", SoulStep)]
        [InlineData("SPRK+", "SPK", 50, "4.21", "BRG", SoulStep)]
        [InlineData("Ollie", "OL1", 10, "4.10", "YWB", OvalStep)]
        [InlineData("BB-8", "BB8", 30, "4.30", "BWY", OvalStep)]
        public void ConnectToRobotWithName_InitializesTheRobotFromWhatItSends_UntilOnline(string name, string sku, int model, string firmware, string colorCode, string lastStep)
        {
            Provider.StartDiscovery(DiscoveryProtocol.All);
            var robot = (RobotBase)Find(name);
            var steps = new List<string>();
            RobotBase.InitializationStatusUpdatedDelegate record = delegate(IRobot r, string dci) { steps.Add(dci); };
            robot.InitializationStatusUpdated += record;
            // The Visible changes from discovery are cleared, so only the connect sequence is
            // compared.
            _changes.Clear();
            try
            {
                Provider.ConnectToRobotWithName(name);
                Assert.True(FramesUntil(delegate { return robot.IsOnline; }));

                Assert.Equal(new List<string> { "Connecting", "Connected", "Online" }, ChangesOf(name));
                Assert.Equal(name, robot.Name);
                Assert.Equal(sku, robot.ConfigurationControl.Sku);
                Assert.Equal(model, robot.ConfigurationControl.Version.ModelNumber);
                Assert.Equal(firmware, robot.ConfigurationControl.Version.FirmwareRevision.ToString());
                Assert.Equal(colorCode, robot.ConfigurationControl.ColorCode);
                Assert.False(robot.MainAppCorrupt);

                // Every robot reports these steps in this order. Each row adds one final
                // type-specific step, except MockRobot.
                var expected = new List<string> { "0-17", "2-54", "2-56", "2-58", "2-7", "0-19" };
                if (lastStep != null)
                {
                    expected.Add(lastStep);
                }
                Assert.Equal(expected, steps);
            }
            finally
            {
                robot.InitializationStatusUpdated -= record;
            }
        }

        [Theory]
        [InlineData("Sytavan-S2")]
        [InlineData("SPRK+")]
        public void DriveCommands_SendTheirBytesToTheDevice(string name)
        {
            var robot = (ISytavan)ConnectOnline(name);

            var sent = CommandsSent(name, delegate
            {
                // Speed 0.5 × 255 = 127.5 is sent truncated, as 0x7F. Heading 370 wraps to 10,
                // sent as 00-0A. The last byte is 01.
                robot.Roll(370, 0.5f);
                // Stop sends speed 0 but keeps the last heading, 10, so it reads 00-00-0A-01.
                robot.Stop();
                // Spin(-90) sends heading 270 (0x010E) with a last byte of 02.
                robot.Spin(-90);
                // 725 − 720 = 5, sent big-endian as 00-05.
                robot.SetHeading(725);
                robot.SetStabilization(false);
            });

            Assert.Equal(new List<string>
            {
                "02/30 7F-00-0A-01",
                "02/30 00-00-0A-01",
                "02/30 00-01-0E-02",
                "02/01 00-05",
                "02/02 00"
            }, Bytes(sent));
        }

        [Fact]
        public void LightsAndName_SendTheirBytesToTheDevice()
        {
            IRobot robot = ConnectOnline("Ollie");
            try
            {
                var sent = CommandsSent("Ollie", delegate
                {
                    // 0.5 × 255 truncates to 0x7F and 0.2 × 255 = 51 = 0x33, and a 00 follows the
                    // three channels. The back LED at 0.5 likewise goes as 7F. The name goes as
                    // its bare UTF-8 bytes, with no length byte or terminator.
                    robot.RGBLEDColor = new Color(1f, 0.5f, 0.2f);
                    ((RobotBase)robot).SetBackLED(0.5f);
                    robot.Name = "Rex";
                });

                Assert.Equal(new List<string>
                {
                    "02/20 FF-7F-33-00",
                    "02/21 7F",
                    "00/10 " + BitConverter.ToString(Encoding.UTF8.GetBytes("Rex"))
                }, Bytes(sent));
                Assert.Equal("Rex", robot.Name);
            }
            finally
            {
                // The simulated robot outlives the test, so its name is put back.
                robot.Name = "Ollie";
            }
        }

        [Theory]
        [InlineData("MockRobot", true, false, "Disconnected", true)]
        [InlineData("MockRobot", false, false, "Disconnected", false)]
        [InlineData("Sytavan-S2", false, false, "Disconnected", false)]
        [InlineData("SPRK+", false, false, "Disconnected", true)]
        [InlineData("Ollie", false, false, "Disconnected", true)]
        [InlineData("Ollie", false, true, "Disconnected", false)]
        [InlineData("BB-8", false, false, "Disconnecting,Disconnected", true)]
        [InlineData("BB-8", false, true, "Disconnecting,Disconnected", false)]
        public void SleepAndDisconnect_EndInDisconnected_WithRenewedControls_AndTheRobotConnectsAgain(string name, bool sleep, bool maintainBackgroundConnection, string states, bool sleepSent)
        {
            IRobot robot = ConnectOnline(name);
            // Kept to show that after disconnecting, the robot holds a new ConfigurationControl
            // rather than the old one.
            ConfigurationControl oldConfiguration = robot.ConfigurationControl;
            SimulatedRobot simulated = SimulatedRobot.Get(name);
            byte revision = simulated.MainAppRevision;
            robot.MaintainBackgroundConnection = maintainBackgroundConnection;
            _changes.Clear();
            try
            {
                var sent = CommandsSent(name, delegate
                {
                    if (sleep)
                    {
                        robot.Sleep();
                    }
                    else
                    {
                        robot.Disconnect();
                    }
                });
                Assert.True(FramesUntil(delegate { return robot.State == RobotState.Disconnected; }));

                Assert.Equal(states, string.Join(",", ChangesOf(name)));
                // Per the rows, Sleep always sends 00/22. Disconnect sends it for SPRK+, Ollie and
                // BB-8 unless MaintainBackgroundConnection is set, and never for MockRobot or
                // Sytavan-S2. Only BB-8 passes through Disconnecting.
                Assert.Equal(sleepSent, Bytes(sent).Contains("00/22 00-00-00-00-00"));
                Assert.NotSame(oldConfiguration, robot.ConfigurationControl);

                // the renewed controls learn the robot afresh: a firmware changed while away shows
                simulated.MainAppRevision = (byte)(revision + 1);
                robot.Connect();
                Assert.True(FramesUntil(delegate { return robot.IsOnline; }));
                // The revision is read afresh on reconnect and compared as text.
                Assert.Equal((revision + 1).ToString(), robot.ConfigurationControl.Version.FirmwareRevision.Minor);
            }
            finally
            {
                // Both values are shared with later tests, so they are put back even when an
                // assertion fails.
                robot.MaintainBackgroundConnection = false;
                simulated.MainAppRevision = revision;
            }
        }

        [Fact]
        public void ConnectAskedWhileOnline_IsCarriedOutOnceDisconnected()
        {
            IRobot robot = ConnectOnline("MockRobot");
            _changes.Clear();

            // Connect while Online is neither carried out at once nor dropped: the state stays
            // Online for two frames.
            robot.Connect();
            Frames(2);
            Assert.Equal(RobotState.Online, robot.State);

            robot.Disconnect();
            Assert.True(FramesUntil(delegate { return robot.State == RobotState.Disconnected; }));
            // The kept Connect runs by itself once the robot is Disconnected, with no further
            // call.
            Assert.True(FramesUntil(delegate { return robot.IsOnline; }));
            Assert.Equal(new List<string> { "Disconnected", "Connecting", "Connected", "Online" }, ChangesOf("MockRobot"));
        }

        [Fact]
        public void RobotWithoutMainApp_ComesOnlineWithMainAppCorrupt_AndWithoutTheInitializationSteps()
        {
            SimulatedRobot simulated = SimulatedRobot.Get("MockRobot");
            var robot = (RobotBase)ConnectOnline("MockRobot");
            robot.Disconnect();
            Assert.True(FramesUntil(delegate { return robot.State == RobotState.Disconnected; }));
            int steps = 0;
            RobotBase.InitializationStatusUpdatedDelegate count = delegate { steps++; };
            robot.InitializationStatusUpdated += count;
            // MainAppVersion 0 makes the simulated robot report no main app.
            simulated.MainAppVersion = 0;
            try
            {
                var sent = CommandsSent("MockRobot", delegate { ConnectOnline("MockRobot"); });

                Assert.True(robot.MainAppCorrupt);
                Assert.Equal(0, steps);
                // a reconnect answers the versioning once: power notifications are asked for once
                Assert.Single(sent.FindAll(delegate(ReceivedCommand c) { return c.DeviceId == 0x00 && c.CommandId == 0x21; }));
            }
            finally
            {
                robot.InitializationStatusUpdated -= count;
                // Restored before the reconnect below, which shows that MainAppCorrupt clears once
                // the main app is back.
                simulated.MainAppVersion = 1;
            }

            robot.Disconnect();
            Assert.True(FramesUntil(delegate { return robot.State == RobotState.Disconnected; }));
            ConnectOnline("MockRobot");
            Assert.False(robot.MainAppCorrupt);
        }

        [Fact]
        public void Disconnect_WhenNotConnected_ChangesNothing()
        {
            // a BB-8 would otherwise go Disconnecting and stay there, its sleep never reaching the robot
            Provider.StartDiscovery(DiscoveryProtocol.All);
            IRobot robot = Find("BB-8");
            RobotState before = robot.State;
            _changes.Clear();

            robot.Disconnect();
            Frames(2);

            Assert.Equal(before, robot.State);
            Assert.Empty(_changes);
        }

        [Fact]
        public void Connect_WhileConnecting_IsIgnored_NotKeptForLater()
        {
            Provider.StartDiscovery(DiscoveryProtocol.All);
            IRobot robot = Find("MockRobot");
            // Asks to connect again while the first connect is still in Connecting.
            RobotChangedStateDelegate connectAgain = delegate(IRobot r, RobotState previous, RobotState now)
            {
                if (r == robot && now == RobotState.Connecting)
                {
                    robot.Connect();
                }
            };
            Provider.RobotChangedState += connectAgain;
            try
            {
                robot.Connect();
                Assert.True(FramesUntil(delegate { return robot.IsOnline; }));
            }
            finally
            {
                Provider.RobotChangedState -= connectAgain;
            }
            _changes.Clear();

            robot.Disconnect();
            Assert.True(FramesUntil(delegate { return robot.State == RobotState.Disconnected; }));
            // 25 frames with 20 ms pauses, about half a second, leave room for a kept request to
            // reconnect. None may appear.
            for (int i = 0; i < 25; i++)
            {
                Frames(1);
                Thread.Sleep(20);
            }

            // Only the disconnect shows. A reconnect would have added Connecting, Connected and
            // Online.
            Assert.Equal(new List<string> { "Disconnected" }, ChangesOf("MockRobot"));
        }
    }
}
