/*
 * Drives the sensor, collision and power controls of a connected simulated robot from both ends.
 * Tests call the controls and read back the commands they send as "device/command payload" hex
 * strings. They also feed the controls raw async messages to check which events fire and with
 * which decoded values. SensorTestBase holds the shared helpers: Receive injects a message and
 * runs one frame, Shorts builds big-endian payloads, Bytes formats a sent command, and Subscribe
 * records the order in which events are raised. The last fixture checks that after a reset or a
 * disconnect only handlers added afresh are raised.
 */
using System;
using System.Collections.Generic;
using RennoVex.AsyncMessages;
using RennoVex.Internal.Bridge;
using RennoVex.Internal.Control;
using RennoVex.Internal.Power;
using RennoVex.Platform;
using RennoVex.Sensor;
using Xunit;

namespace RennoVex.Tests
{
    /// <summary>
    /// Sends the robot an async message as a robot sends it, and runs the frame that delivers it.
    /// </summary>
    public abstract class SensorTestBase : RobotTestBase
    {
        /// <summary>
        /// Name of the simulated robot most tests here use; it is passed to ConnectOnline,
        /// CommandsSent and Receive alike.
        /// </summary>
        protected const string Robot = "MockRobot";

        /// <summary>
        /// Builds an async update for the named robot with the given id and payload and dispatches
        /// it through the bridge singleton. It then runs one frame to deliver it, so callers can
        /// assert as soon as it returns.
        /// </summary>
        protected static void Receive(string name, byte asyncId, byte[] data)
        {
            BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateAsyncUpdate(name, DeviceId.Sytavan, asyncId, data));
            Frames(1);
        }

        /// <summary>
        /// Big-endian 16-bit values, as the robot streams them.
        /// </summary>
        protected static byte[] Shorts(params short[] values)
        {
            // Two bytes per value, high byte first: 300 (0x012C) becomes 01 2C and -20 (0xFFEC)
            // becomes FF EC. The cast to byte keeps only the low eight bits, so the sign bits
            // shifted in by >> 8 are cut away.
            var data = new byte[values.Length * 2];
            for (int i = 0; i < values.Length; i++)
            {
                data[2 * i] = (byte)(values[i] >> 8);
                data[2 * i + 1] = (byte)values[i];
            }
            return data;
        }

        protected static string Bytes(ReceivedCommand command)
        {
            // Two-digit hex device id, a slash, the command id, then the payload bytes joined by
            // dashes, e.g. "02/11 00-14-..."; every expected string in the tests uses this form.
            return string.Format("{0:X2}/{1:X2} {2}", command.DeviceId, command.CommandId, BitConverter.ToString(command.Data));
        }

        /// <summary>
        /// Subscribes the named sensor events; each adds its name to the list when raised.
        /// </summary>
        protected static List<string> Subscribe(SensorControl sensors, string names)
        {
            // One list shared by all handlers, so its order is the order in which the control
            // raised the events.
            var raised = new List<string>();
            // A name not matched by the switch subscribes nothing, because there is no default
            // case.
            foreach (string name in names.Split(','))
            {
                switch (name)
                {
                    case "Attitude": sensors.AttitudeUpdated += delegate { raised.Add("Attitude"); }; break;
                    case "Accelerometer": sensors.AccelerometerUpdated += delegate { raised.Add("Accelerometer"); }; break;
                    case "Gyrometer": sensors.GyrometerUpdated += delegate { raised.Add("Gyrometer"); }; break;
                    case "Quaternion": sensors.QuaternionUpdated += delegate { raised.Add("Quaternion"); }; break;
                    case "Location": sensors.LocationUpdated += delegate { raised.Add("Location"); }; break;
                    case "Velocity": sensors.VelocityUpdated += delegate { raised.Add("Velocity"); }; break;
                }
            }
            return raised;
        }
    }

    public class SensorStreamingTests : SensorTestBase
    {
        /// <summary>
        /// The first two bytes carry 400 divided by the rate: 20 Hz gives 00-14 (20), 50 Hz gives
        /// 00-08 and 400 Hz gives 00-01. Accelerometer, Attitude and Gyrometer set bits in bytes
        /// 4-7, while Quaternion, Location and Velocity set bits only in the last four bytes.
        /// </summary>
        [Theory]
        [InlineData("Accelerometer", 20, "02/11 00-14-00-01-00-00-E0-00-00-00-00-00-00")]
        [InlineData("Attitude,Gyrometer", 50, "02/11 00-08-00-01-00-07-1C-00-00-00-00-00-00")]
        [InlineData("Quaternion,Location,Velocity", 400, "02/11 00-01-00-01-00-00-00-00-00-FD-80-00-00")]
        public void StartDataStreaming_SendsDivisorAndTheSubscribedSensorsMask(string events, int hz, string expected)
        {
            IRobot robot = ConnectOnline(Robot);
            Subscribe(robot.SensorControl, events);

            // Only commands sent while the delegate runs are captured, so Assert.Single shows that
            // StartDataStreaming sends exactly one command.
            var sent = CommandsSent(Robot, delegate { robot.SensorControl.StartDataStreaming(hz); });

            Assert.Equal(expected, Bytes(Assert.Single(sent)));
        }

        [Fact]
        public void StopDataStreaming_SendsZeroMask()
        {
            IRobot robot = ConnectOnline(Robot);
            Subscribe(robot.SensorControl, "Attitude,Accelerometer,Gyrometer,Quaternion,Location,Velocity");
            // Streaming is started first so that stopping has a non-zero mask to clear.
            robot.SensorControl.StartDataStreaming(10);

            var sent = CommandsSent(Robot, delegate { robot.SensorControl.StopDataStreaming(); });

            // The stop command's first two bytes read 00-01, as at 400 Hz, and every mask byte is
            // zero; CurrentMask drops to 0 with it.
            Assert.Equal("02/11 00-01-00-01-00-00-00-00-00-00-00-00-00", Bytes(Assert.Single(sent)));
            Assert.Equal(0UL, robot.SensorControl.CurrentMask);
        }

        [Fact]
        public void Frame_RaisesEverySubscribedEventWithItsDecodedValues()
        {
            IRobot robot = ConnectOnline(Robot);
            SensorControl sensors = robot.SensorControl;
            AttitudeReading attitude = null;
            AccelerometerReading accel = null;
            GyroReading gyro = null;
            QuaternionReading quat = null;
            LocatorReading location = null;
            LocatorReading velocity = null;
            sensors.AttitudeUpdated += delegate(IRobot r, AttitudeReading reading) { attitude = reading; };
            sensors.AccelerometerUpdated += delegate(IRobot r, AccelerometerReading reading) { accel = reading; };
            sensors.GyrometerUpdated += delegate(IRobot r, GyroReading reading) { gyro = reading; };
            sensors.QuaternionUpdated += delegate(IRobot r, QuaternionReading reading) { quat = reading; };
            sensors.LocationUpdated += delegate(IRobot r, LocatorReading reading) { location = reading; };
            sensors.VelocityUpdated += delegate(IRobot r, LocatorReading reading) { velocity = reading; };
            sensors.StartDataStreaming(10);

            // Seventeen shorts, 34 bytes, in the order the values are checked below: attitude,
            // accelerometer, gyro, quaternion, location, velocity.
            Receive(Robot, (byte)AsyncMessage.AsyncId.SensorDataStreaming, Shorts(
                10, -20, 300,
                1000, -2000, 4096,
                -1, 2, -3,
                10000, -5000, 2500, 0,
                120, -45,
                -7, 8));

            Assert.Equal(new short[] { 10, -20, 300 }, new[] { attitude.Pitch, attitude.Roll, attitude.Yaw });
            Assert.Equal(new short[] { 1000, -2000, 4096 }, new[] { accel.X, accel.Y, accel.Z });
            Assert.Equal(new short[] { -1, 2, -3 }, new[] { gyro.X, gyro.Y, gyro.Z });
            // Quaternion parts arrive as shorts scaled by 10000: 10000, -5000, 2500 and 0 decode
            // to 1, -0.5, 0.25 and 0.
            Assert.Equal(new[] { 1f, -0.5f, 0.25f, 0f }, new[] { quat.Q0, quat.Q1, quat.Q2, quat.Q3 });
            Assert.Equal(new short[] { 120, -45 }, new[] { location.X, location.Y });
            Assert.Equal(new short[] { -7, 8 }, new[] { velocity.X, velocity.Y });
        }

        /// <summary>
        /// A frame is decoded only when its length matches the subscribed sensors. Accelerometer's
        /// three shorts plus Velocity's two make 10 bytes, so a 10-byte frame raises both in that
        /// order, while an 8-byte frame raises neither.
        /// </summary>
        [Theory]
        [InlineData(10, "Accelerometer,Velocity")]
        [InlineData(8, "")]
        public void Frame_OnlyOfTheStreamedLengthRaisesTheSubscribedEvents(int length, string expected)
        {
            IRobot robot = ConnectOnline(Robot);
            List<string> raised = Subscribe(robot.SensorControl, "Accelerometer,Velocity");
            robot.SensorControl.StartDataStreaming(10);

            Receive(Robot, (byte)AsyncMessage.AsyncId.SensorDataStreaming, new byte[length]);

            Assert.Equal(expected, string.Join(",", raised));
        }

        [Fact]
        public void GyroLimitMessage_RaisesGyroLimitExceededWithTheAxisMask()
        {
            IRobot robot = ConnectOnline(Robot);
            var masks = new List<GyroLimitExceededMessage.GyroAxisLimitExceededMask>();
            robot.SensorControl.GyroLimitExceeded += delegate(IRobot r, GyroLimitExceededMessage.GyroAxisLimitExceededMask mask) { masks.Add(mask); };

            // 0x24 sets bits 0x20 and 0x04, which arrive as the Y-positive and Z-negative flags
            // combined into a single mask, raised once.
            Receive(Robot, (byte)AsyncMessage.AsyncId.GyroAxisLimitExceeded, new byte[] { 0x24 });

            Assert.Equal(GyroLimitExceededMessage.GyroAxisLimitExceededMask.YPosAxisExceeded
                | GyroLimitExceededMessage.GyroAxisLimitExceededMask.ZNegAxisExceeded, Assert.Single(masks));
        }
    }

    public class SensorCollisionTests : SensorTestBase
    {
        [Fact]
        public void StartAndStopDetection_SendConfigureCollisionDetection()
        {
            IRobot robot = ConnectOnline(Robot);

            // Both calls fall in one capture, so sent[0] is the start and sent[1] the stop. The
            // start payload is a 01 byte followed by the five arguments in order; the stop payload
            // is six zero bytes.
            var sent = CommandsSent(Robot, delegate
            {
                robot.CollisionControl.StartDetection(0x40, 0x50, 0x41, 0x51, 0x0A);
                robot.CollisionControl.StopDetection();
            });

            Assert.Equal(new[] { "02/12 01-40-50-41-51-0A", "02/12 00-00-00-00-00-00" }, new[] { Bytes(sent[0]), Bytes(sent[1]) });
        }

        [Fact]
        public void CollisionMessage_RaisesCollisionDetectedWithItsData()
        {
            IRobot robot = ConnectOnline(Robot);
            var collisions = new List<CollisionData>();
            robot.CollisionControl.CollisionDetected += delegate(IRobot r, CollisionData data) { collisions.Add(data); };

            // All fields are big-endian: impact 01 02 = 258, FF FE = -2, 00 10 = 16; power 03 00 =
            // 768 and 00 50 = 80. Damage 0x80 decodes as 128/255, and the last four bytes read as
            // 0x01020304.
            Receive(Robot, (byte)AsyncMessage.AsyncId.CollisionDetected, new byte[]
            {
                0x01, 0x02, 0xFF, 0xFE, 0x00, 0x10, // impact x, y, z
                0x02,                               // axis signs: y
                0x03, 0x00, 0x00, 0x50,             // power x, y
                0x80,                               // damage
                0x01, 0x02, 0x03, 0x04              // time stamp
            });

            CollisionData c = Assert.Single(collisions);
            Assert.Equal(new short[] { 258, -2, 16 }, new[] { c.ImpactDirection.X, c.ImpactDirection.Y, c.ImpactDirection.Z });
            Assert.Equal(new[] { false, true }, new[] { c.XImpactSignAxis, c.YImpactSignAxis });
            Assert.Equal(new short[] { 768, 80 }, new[] { c.Power.X, c.Power.Y });
            Assert.Equal(128 / 255f, c.DamageProportion);
            Assert.Equal(0x01020304u, c.TimeStamp);
        }

        [Fact]
        public void CollisionMessage_OfAnotherLengthRaisesNothing()
        {
            IRobot robot = ConnectOnline(Robot);
            int raised = 0;
            robot.CollisionControl.CollisionDetected += delegate { raised++; };

            // The collision payload must be 16 bytes; one byte short and no event is raised.
            Receive(Robot, (byte)AsyncMessage.AsyncId.CollisionDetected, new byte[15]);

            Assert.Equal(0, raised);
        }
    }

    public class SensorPowerStateTests : SensorTestBase
    {
        [Fact]
        public void Initialization_TurnsPowerNotificationsOn()
        {
            // The check is on the last command of the whole connection, so 00/21 01 must stay the
            // final step of initialization; the reset test below waits for this same command.
            var sent = CommandsSent(Robot, delegate { ConnectOnline(Robot); });

            Assert.Equal("00/21 01", Bytes(sent[sent.Count - 1]));
        }

        [Fact]
        public void PowerMessages_RaisePowerStateUpdatedWithPreviousAndNewState()
        {
            IRobot robot = ConnectOnline(Robot);
            ConfigurationControl configuration = robot.ConfigurationControl;
            var updates = new List<string>();
            // Previous starts as Unknown before any notification, so the first message reports
            // Unknown->Low and each later one shifts current into previous.
            configuration.PowerStateUpdated += delegate(IRobot r, BatteryState previous, BatteryState current)
            {
                updates.Add(previous + "->" + current);
            };

            Receive(Robot, (byte)AsyncMessage.AsyncId.PowerNotification, new byte[] { (byte)BatteryState.Low });
            Receive(Robot, (byte)AsyncMessage.AsyncId.PowerNotification, new byte[] { (byte)BatteryState.Charging });

            Assert.Equal(new[] { "Unknown->Low", "Low->Charging" }, updates);
            Assert.Equal(BatteryState.Charging, configuration.PowerState);
            Assert.Equal(BatteryState.Low, configuration.PreviousPowerState);
        }
    }

    public class SensorControlsRenewedTests : SensorTestBase
    {
        /// <summary>
        /// MockRobot is renewed by Reset and BB-8 by a full disconnect; the same four messages then
        /// go to handlers added before and after.
        /// </summary>
        [Theory]
        [InlineData("MockRobot", false)]
        [InlineData("BB-8", true)]
        public void AfterResetOrDisconnect_OnlyTheNewControlsRaiseEvents(string name, bool disconnect)
        {
            IRobot robot = ConnectOnline(name);
            var raised = new List<string>();
            SubscribeAll(robot, "old", raised);
            robot.SensorControl.StartDataStreaming(10);

            // Commands logged so far are counted so that the wait below looks only at commands
            // sent after the reset.
            var log = SimulatedRobot.Get(name).Commands;
            int start = log.Count;
            if (disconnect)
            {
                robot.Disconnect();
                Assert.True(FramesUntil(delegate { return robot.State == RobotState.Disconnected; }));
            }
            else
            {
                ((RobotBase)robot).Reset();
                // The reset counts as finished once a new 00/21 01 lands at the end of the log,
                // the same command that ends initialization.
                Assert.True(FramesUntil(delegate { return log.Count > start && Bytes(log[log.Count - 1]) == "00/21 01"; }));
            }
            // SubscribeAll reads the controls from the robot again, so the new handlers go on
            // whatever controls it exposes now.
            SubscribeAll(robot, "new", raised);

            // Six bytes match the accelerometer frame streamed earlier, yet the expected list
            // holds no accel entry, old or new.
            Receive(name, (byte)AsyncMessage.AsyncId.SensorDataStreaming, new byte[6]);
            Receive(name, (byte)AsyncMessage.AsyncId.GyroAxisLimitExceeded, new byte[] { 0x01 });
            Receive(name, (byte)AsyncMessage.AsyncId.CollisionDetected, new byte[16]);
            Receive(name, (byte)AsyncMessage.AsyncId.PowerNotification, new byte[] { (byte)BatteryState.Ok });

            // Only the new handlers appear, once each, in the order the messages were received.
            Assert.Equal(new[] { "new gyro", "new collision", "new power" }, raised);
        }

        /// <summary>
        /// Each handler adds its tag and event name, so one list shows which subscription raised
        /// what.
        /// </summary>
        private static void SubscribeAll(IRobot robot, string tag, List<string> raised)
        {
            robot.SensorControl.AccelerometerUpdated += delegate { raised.Add(tag + " accel"); };
            robot.SensorControl.GyroLimitExceeded += delegate { raised.Add(tag + " gyro"); };
            robot.CollisionControl.CollisionDetected += delegate { raised.Add(tag + " collision"); };
            robot.ConfigurationControl.PowerStateUpdated += delegate { raised.Add(tag + " power"); };
        }
    }
}
