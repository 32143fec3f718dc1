/*
 * Checks macro encoding and the macro and orbBasic controls of a robot against a simulated one.
 * Most tests connect the robot online and call a control method, or dispatch a bridge update as if
 * the robot had sent it. They then compare the device id, command id and data bytes the simulator
 * logged, or the event or message that was raised. Commands sent within one call are captured by
 * CommandsSent. Transfers that span frames are followed with FramesUntil and then read from the
 * simulator's command log, starting at a saved index. Tests that change simulator fields such as
 * MacroId or MainAppVersion put the old value back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RennoVex.AsyncMessages;
using RennoVex.Internal.Bridge;
using RennoVex.Internal.Control;
using RennoVex.Internal.Macros;
using RennoVex.Internal.Persistence;
using RennoVex.Language;
using RennoVex.Platform;
using RennoVex.Responses;
using UnityEngine;
using Xunit;

namespace RennoVex.Tests
{
    public class MacroAndOrbBasicMacroTests : RobotTestBase
    {
        private const string Robot = "MockRobot";

        [Fact]
        public void MacroGivesItsCommandsBytesPlusEndByteAndReadsThemBack()
        {
            var macro = new Macro();
            macro.AddCommand(new MacroLoopForCommand(3));
            macro.AddCommand(new MacroRGBLEDCommand(1f, 0f, 0.2f, 10));
            macro.AddCommand(new MacroRoll2Command(0.6f, 270, 0x0102));
            macro.AddCommand(new MacroRotateCommand(-90, 500));
            macro.AddCommand(new MacroRawMotorCommand(MacroRawMotorMode.Forward, 100, MacroRawMotorMode.Reverse, 50, 7));
            macro.AddCommand(new MacroStabilizationCommand(true, 4));
            macro.AddCommand(new MacroDelayCommand(1000));
            macro.AddCommand(new MacroLoopEndCommand());

            // Floats are scaled by 255, so 0.2 becomes 51 and 0.6 becomes 153. 16-bit values go
            // high byte first: heading 270 is 0x01,0x0E, -90 is 0xFF,0xA6 in two's complement, 500
            // is 0x01,0xF4 and delay 1000 is 0x03,0xE8. Forward and Reverse are written as 1 and
            // 2, stabilization true as 1, and a single 0x00 closes the macro.
            byte[] expected =
            {
                0x1E, 3,
                0x07, 255, 0, 51, 10,
                0x1D, 153, 0x01, 0x0E, 0x01, 0x02,
                0x1A, 0xFF, 0xA6, 0x01, 0xF4,
                0x0A, 1, 100, 2, 50, 7,
                0x03, 1, 4,
                0x0B, 0x03, 0xE8,
                0x1F,
                0x00
            };
            Assert.Equal(expected, macro.GetBytes().ToArray());

            // Parsing these bytes gives eight commands, because the closing 0x00 is not one of
            // them. Re-encoding those commands reproduces the same array byte for byte.
            var read = new Macro(expected);
            Assert.Equal(8, read.Commands.Count);
            Assert.Equal(expected, read.GetBytes().ToArray());
        }

        [Fact]
        public void ReadingAMacroStopsAtAnUnknownCommandId()
        {
            // 0x0B, 0x00, 0x05 parses as a delay of 5. 0x99 is no known id, so reading stops there
            // and the 0x1F after it is dropped too. That leaves one command, which re-encodes
            // followed only by the closing 0x00.
            var read = new Macro(new byte[] { 0x0B, 0x00, 0x05, 0x99, 0x1F, 0x00 });

            Assert.Single(read.Commands);
            Assert.Equal(new byte[] { 0x0B, 0x00, 0x05, 0x00 }, read.GetBytes().ToArray());
        }

        /// <summary>
        /// Both cases fill the 255-byte limit differently. Under id 255, the 3 header bytes plus 4
        /// macro bytes go out as command 0x51. Under id 7, 3 + 252 = 255 bytes go out as command
        /// 0x52.
        /// </summary>
        [Theory]
        [InlineData(255, 0x51, 4)]
        [InlineData(7, 0x52, 252)]
        public void SaveMacroOfUpTo255BytesSendsItWithItsHeaderAndIsReadyToExecute(byte id, byte commandId, int length)
        {
            IRobot robot = ConnectOnline(Robot);
            int ready = 0;
            // Counts ReadyToExecute raises; one raise is expected by the time SaveMacro has
            // returned.
            robot.MacroControl.ReadyToExecute += delegate { ready++; };
            byte[] macro = Bytes(length);

            var sent = CommandsSent(Robot, delegate { robot.MacroControl.SaveMacro(macro, id, MacroFlags.MotorControl); });

            // The header is the macro id, the flags byte 0x81 for MotorControl, and 0x00, followed
            // by the macro bytes unchanged.
            var data = new List<byte> { id, 0x81, 0x00 };
            data.AddRange(macro);
            Assert.Single(sent);
            Assert.Equal(0x02, sent[0].DeviceId);
            Assert.Equal(commandId, sent[0].CommandId);
            Assert.Equal(data.ToArray(), sent[0].Data);
            Assert.Equal(1, ready);
        }

        [Fact]
        public void SaveMacroOver255BytesAbortsThenSendsChunksOfAtMost254Bytes()
        {
            IRobot robot = ConnectOnline(Robot);
            int ready = 0;
            robot.MacroControl.ReadyToExecute += delegate { ready++; };
            // With 253 macro bytes the data is 3 + 253 = 256 bytes, one over the limit, so the
            // save is sent in pieces.
            byte[] macro = Bytes(253);
            var log = SimulatedRobot.Get(Robot).Commands;
            int start = log.Count;

            robot.MacroControl.SaveMacro(macro, 4);
            // Unlike the single-command save, ReadyToExecute has not been raised when SaveMacro
            // returns; it comes only after frames pass.
            Assert.Equal(0, ready);
            Assert.True(FramesUntil(delegate { return ready == 1; }));

            var sent = log.GetRange(start, log.Count - start);
            // Without flags the header's second byte is 0x80.
            var data = new List<byte> { 4, 0x80, 0x00 };
            data.AddRange(macro);
            // An abort (0x55, no data) comes first. The 256 bytes then follow split as 254 + 2 in
            // two 0x58 commands.
            Assert.Equal(3, sent.Count);
            Assert.Equal(0x55, sent[0].CommandId);
            Assert.Empty(sent[0].Data);
            Assert.Equal(0x58, sent[1].CommandId);
            Assert.Equal(data.GetRange(0, 254).ToArray(), sent[1].Data);
            Assert.Equal(0x58, sent[2].CommandId);
            Assert.Equal(data.GetRange(254, 2).ToArray(), sent[2].Data);
        }

        /// <summary>
        /// The first 0x57 data byte selects the parameter, 0 to 4 in the order listed. Delays
        /// follow it high byte first (0x1234 becomes 0x12, 0x34), while the one-byte speed and loop
        /// count values are followed by a 0.
        /// </summary>
        [Theory]
        [InlineData("Execute", 0x50, new byte[] { 9 })]
        [InlineData("Abort", 0x55, new byte[0])]
        [InlineData("Delay1", 0x57, new byte[] { 0, 0x12, 0x34 })]
        [InlineData("Delay2", 0x57, new byte[] { 1, 0x12, 0x34 })]
        [InlineData("Speed1", 0x57, new byte[] { 2, 0x34, 0 })]
        [InlineData("Speed2", 0x57, new byte[] { 3, 0x34, 0 })]
        [InlineData("LoopCount", 0x57, new byte[] { 4, 0x34, 0 })]
        public void MacroCommandsSendTheirBytes(string call, byte commandId, byte[] data)
        {
            IRobot robot = ConnectOnline(Robot);
            MacroControl control = robot.MacroControl;
            var simulated = SimulatedRobot.Get(Robot);
            // Read before the calls and written back after them, so the simulator's macro id is
            // the same for later tests.
            byte macroId = simulated.MacroId;

            var sent = CommandsSent(Robot, delegate
            {
                switch (call)
                {
                    case "Execute": control.ExecuteMacro(9); break;
                    case "Abort": control.AbortMacro(); break;
                    case "Delay1": control.SetMacroParameterSystemDelay1(0x1234); break;
                    case "Delay2": control.SetMacroParameterSystemDelay2(0x1234); break;
                    case "Speed1": control.SetMacroParameterSystemSpeed1(0x34); break;
                    case "Speed2": control.SetMacroParameterSystemSpeed2(0x34); break;
                    case "LoopCount": control.SetMacroParameterSystemLoopCount(0x34); break;
                }
            });
            simulated.MacroId = macroId;

            Assert.Single(sent);
            Assert.Equal(0x02, sent[0].DeviceId);
            Assert.Equal(commandId, sent[0].CommandId);
            Assert.Equal(data, sent[0].Data);
        }

        [Fact]
        public void GetMacroStatusRaisesTheIdTheRobotAnswers()
        {
            IRobot robot = ConnectOnline(Robot);
            var simulated = SimulatedRobot.Get(Robot);
            byte macroId = simulated.MacroId;
            // The simulator answers a status request with whatever MacroId holds, so 42 is the id
            // the event must carry.
            simulated.MacroId = 42;
            int received = -1;
            IRobot from = null;
            robot.MacroControl.MacroStatusReceived += delegate(IRobot r, int id) { from = r; received = id; };

            var sent = CommandsSent(Robot, robot.MacroControl.GetMacroStatus);
            simulated.MacroId = macroId;

            Assert.Equal(0x56, sent[0].CommandId);
            Assert.Equal(42, received);
            Assert.Same(robot, from);
        }

        [Fact]
        public void ReinitializeExecutiveAnsweredOkWritesTheMacroVersion()
        {
            IRobot robot = ConnectOnline(Robot);
            // The macro version lives in a file named after the robot under Unity's persistent
            // data path. Deleting it first makes the robot need reinitializing.
            string file = Path.Combine(Application.persistentDataPath, Robot + ".MacroVersion");
            File.Delete(file);
            Assert.True(MacroVersionPersistence.NeedsReinitializing(robot));

            var sent = CommandsSent(Robot, robot.MacroControl.ReinitializeExecutive);

            Assert.Equal(0x54, sent[0].CommandId);
            // After the robot answered the 0x54 command, the file exists and holds kVersion as
            // text.
            Assert.False(MacroVersionPersistence.NeedsReinitializing(robot));
            Assert.Equal(MacroVersionPersistence.kVersion.ToString(), File.ReadAllText(file));
            File.Delete(file);
        }

        [Fact]
        public void ErrorAnswersNeitherWriteTheMacroVersionNorRaiseAStatus()
        {
            IRobot robot = ConnectOnline(Robot);
            string file = Path.Combine(Application.persistentDataPath, Robot + ".MacroVersion");
            File.Delete(file);
            bool statusReceived = false;
            robot.MacroControl.MacroStatusReceived += delegate { statusReceived = true; };

            // Responses are fed straight into the bridge, standing for error answers to the
            // reinitialize (0x54) and status (0x56) commands. The status answer even carries the
            // id byte 42.
            BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateResponseUpdate(Robot, 0x01, 0x02, 0x54, new byte[0]));
            BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateResponseUpdate(Robot, 0x01, 0x02, 0x56, new byte[] { 42, 0, 0 }));
            // One frame lets the dispatched updates be handled before checking that no version
            // file was written and no status was raised.
            Frames(1);

            Assert.True(MacroVersionPersistence.NeedsReinitializing(robot));
            Assert.False(statusReceived);
        }

        [Fact]
        public void MacroEmitMessageReachesTheGameWithItsCode()
        {
            IRobot robot = ConnectOnline(Robot);
            AsyncMessage received = null;
            ReceivedAsyncMessageHandler handler = delegate(IRobot r, AsyncMessage message) { received = message; };
            robot.ReceivedAsyncMessage += handler;

            // Async id 0x06 from device 0x02 carries one emit code byte, which must come back as
            // EmitCode.
            BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateAsyncUpdate(Robot, 0x02, 0x06, new byte[] { 0x2A }));
            Frames(1);
            robot.ReceivedAsyncMessage -= handler;

            Assert.IsType<MacroEmitMessage>(received);
            Assert.Equal(0x2A, ((MacroEmitMessage)received).EmitCode);
        }

        /// <summary>
        /// Each case lists the three RGB triples the color code string must produce, in order.
        /// </summary>
        [Theory]
        [InlineData("RGB", new byte[] { 255, 0, 0 }, new byte[] { 0, 255, 0 }, new byte[] { 0, 0, 255 })]
        [InlineData("RRX", new byte[] { 255, 0, 0 }, new byte[] { 0, 0, 0 }, new byte[] { 173, 173, 173 })]
        public void BoostMacroLoopsAFadeThroughTheColorCode(string colorCode, byte[] first, byte[] second, byte[] third)
        {
            // The macro loops 255 times (0x1E, 255) after a 0x25, 255, 0 command. Each color then
            // takes an 0x14 command with its three bytes and 0, 100, followed by a delay of 100
            // (0x0B, 0, 100). The loop end and the closing 0x00 finish it.
            var expected = new List<byte> { 0x1E, 255, 0x25, 255, 0 };
            foreach (byte[] color in new[] { first, second, third })
            {
                expected.Add(0x14);
                expected.AddRange(color);
                expected.AddRange(new byte[] { 0, 100, 0x0B, 0, 100 });
            }
            expected.Add(0x1F);
            expected.Add(0x00);

            Assert.Equal(expected.ToArray(), new BoostMacro(colorCode).ToByteArray());
        }

        /// <summary>
        /// Fills the array with 1, 2, 3, … so each byte's position shows in the sent data. The cast
        /// wraps after 255, which the lengths here (at most 253) never reach.
        /// </summary>
        private static byte[] Bytes(int length)
        {
            var bytes = new byte[length];
            for (int i = 0; i < length; i++)
            {
                bytes[i] = (byte)(i + 1);
            }
            return bytes;
        }
    }

    public class MacroAndOrbBasicOrbBasicTests : RobotTestBase
    {
        private const string Robot = "MockRobot";

        // three 100-byte lines: two chunks (200 and 100 bytes), starting at line 300
        private static string LongProgram()
        {
            string text = "";
            for (int line = 300; line <= 320; line += 10)
            {
                text += line + " print \"" + new string((char)('a' + line % 7), 87) + "\"\n";
            }
            return text;
        }

        /// <summary>
        /// Expected data of one append: a leading 0, then the text's ASCII bytes.
        /// </summary>
        private static byte[] Chunk(string text)
        {
            var bytes = new List<byte> { 0 };
            bytes.AddRange(System.Text.Encoding.ASCII.GetBytes(text));
            return bytes.ToArray();
        }

        [Fact]
        public void ExecuteProgramErasesAppendsEachChunkThenExecutesFromTheFirstLine()
        {
            IRobot robot = ConnectOnline(Robot);
            string text = LongProgram();
            // The text ends in a newline, so Split also yields a fourth, empty entry, which is not
            // used.
            string[] lines = text.Split('\n');
            var log = SimulatedRobot.Get(Robot).Commands;
            int start = log.Count;

            robot.OrbBasicControl.ExecuteProgram(new OrbBasicProgram(text));
            Assert.True(FramesUntil(delegate { return log[log.Count - 1].CommandId == 0x62; }));
            var sent = log.GetRange(start, log.Count - start);

            Assert.Equal(5, sent.Count);
            Assert.Equal(0x60, sent[0].CommandId);
            Assert.Equal(new byte[] { 0 }, sent[0].Data);
            Assert.Equal(0x61, sent[1].CommandId);
            Assert.Equal(Chunk(lines[0] + "\n" + lines[1] + "\n"), sent[1].Data);
            Assert.Equal(0x61, sent[2].CommandId);
            Assert.Equal(Chunk(lines[2] + "\n"), sent[2].Data);
            Assert.Equal(0x63, sent[3].CommandId);
            Assert.Equal(0x62, sent[4].CommandId);
            Assert.Equal(new byte[] { 0, 0x01, 0x2C }, sent[4].Data);

            // the same program again is only executed
            sent = CommandsSent(Robot, delegate { robot.OrbBasicControl.ExecuteProgram(new OrbBasicProgram(text)); });
            Assert.Equal(2, sent.Count);
            Assert.Equal(0x63, sent[0].CommandId);
            Assert.Equal(0x62, sent[1].CommandId);
        }

        [Fact]
        public void ASecondProgramWhileOneIsLoadingIsRefused()
        {
            IRobot robot = ConnectOnline(Robot);
            OrbBasicControl control = robot.OrbBasicControl;
            // A short program, different from the long one, offered while the long one is still
            // loading.
            var second = new OrbBasicProgram("5 print 1\n");
            var log = SimulatedRobot.Get(Robot).Commands;
            int start = log.Count;
            // Stays -1 if the erase response never arrives.
            int appendsAtErase = -1;
            ReceivedResponseHandler handler = delegate(IRobot r, DeviceResponse response)
            {
                if (response is EraseStorageResponse)
                {
                    // the control has begun loading: the first chunk is out, the next waits for its answer
                    appendsAtErase = log.Count - start - 1;
                    // Both calls come while the long program is loading; the assertions below show
                    // that neither one sends anything.
                    control.ExecuteProgram(second);
                    control.LoadProgram(second);
                }
            };
            robot.ReceivedResponse += handler;

            control.ExecuteProgram(new OrbBasicProgram(LongProgram()));
            bool executed = FramesUntil(delegate { return log[log.Count - 1].CommandId == 0x62; });
            robot.ReceivedResponse -= handler;
            var sent = log.GetRange(start, log.Count - start);

            Assert.True(executed);
            // One append was already logged when the erase answer arrived, so loading was mid-way
            // when the second program was offered.
            Assert.Equal(1, appendsAtErase);
            Assert.Equal(new byte[] { 0x60, 0x61, 0x61, 0x63, 0x62 }, CommandIds(sent));
            Assert.Equal(new byte[] { 0, 0x01, 0x2C }, sent[4].Data);
        }

        [Fact]
        public void AFragmentTheRobotRefusesEndsTheLoadSoTheProgramLoadsAgain()
        {
            IRobot robot = ConnectOnline(Robot);
            var simulated = SimulatedRobot.Get(Robot);
            // Saved and put back in finally; setting it to 0 while loading makes the simulator
            // refuse the next append.
            byte mainAppVersion = simulated.MainAppVersion;
            var program = new OrbBasicProgram(LongProgram());
            ReceivedResponseHandler handler = delegate(IRobot r, DeviceResponse response)
            {
                if (response is EraseStorageResponse)
                {
                    // the first chunk is out and answered: the robot refuses the second
                    simulated.MainAppVersion = 0;
                }
            };
            robot.ReceivedResponse += handler;
            try
            {
                robot.OrbBasicControl.ExecuteProgram(program);
                // Three frames give the refused append time to end the load.
                Frames(3);
            }
            finally
            {
                robot.ReceivedResponse -= handler;
                simulated.MainAppVersion = mainAppVersion;
            }
            var log = simulated.Commands;
            int start = log.Count;

            // The same program again goes through erase and both appends, not just abort and
            // execute. So the refused load was not counted as loaded, and it left the control
            // free.
            robot.OrbBasicControl.ExecuteProgram(program);
            bool executed = FramesUntil(delegate { return log[log.Count - 1].CommandId == 0x62; });

            Assert.True(executed);
            Assert.Equal(new byte[] { 0x60, 0x61, 0x61, 0x63, 0x62 }, CommandIds(log.GetRange(start, log.Count - start)));
        }

        [Theory]
        [InlineData("Abort", 0x63, new byte[0])]
        [InlineData("Input", 0x64, new byte[] { 0x01, 0x02, 0x03, 0x04 })]
        public void AbortAndInputSendTheirBytes(string call, byte commandId, byte[] data)
        {
            IRobot robot = ConnectOnline(Robot);

            var sent = CommandsSent(Robot, delegate
            {
                if (call == "Abort")
                {
                    robot.OrbBasicControl.AbortProgram();
                }
                else
                {
                    // The input value 0x01020304 must go out as four bytes, high byte first.
                    robot.OrbBasicControl.SendProgramInput(0x01020304);
                }
            });

            Assert.Single(sent);
            Assert.Equal(0x02, sent[0].DeviceId);
            Assert.Equal(commandId, sent[0].CommandId);
            Assert.Equal(data, sent[0].Data);
        }

        [Theory]
        [InlineData(0x08, typeof(OrbBasicPrintMessageMessage))]
        [InlineData(0x09, typeof(OrbBasicErrorMessageAsciiMessage))]
        [InlineData(0x0A, typeof(OrbBasicErrorMessageBinaryMessage))]
        public void PrintAndErrorMessagesArriveAsTheirMessages(byte asyncId, Type type)
        {
            IRobot robot = ConnectOnline(Robot);
            AsyncMessage received = null;
            ReceivedAsyncMessageHandler handler = delegate(IRobot r, AsyncMessage message) { received = message; };
            robot.ReceivedAsyncMessage += handler;

            // Each async id from device 0x02 carries ASCII text, which must come back as the
            // message's Message.
            BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateAsyncUpdate(Robot, 0x02, asyncId, System.Text.Encoding.ASCII.GetBytes("10 hi")));
            Frames(1);
            robot.ReceivedAsyncMessage -= handler;

            Assert.IsType(type, received);
            // The expected type is only known as a Type here, so Message is read through
            // reflection.
            Assert.Equal("10 hi", (string)type.GetProperty("Message").GetValue(received));
        }

        private static byte[] CommandIds(List<ReceivedCommand> commands)
        {
            // Command ids of the logged commands, in log order, for comparing whole sequences at
            // once.
            var ids = new byte[commands.Count];
            for (int i = 0; i < commands.Count; i++)
            {
                ids[i] = commands[i].CommandId;
            }
            return ids;
        }
    }
}
