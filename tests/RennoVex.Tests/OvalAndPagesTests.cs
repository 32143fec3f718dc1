/*
 * Tests OVAL program sending and synchronization on the simulated Ollie and BB-8, and persistent
 * page syncing on the BB-8. Each test drives IOvalControl or IPersistentPageControl, then reads
 * the simulator's command log and compares it with the expected order. Packets reduces the log to
 * OVAL commands with their text, and Describe renders commands in hex. Some tests hold the bridge
 * updates that answer a packet and release them by type, to show what the next packet waits for.
 * Others feed OVAL notifications through Notify to finish a synchronization. Simulator stash
 * hashes and page CRCs are saved and restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using RennoVex.AsyncMessages;
using RennoVex.Internal;
using RennoVex.Internal.Bridge;
using RennoVex.Internal.Control;
using RennoVex.Internal.Persistence;
using RennoVex.Language;
using RennoVex.Platform;
using Xunit;

namespace RennoVex.Tests
{
    /// <summary>
    /// OVAL programs on an Ollie and a BB-8, and persistent pages on a BB-8 (issue 7).
    /// </summary>
    public class OvalAndPagesTests : RobotTestBase
    {
        /// <summary>
        /// Text of the library load and save programs as Packets renders them. The sendAsync
        /// arguments of each program are the floats the tests later pass to Notify to answer it.
        /// </summary>
        private const string LoadStash1 = "loadCodeLibrary(1);\nsendAsync(1.0, 1.0, 65.0, 107.0, 107.0, 116.0, 97.0);\n...";
        private const string SaveStash1 = "saveCodeLibrary(1);\nsendAsync(1.0, 0.0, 65.0, 107.0, 107.0, 116.0, 97.0);\n...";

        /// <summary>
        /// 200 bytes, more than one 128-byte packet, so it goes out as two.
        /// </summary>
        private static readonly string LongProgram = new string('a', 200);

        [Theory]
        [InlineData("Ollie", 10)]
        [InlineData("BB-8", 30)]
        public void InitializationMakesCompilerAndResetsOvmBeforeOnline(string name, int model)
        {
            // Counts compilers made so far; the check only needs this count to rise during
            // connection.
            int compilers = OvalCompilerBridge.CompilersMade(model);
            var log = SimulatedRobot.Get(name).Commands;
            int start = log.Count;
            int onlineAt = -1;
            RobotChangedStateDelegate online = delegate(IRobot r, RobotState previous, RobotState state)
            {
                if (r.Identifier == name && state == RobotState.Online)
                {
                    // Log size when the state turns Online, so every command at an index below it
                    // was sent during initialization.
                    onlineAt = log.Count;
                }
            };
            Provider.RobotChangedState += online;
            ConnectOnline(name);
            Provider.RobotChangedState -= online;

            Assert.True(OvalCompilerBridge.CompilersMade(model) > compilers);
            int reset = log.FindIndex(start, delegate(ReceivedCommand c) { return c.DeviceId == 0x02 && c.CommandId == 0x81; });
            // The OVM reset (02/81 with data 1) must lie after start and before the robot went
            // online.
            Assert.InRange(reset, start, onlineAt - 1);
            Assert.Equal(new byte[] { 1 }, log[reset].Data);
        }

        [Fact]
        public void SendOvalSendsEveryPacketInOrderThenQueueEmptied()
        {
            IOvalControl oval = Oval("Ollie");
            var log = SimulatedRobot.Get("Ollie").Commands;
            int start = log.Count;
            int emptiedAt = -1;
            oval.OvalQueueEmptied += delegate { if (emptiedAt < 0) emptiedAt = log.Count; };

            oval.SendOval(new[] { LongProgram, "b" });
            // Right after SendOval only the first packet is out; the rest follow over the next
            // frames as answers arrive.
            Assert.Single(Packets(log, start));
            Frames(2);

            // The 200 bytes split as 128 + 72, with 0x83 on the first packet and 0x80 on the
            // program's last; "b" goes alone as 0x80.
            Assert.Equal(new[] { "83:" + new string('a', 128), "80:" + new string('a', 72), "80:b" }, Packets(log, start));
            // Only the first raise is recorded, and it must come after the last packet reached the
            // log.
            Assert.Equal(log.Count, emptiedAt);
        }

        /// <summary>
        /// UseApiResponses chooses what releases the next packet: a notification when false, a
        /// response when true.
        /// </summary>
        [Theory]
        [InlineData(false, "ResponseUpdate", "NotificationUpdate")]
        [InlineData(true, "NotificationUpdate", "ResponseUpdate")]
        public void NextPacketWaitsForRadioAckOrApiResponse(bool useApiResponses, string ignored, string awaited)
        {
            IOvalControl oval = Oval("Ollie");
            var log = SimulatedRobot.Get("Ollie").Commands;
            oval.UseApiResponses = useApiResponses;
            try
            {
                int start = log.Count;
                List<IBridgeUpdate> held = Hold(delegate { oval.SendOval(LongProgram); });
                Assert.Equal(new[] { "83:" + new string('a', 128) }, Packets(log, start));

                // Releasing the other kind of update leaves the second packet unsent.
                Release(held, ignored);
                Assert.Single(Packets(log, start));

                Release(held, awaited);
                Assert.Equal(new[] { "83:" + new string('a', 128), "80:" + new string('a', 72) }, Packets(log, start));
            }
            finally
            {
                // The control belongs to the shared connected robot, so the default is restored
                // for later tests.
                oval.UseApiResponses = false;
            }
        }

        [Fact]
        public void ProgramThatDoesNotCompileSendsNothing()
        {
            IOvalControl oval = Oval("Ollie");
            var log = SimulatedRobot.Get("Ollie").Commands;
            int emptied = 0;
            oval.OvalQueueEmptied += delegate { emptied++; };
            int start = log.Count;

            // The whitespace-only second program makes the batch fail, so "a();" is not sent
            // either and no queue-emptied event follows.
            oval.SendOval(new[] { "a();", "  " });
            Frames(2);

            Assert.Empty(Packets(log, start));
            Assert.Equal(0, emptied);
        }

        [Fact]
        public void SendOvalWhileNotOnlineSendsNothing()
        {
            var log = SimulatedRobot.Get("BB-8").Commands;
            int start = log.Count;
            // A program sent while the robot is only Connected must neither go out then nor be
            // kept for after it turns Online.
            RobotChangedStateDelegate connected = delegate(IRobot r, RobotState previous, RobotState state)
            {
                if (r.Identifier == "BB-8" && state == RobotState.Connected)
                {
                    ((IOvalCompatibleRobot)r).OvalControl.SendOval("a();");
                }
            };
            Provider.RobotChangedState += connected;
            ConnectOnline("BB-8");
            Provider.RobotChangedState -= connected;

            Assert.Empty(Packets(log, start));
        }

        [Fact]
        public void SynchronizeWithRobotsHashLoadsLibrary()
        {
            IOvalControl oval = Oval("Ollie");
            var robot = SimulatedRobot.Get("Ollie");
            uint saved = robot.StashHashes[1];
            robot.StashHashes[1] = 0x12345678;
            try
            {
                int complete = 0;
                oval.SynchronizeProgramsComplete += delegate { complete++; };
                int start = robot.Commands.Count;

                // The given hash equals the robot's stash 1 hash, so the library is loaded instead
                // of programs being sent: an empty 0x84, then the LoadStash1 program.
                oval.SynchronizePrograms(1, 0x12345678, new[] { "a();" });
                Frames(2);
                Assert.Equal(new[] { "84:", "80:" + LoadStash1 }, Packets(robot.Commands, start));
                // Completion waits for the library's own notification.
                Assert.Equal(0, complete);

                // another OVAL notification before the library's own leaves the load waiting for it
                Notify("Ollie", 2f);
                // These floats match LoadStash1's sendAsync arguments, so this notification
                // completes the synchronization exactly once.
                Notify("Ollie", 1f, 1f, 65f, 107f, 107f, 116f, 97f);
                Assert.Equal(1, complete);
            }
            finally
            {
                robot.StashHashes[1] = saved;
            }
        }

        /// <summary>
        /// With a hash other than the robot's, the programs are sent and then the save program. On
        /// the Ollie this is framed by empty 0x84 packets; on the BB-8 only the trailing one
        /// appears.
        /// </summary>
        [Theory]
        [InlineData("Ollie", 0xCAFEBABEu, 0x1111u, new[] { "84:", "80:a();", "80:b();", "80:" + SaveStash1, "84:" })]
        [InlineData("BB-8", 0u, 0u, new[] { "80:a();", "80:b();", "80:" + SaveStash1, "84:" })]
        public void SynchronizeWithOtherHashSendsAndSavesPrograms(string name, uint robotHash, uint givenHash, string[] expected)
        {
            IOvalControl oval = Oval(name);
            var robot = SimulatedRobot.Get(name);
            uint saved = robot.StashHashes[1];
            robot.StashHashes[1] = robotHash;
            try
            {
                var changed = new List<string>();
                oval.OvalStashHashChanged += delegate(IOvalCompatibleRobot r, int stash, uint hash) { changed.Add(stash + ":" + hash); };
                oval.SynchronizeProgramsComplete += delegate { changed.Add("complete"); };
                int start = robot.Commands.Count;

                oval.SynchronizePrograms(1, givenHash, new[] { "a();", "b();" });
                Frames(3);
                // A second synchronization while the first still waits is refused: "c();" never
                // appears in the expected packets.
                oval.SynchronizePrograms(1, givenHash, new[] { "c();" });
                Frames(2);
                Assert.Empty(changed);

                // The save program's answer raises the stash 1 hash change with the robot's hash,
                // then completion, and sends the trailing 0x84.
                Notify(name, 1f, 0f, 65f, 107f, 107f, 116f, 97f);
                Assert.Equal(expected, Packets(robot.Commands, start));
                Assert.Equal(new[] { "1:" + robotHash, "complete" }, changed);
            }
            finally
            {
                robot.StashHashes[1] = saved;
            }
        }

        /// <summary>
        /// Both the load answer (second float 1) and the save answer (second float 0) are tried.
        /// </summary>
        [Theory]
        [InlineData(0x12345678u, 1f)]
        [InlineData(0xCAFEBABEu, 0f)]
        public void SynchronizeWithNoListenerEndsQuietly(uint robotHash, float operation)
        {
            IRobot robot = ConnectOnline("Ollie");
            var simulated = SimulatedRobot.Get("Ollie");
            uint saved = simulated.StashHashes[1];
            simulated.StashHashes[1] = robotHash;
            // A separate control with no handlers on any event; the answer to its synchronization
            // must end without an exception.
            OvalControl control = NewControl(robot);
            try
            {
                control.SynchronizePrograms(1, 0x12345678, new[] { "a();" });
                Frames(3);

                Assert.Null(Record.Exception(delegate { Notify("Ollie", 1f, operation, 65f, 107f, 107f, 116f, 97f); }));
            }
            finally
            {
                control.Dispose();
                simulated.StashHashes[1] = saved;
            }
        }

        [Fact]
        public void ResetAndDisposeReleaseTheCompilerAndALateAnswerEndsQuietly()
        {
            IRobot robot = ConnectOnline("Ollie");
            // Counts taken before the new control; after its Initialize and ResetOvm the control
            // must hold exactly one more compiler and one more handle.
            int alive = OvalCompilerBridge.CompilersAlive;
            int handles = CompilerHandles();
            OvalControl control = NewControl(robot);
            control.ResetOvm();
            Frames(1);
            Assert.Equal(alive + 1, OvalCompilerBridge.CompilersAlive);
            Assert.Equal(handles + 1, CompilerHandles());

            // the answer to the last packet reaches the control after it was disposed
            control.UseApiResponses = true;
            // The response to packet "b" is held, the control disposed, and only then the response
            // released.
            List<IBridgeUpdate> held = Hold(delegate { control.SendOval("b"); });
            control.Dispose();
            Release(held, "ResponseUpdate");

            // Disposal gives back both the compiler and its handle, and the late response passes
            // without an exception.
            Assert.Equal(alive, OvalCompilerBridge.CompilersAlive);
            Assert.Equal(handles, CompilerHandles());
        }

        [Fact]
        public void OvalNotificationRaisesItsFloats()
        {
            IOvalControl oval = Oval("BB-8");
            float[] values = null;
            oval.OvalNotificationReceived += delegate(IOvalCompatibleRobot r, float[] v) { values = v; };

            Notify("BB-8", 1.5f, -2f, 1000.25f);

            Assert.Equal(new[] { 1.5f, -2f, 1000.25f }, values);
        }

        [Fact]
        public void RuntimeExceptionArrivesAsItsMessage()
        {
            IRobot robot = ConnectOnline("Ollie");
            AsyncMessage received = null;
            robot.ReceivedAsyncMessage += delegate(IRobot r, AsyncMessage m) { received = m; };

            // Async id 0x12 with two data bytes is decoded as an OVM runtime exception.
            BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateAsyncUpdate("Ollie", 0x02, 0x12, new byte[] { 0x05, 0x01 }));
            Frames(1);

            Assert.IsType<OvmRuntimeExceptionMessage>(received);
        }

        [Fact]
        public void ResetOvmSendsResetAndRaisesOvmDidReset()
        {
            IOvalControl oval = Oval("Ollie");
            int reset = 0;
            oval.OvmDidReset += delegate { reset++; };

            var sent = CommandsSent("Ollie", oval.ResetOvm);

            // 0x81 with the single data byte 01; OvmDidReset has been raised once by the time
            // ResetOvm returns.
            Assert.Equal("81:01", Describe(sent[0]));
            Assert.Equal(1, reset);
        }

        [Fact]
        public void DisconnectDropsWhatWasQueued()
        {
            IOvalControl oval = Oval("Ollie");
            var log = SimulatedRobot.Get("Ollie").Commands;
            // the robot's answers to the first packet are lost: the rest stays queued
            Hold(delegate { oval.SendOval(new[] { LongProgram, "b" }); });
            IRobot robot = Find("Ollie");
            robot.Disconnect();
            Assert.True(FramesUntil(delegate { return robot.State == RobotState.Disconnected; }));
            int start = log.Count;

            // After reconnecting only the new program goes out. The 72-byte remainder and "b"
            // queued before the disconnect are gone.
            ConnectOnline("Ollie");
            oval.SendOval("c");
            Frames(2);

            Assert.Equal(new[] { "80:c" }, Packets(log, start));
        }

        [Fact]
        public void SyncPagesWritesOnlyPagesWhoseCrcDiffers()
        {
            IPersistentPageControl pages = Pages();
            var robot = SimulatedRobot.Get("BB-8");
            uint[] saved = (uint[])robot.PageCrcs.Clone();
            try
            {
                var page1 = new PersistentPage(1, new byte[] { 1, 2, 3, 4 });
                var page3 = new PersistentPage(3, Encoding.ASCII.GetBytes("page three"));
                // Robot slot i−1 holds page i's CRC. Page 1 matches, while page 3's slot holds
                // page 1's CRC and so differs.
                robot.PageCrcs[0] = page1.LocalCrc;
                robot.PageCrcs[2] = page1.LocalCrc;
                ushort[] updated = null;
                pages.SyncPagesComplete += delegate(IRobot r, ushort[] ids) { updated = ids; };

                // Each page's CRC is read first (0x91 with the page id high byte first), then only
                // page 3 is written.
                var sent = CommandsSent("BB-8", delegate { pages.SyncPages(new[] { page1, page3 }); });

                // A write (0x90) carries 0x7FE bytes: page id 0, 3, then 0x7FC bytes of PageData.
                // For the Array.Copy to succeed, PageData must be at least that long, even for a
                // 10-byte text.
                var written = new byte[0x7FE];
                written[1] = 3;
                Array.Copy(page3.PageData, 0, written, 2, 0x7FC);
                Assert.Equal(new[] { "91:0001", "91:0003", "90:" + BitConverter.ToString(written).Replace("-", "") }, sent.ConvertAll(Describe));
                // SyncPagesComplete lists only the ids of pages that were written.
                Assert.Equal(new ushort[] { 3 }, updated);

                // the robot now holds both pages: nothing is written and no id reported
                sent = CommandsSent("BB-8", delegate { pages.SyncPages(new[] { page1, page3 }); });
                Assert.Equal(new[] { "91:0001", "91:0003" }, sent.ConvertAll(Describe));
                Assert.Empty(updated);
            }
            finally
            {
                Array.Copy(saved, robot.PageCrcs, saved.Length);
            }
        }

        [Theory]
        [InlineData((ushort)0)]
        [InlineData((ushort)6)]
        public void PageOutsideOneToFiveIsRefused(ushort pageId)
        {
            IPersistentPageControl pages = Pages();
            var sent = CommandsSent("BB-8", delegate
            {
                // A page id of 0 or 6 throws before anything is sent, even though page 1 ahead of
                // it is valid.
                Assert.Throws<ArgumentOutOfRangeException>(delegate { pages.SyncPages(new[] { new PersistentPage(1, new byte[0]), new PersistentPage(pageId, new byte[0]) }); });
            });
            Assert.Empty(sent);

            // The refusal leaves the control free for the next sync.
            sent = CommandsSent("BB-8", delegate { pages.SyncPage(new PersistentPage(2, new byte[0])); });
            Assert.Equal("91:0002", Describe(sent[0]));
        }

        [Fact]
        public void SecondSyncWhileSyncingIsRefused()
        {
            IPersistentPageControl pages = Pages();
            var completed = new List<int>();
            pages.SyncPagesComplete += delegate(IRobot r, ushort[] ids) { completed.Add(ids.Length); };
            var page = new PersistentPage(4, new byte[0]);
            uint saved = SimulatedRobot.Get("BB-8").PageCrcs[3];
            // Page 4's CRC is made to match, so its sync reads the CRC and writes nothing.
            SimulatedRobot.Get("BB-8").PageCrcs[3] = page.LocalCrc;
            try
            {
                var sent = CommandsSent("BB-8", delegate
                {
                    pages.SyncPage(page);
                    // Issued while page 4 is still syncing, so it is refused and sends nothing.
                    pages.SyncPage(new PersistentPage(5, new byte[0]));
                });

                Assert.Equal(new[] { "91:0004" }, sent.ConvertAll(Describe));
                // One completion, with no pages written.
                Assert.Equal(new[] { 0 }, completed);
            }
            finally
            {
                SimulatedRobot.Get("BB-8").PageCrcs[3] = saved;
            }
        }

        [Fact]
        public void DisconnectDuringSyncAbortsIt()
        {
            IPersistentPageControl pages = Pages();
            int completed = 0;
            pages.SyncPagesComplete += delegate { completed++; };
            var log = SimulatedRobot.Get("BB-8").Commands;
            int start = log.Count;
            IRobot robot = Find("BB-8");

            pages.SyncPages(new[] { new PersistentPage(1, new byte[] { 9 }), new PersistentPage(2, new byte[] { 9 }) });
            robot.Disconnect();
            Assert.True(FramesUntil(delegate { return robot.State == RobotState.Disconnected; }));

            // Only page 1's read went out before the disconnect, which adds a 0x22 command with
            // five zero bytes. Page 2 is never read, and no completion is raised.
            Assert.Equal(new[] { "91:0001", "22:0000000000" }, log.GetRange(start, log.Count - start).ConvertAll(Describe));
            Assert.Equal(0, completed);

            // the aborted sync no longer holds the control
            ConnectOnline("BB-8");
            var sent = CommandsSent("BB-8", delegate { pages.SyncPage(new PersistentPage(2, new byte[0])); });
            Assert.Equal("91:0002", Describe(sent[0]));
        }

        private static IOvalControl Oval(string name)
        {
            // Connects the robot online and returns its OVAL control.
            return ((IOvalCompatibleRobot)ConnectOnline(name)).OvalControl;
        }

        // a control of its own on the robot, with no listeners, initialized with a compiler
        private static OvalControl NewControl(IRobot robot)
        {
            var control = new OvalControl((IOvalCompatibleRobot)robot);
            control.Initialize();
            Frames(1);
            return control;
        }

        // the handles that compilers call back with, held by OvalControl
        private static int CompilerHandles()
        {
            // GCDictionary is a private static field, so its count covers the handles of every
            // OvalControl at once.
            object handles = typeof(OvalControl).GetField("GCDictionary", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return ((System.Collections.ICollection)handles).Count;
        }

        private static IPersistentPageControl Pages()
        {
            return ((BB8)ConnectOnline("BB-8")).PersistentPageControl;
        }

        // the robot sends an OVAL notification (async 0x13) of little-endian floats
        private static void Notify(string name, params float[] values)
        {
            // Four bytes per float, written one after another in order.
            var data = new byte[values.Length * 4];
            for (int i = 0; i < values.Length; i++)
            {
                Array.Copy(BitConverter.GetBytes(values[i]), 0, data, i * 4, 4);
            }
            BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateAsyncUpdate(name, 0x02, 0x13, data));
            Frames(1);
        }

        // the OVAL commands (02/80, 02/83 with their text, 02/84) that reached the robot since start
        private static List<string> Packets(List<ReceivedCommand> log, int start)
        {
            var packets = new List<string>();
            for (int i = start; i < log.Count; i++)
            {
                ReceivedCommand c = log[i];
                if (c.DeviceId == 0x02 && (c.CommandId == 0x80 || c.CommandId == 0x83 || c.CommandId == 0x84))
                {
                    // Command id as two hex digits, then the data as UTF-8 text, for example
                    // "80:b" or "84:" for no data.
                    packets.Add(c.CommandId.ToString("X2") + ":" + Encoding.UTF8.GetString(c.Data));
                }
            }
            return packets;
        }

        private static string Describe(ReceivedCommand command)
        {
            // Command id and data as uppercase hex, for example "81:01" or "91:0003".
            return command.CommandId.ToString("X2") + ":" + BitConverter.ToString(command.Data).Replace("-", "");
        }
    }
}
