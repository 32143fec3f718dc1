/*
 * Exercises a robot's soul (level, experience, cores, attribute upgrades, consumables and boost)
 * through ISoulControl on two simulated robots, one keeping the soul in firmware and one in
 * software. Most tests run on both. ConnectWithResetSoul brings a robot Online and waits for its
 * soul to be reset; tests then call the control, run frames until the expected events arrive and
 * check the values. Reincarnation tests start a local soul web service, patch the soul stored
 * there over HTTP and read it back into the robot. Dispose stops that service and resets every
 * online robot's soul.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using RennoVex.Internal;
using RennoVex.Internal.Bridge;
using RennoVex.Internal.Control;
using RennoVex.Internal.SytavanSoul;
using RennoVex.Platform;
using RennoVex.Responses;
using RennoVex.Stubs;
using RennoVex.Utils;
using Xunit;

namespace RennoVex.Tests
{
    /// <summary>
    /// The soul as a game reaches it: the robot's SoulControl, on a Sytavan S3 (firmware soul) and on a SPRK+
    /// (software soul). Every test starts from a reset soul (level 0, no cores, nothing owned).
    /// </summary>
    public class SoulControlTests : RobotTestBase
    {
        private const string S3 = "Sytavan-S3";
        private const string SprkPlus = "SPRK+";
        /// <summary>
        /// StartSoulWebService points this variable at the local service, and Dispose clears it
        /// again.
        /// </summary>
        private const string SoulWebUrlVariable = "RENNOVEX_SOUL_WEB_URL";

        // default modifiers: 20 xp a minute at level 0, level L+1 needs 100 * (L+1)^1.5 xp
        private const float XpPerMinute = 20f;
        /// <summary>
        /// About 282.84 xp, the level-2 requirement under the default modifiers. Experience reads
        /// as spare xp divided by the next level's requirement, so 20 spare xp at level 1 reads
        /// about 0.0707.
        /// </summary>
        private static readonly double XpForLevel2 = 100.0 * Math.Pow(2, 1.5);

        /// <summary>
        /// Set only by tests that call StartSoulWebService; Dispose uses null to tell whether there
        /// is a service to stop.
        /// </summary>
        private SoulWebService _service;

        private static ISoulControl ConnectWithResetSoul(string name)
        {
            IRobot robot = ConnectOnline(name);
            ISoulControl soul = ((ISoulControlManager)robot).SoulControl;
            Assert.NotNull(soul);
            // The method waits for PersistentSoulReset rather than a fixed frame count, so each
            // test begins only once the reset has taken effect, however many frames that needs.
            bool reset = false;
            soul.PersistentSoulReset += delegate { reset = true; };
            soul.ResetSoul();
            Assert.True(FramesUntil(delegate { return reset; }));
            return soul;
        }

        private static List<ReceivedCommand> SoulCommands(string name, byte commandId, Action action)
        {
            // Keeps only commands to device 0x02 with the given id, so other traffic sent during
            // the action cannot shift the indexes the tests check.
            return CommandsSent(name, action).FindAll(delegate (ReceivedCommand c) { return c.DeviceId == 0x02 && c.CommandId == commandId; });
        }

        private void StartSoulWebService()
        {
            _service = new SoulWebService();
            // Start returns the service's address, which is stored in the variable for the rest of
            // the test.
            Environment.SetEnvironmentVariable(SoulWebUrlVariable, _service.Start());
        }

        // the soul the robot put on the service as it came Online, patched and put back
        private byte[] PatchWebSoul(string name, Action<byte[]> patch)
        {
            // The robot name goes into the path, so it is escaped with Uri.EscapeDataString; SPRK+
            // contains a plus sign.
            string url = _service.RootUrl + "/souls/" + Uri.EscapeDataString(name);
            using (var http = new HttpClient())
            {
                // The calls block until done, so the patch is in place before the test goes on.
                // The array is changed in place, PUT back and returned, so callers can compare it
                // with what the robot writes.
                byte[] webSoul = http.GetByteArrayAsync(url).GetAwaiter().GetResult();
                patch(webSoul);
                http.PutAsync(url, new ByteArrayContent(webSoul)).GetAwaiter().GetResult().Dispose();
                return webSoul;
            }
        }

        private static bool Reincarnate(ISoulControl soul)
        {
            var results = new List<bool>();
            soul.OverwritePersistentSoulWithWebSoulComplete += delegate (ISoulControl s, bool success) { results.Add(success); };
            soul.Reincarnate();
            // Waits for exactly one completion report and returns its success flag, which is false
            // when the service held no soul for the robot.
            Assert.True(FramesUntil(delegate { return results.Count == 1; }));
            return results[0];
        }

        public override void Dispose()
        {
            if (_service != null)
            {
                // Cleared before Stop, so no later test sees the address of a stopped service.
                Environment.SetEnvironmentVariable(SoulWebUrlVariable, null);
                _service.Stop();
            }
            // leave the robots' souls reset
            foreach (IRobot robot in Provider.ConnectedRobots)
            {
                ISoulControlManager manager = robot as ISoulControlManager;
                // Only online robots that expose a soul control get the reset. The two frames
                // after the loop let those reset calls be processed before the base class tears
                // down.
                if (manager != null && manager.SoulControl != null && robot.IsOnline)
                {
                    manager.SoulControl.ResetSoul();
                }
            }
            Frames(2);
            base.Dispose();
        }

        [Theory]
        [InlineData(S3)]
        [InlineData(SprkPlus)]
        public void SoulAddCoresRaisesCoresUpdatedWithNewTotal(string name)
        {
            ISoulControl soul = ConnectWithResetSoul(name);
            var totals = new List<uint>();
            soul.CoresUpdated += delegate (IRobot r, uint cores) { totals.Add(cores); };

            // Each assignment is awaited before the next, so the totals list follows the
            // assignment order.
            soul.Cores = 30;
            Assert.True(FramesUntil(delegate { return totals.Count == 1; }));
            soul.Cores = 45;
            Assert.True(FramesUntil(delegate { return totals.Count == 2; }));

            Assert.Equal(new uint[] { 30, 45 }, totals);
            Assert.Equal(45u, soul.Cores);
        }

        [Theory]
        [InlineData(S3)]
        [InlineData(SprkPlus)]
        public void SoulBuyAndUseConsumableChangeCountAndCores(string name)
        {
            ISoulControl soul = ConnectWithResetSoul(name);
            var totals = new List<uint>();
            var used = new List<ushort>();
            soul.CoresUpdated += delegate (IRobot r, uint cores) { totals.Add(cores); };
            soul.ConsumableUpdated += delegate (IRobot r, SoulConsumable c) { used.Add(c.AvailableCount); };
            // 25 cores minus two heals at 10 each leaves 5, which is the second CoresUpdated
            // value; the purchase raises ConsumableUpdated once with the new count 2.
            soul.Cores = 25;
            Assert.True(FramesUntil(delegate { return totals.Count == 1; }));
            SoulConsumable heal = soul.GetConsumable(SoulConsumable.ConsumableType.Heal);

            soul.BuyConsumable(heal, 2); // a heal costs 10 cores
            Assert.True(FramesUntil(delegate { return totals.Count == 2; }));
            Assert.Equal(5u, totals[1]);
            Assert.Equal(new ushort[] { 2 }, used);
            Assert.Equal(2, soul.GetConsumable(SoulConsumable.ConsumableType.Heal).AvailableCount);

            // Captures the 0x52 commands sent by the use. The count then drops from 2 to 1, while
            // cores stay at 5 because using costs nothing.
            List<ReceivedCommand> saved = SoulCommands(name, 0x52, delegate { soul.UseConsumable(heal); });
            Assert.True(FramesUntil(delegate { return used.Count == 2; }));
            Assert.Equal(1, used[1]);
            Assert.Equal(5u, soul.Cores);
            // the consumable's macro is saved under its macro id
            Assert.Equal(heal.MacroId, saved[0].Data[0]);
        }

        [Theory]
        [InlineData(S3)]
        [InlineData(SprkPlus)]
        public void SoulExperiencePastThresholdRaisesLevelUpdatedWithPoints(string name)
        {
            ISoulControl soul = ConnectWithResetSoul(name);
            var experience = new List<float>();
            var levels = new List<ushort>();
            soul.ExperienceUpdated += delegate (IRobot r, float xp) { experience.Add(xp); };
            soul.LevelUpdated += delegate (IRobot r, ushort level) { levels.Add(level); };

            // One minute is 20 xp, a fraction of the 100 xp that level 1 needs: 20 / 100 = 0.2.
            soul.AddExperienceMinutes(1);
            Assert.True(FramesUntil(delegate { return experience.Count == 1; }));
            Assert.Equal(XpPerMinute / 100f, experience[0], 2);
            Assert.Empty(levels);

            // 20 + 5 * 20 = 120 xp: level 1 (100 xp) with one attribute point, 20 xp towards level 2
            soul.AddExperienceMinutes(5);
            // Waits for both the level event and a third experience update; that last update
            // carries the same value as the Experience property.
            Assert.True(FramesUntil(delegate { return levels.Count == 1 && experience.Count == 3; }));
            Assert.Equal(1, levels[0]);
            Assert.Equal(1, soul.CurrentLevel);
            Assert.Equal(1, soul.AttributePoints);
            Assert.Equal(20 / XpForLevel2, soul.Experience, 2);
            Assert.Equal(experience[2], soul.Experience, 3);
        }

        [Theory]
        [InlineData(S3)]
        [InlineData(SprkPlus)]
        public void SoulUpgradeAttributeRaisesAttributeUpdated(string name)
        {
            ISoulControl soul = ConnectWithResetSoul(name);
            var levels = new List<ushort>();
            var upgraded = new List<SoulAttribute>();
            soul.LevelUpdated += delegate (IRobot r, ushort level) { levels.Add(level); };
            soul.AttributeUpdated += delegate (IRobot r, SoulAttribute a, bool success) { upgraded.Add(a); };
            // Five minutes give 100 xp, exactly the level-1 requirement, which grants the single
            // attribute point spent below.
            soul.AddExperienceMinutes(5);
            Assert.True(FramesUntil(delegate { return levels.Count == 1; }));

            soul.UpgradeAttribute(SoulAttribute.SoulAttributeType.Boost);
            Assert.True(FramesUntil(delegate { return upgraded.Count == 1; }));

            Assert.Equal(SoulAttribute.SoulAttributeType.Boost, upgraded[0].Type);
            Assert.Equal(1, upgraded[0].SkillLevel);
            Assert.Equal(0, soul.AttributePoints);
            // the boost meter's full value is now the level-1 tuning: 50 of 75
            Assert.Equal(50f / 75f, soul.BoostRemaining, 3);
        }

        [Theory]
        [InlineData(S3, 249f / 255f)]
        [InlineData(SprkPlus, 49f / 50f)]
        public void SoulBoostStartsDrainsWithFramesAndEnds(string name, float firstUpdate)
        {
            ISoulControl soul = ConnectWithResetSoul(name);
            var events = new List<string>();
            var remaining = new List<float>();
            soul.BoostStarted += delegate { events.Add("started"); };
            soul.BoostUpdated += delegate (IRobot r, float boost) { remaining.Add(boost); };
            soul.BoostEnded += delegate { events.Add("ended"); };

            // Two updates are awaited while boosting; the first differs per robot (249/255 on the
            // S3, 49/50 on SPRK+), and the second must be lower.
            soul.StartBoost();
            Assert.True(FramesUntil(delegate { return remaining.Count == 2; }));
            soul.EndBoost();
            Assert.True(FramesUntil(delegate { return events.Count == 2; }));
            // The update count is taken after the boost ended; ten more frames must add none.
            int count = remaining.Count;
            Frames(10);

            Assert.Equal(new[] { "started", "ended" }, events);
            Assert.Equal(firstUpdate, remaining[0], 4);
            Assert.True(remaining[1] < remaining[0]);
            Assert.Equal(count, remaining.Count); // the meter no longer drains
        }

        [Theory]
        [InlineData(S3)]
        [InlineData(SprkPlus)]
        public void SoulResetRaisesPersistentSoulResetWithLevelZeroSoul(string name)
        {
            ISoulControl soul = ConnectWithResetSoul(name);
            var levels = new List<ushort>();
            soul.LevelUpdated += delegate (IRobot r, ushort level) { levels.Add(level); };
            soul.AddExperienceMinutes(5);
            // 100 xp reaches level 1 and nine cores are set, so the reset has a level, a point and
            // cores to clear; BoostRemaining goes back to 1.
            soul.Cores = 9;
            Assert.True(FramesUntil(delegate { return levels.Count == 1 && soul.Cores == 9; }));
            bool reset = false;
            soul.PersistentSoulReset += delegate { reset = true; };

            soul.ResetSoul();
            Assert.True(FramesUntil(delegate { return reset; }));

            Assert.Equal(0, soul.CurrentLevel);
            Assert.Equal(0, soul.AttributePoints);
            Assert.Equal(0u, soul.Cores);
            Assert.Equal(1f, soul.BoostRemaining);
        }

        [Theory]
        [InlineData(S3)]
        [InlineData(SprkPlus)]
        public void SoulReincarnateReadsTheWebSoul(string name)
        {
            StartSoulWebService();
            ISoulControl soul = ConnectWithResetSoul(name);
            // Writes 77 as a 32-bit value at offset 8 and sets byte 21 to 3; after reincarnation
            // these read back as the cores and the level.
            byte[] webSoul = PatchWebSoul(name, delegate (byte[] raw) { BitUtils.WriteUInt32(77, raw, 8); raw[21] = 3; });
            bool success = false;

            // Command 0x47 is captured during the whole reincarnation: one on S3, none on SPRK+.
            List<ReceivedCommand> written = SoulCommands(name, 0x47, delegate { success = Reincarnate(soul); });

            Assert.True(success);
            Assert.Equal(3, soul.CurrentLevel);
            Assert.Equal(77u, soul.Cores);
            // a firmware soul is written back to the robot byte for byte, after the 4-byte password
            Assert.Equal(name == S3 ? 1 : 0, written.Count);
            foreach (ReceivedCommand command in written)
            {
                Assert.Equal(webSoul, new ArraySegment<byte>(command.Data, 4, command.Data.Length - 4).ToArray());
            }
        }

        [Fact]
        public void SoulReincarnateWithoutWebSoulReportsFalse()
        {
            ISoulControl soul = ConnectWithResetSoul(SprkPlus);
            StartSoulWebService(); // started after the robot came Online: it holds no soul

            // The completion event still fires, with false, so Reincarnate returns instead of
            // waiting forever.
            Assert.False(Reincarnate(soul));
            Assert.Equal(0, soul.CurrentLevel);
        }

        [Fact]
        public void SoulFirmwareSoulWithOldModifiersIsUpdatedOnConnect()
        {
            // the S3 reincarnated with a soul of modifiers version 0 and no boost tunings, then connected again
            StartSoulWebService();
            ISoulControl soul = ConnectWithResetSoul(S3);
            // Clearing 128-129 makes the modifiers version 0, read from those two bytes below;
            // 266-273 are the four boost tunings.
            PatchWebSoul(S3, delegate (byte[] raw) { Array.Clear(raw, 128, 2); Array.Clear(raw, 266, 8); });
            Assert.True(Reincarnate(soul));
            IRobot robot = Find(S3);
            // Disconnecting and connecting again makes the S3 set up the stored old soul, which is
            // where the 0x41 write is captured.
            robot.Disconnect();
            Assert.True(FramesUntil(delegate { return !robot.IsConnected; }));

            List<ReceivedCommand> modifiers = SoulCommands(S3, 0x41, delegate { ConnectOnline(S3); });

            // 02/41: password, then the 272 modifier bytes (128-399): version 1, boost tunings 50/75/100/125
            Assert.Single(modifiers);
            // 4 + 272 = 276 bytes cover soul offsets 128-399. An offset maps to 4 + offset - 128,
            // so the tunings at 266 start at 142, each a big-endian 16-bit value.
            Assert.Equal(4 + 272, modifiers[0].Data.Length);
            Assert.Equal(new byte[] { 0, 1 }, new ArraySegment<byte>(modifiers[0].Data, 4, 2).ToArray());
            Assert.Equal(new byte[] { 0, 50, 0, 75, 0, 100, 0, 125 }, new ArraySegment<byte>(modifiers[0].Data, 4 + 266 - 128, 8).ToArray());
        }

        [Fact]
        public void SoulSoftwareSoulSurvivesDisconnectAndReconnect()
        {
            ISoulControl soul = ConnectWithResetSoul(SprkPlus);
            var upgraded = new List<SoulAttribute>();
            soul.AttributeUpdated += delegate (IRobot r, SoulAttribute a, bool success) { upgraded.Add(a); };
            // 12 cores and 120 xp give level 1 with one point, spent on Brightness; two spins at 5
            // cores leave 12 - 10 = 2.
            soul.Cores = 12;
            soul.AddExperienceMinutes(6);
            soul.UpgradeAttribute(SoulAttribute.SoulAttributeType.Brightness);
            soul.BuyConsumable(soul.GetConsumable(SoulConsumable.ConsumableType.Spin), 2); // a spin costs 5 cores
            Assert.True(FramesUntil(delegate { return upgraded.Count == 1 && soul.Cores == 2; }));
            IRobot robot = Find(SprkPlus);

            robot.Disconnect();
            Assert.True(FramesUntil(delegate { return !robot.IsConnected; }));
            // The control is fetched again after reconnecting; every value below must equal what
            // was set before the disconnect, experience still 20 of about 282.84 xp.
            soul = ((ISoulControlManager)ConnectOnline(SprkPlus)).SoulControl;

            Assert.Equal(2u, soul.Cores);
            Assert.Equal(1, soul.CurrentLevel);
            Assert.Equal(0, soul.AttributePoints);
            Assert.Equal(1, soul.GetAttribute(SoulAttribute.SoulAttributeType.Brightness).SkillLevel);
            Assert.Equal(2, soul.GetConsumable(SoulConsumable.ConsumableType.Spin).AvailableCount);
            Assert.Equal(20 / XpForLevel2, soul.Experience, 3);
        }

        [Fact]
        public void SoulSoftwareSoulGainsExperienceEveryMinuteAlsoAfterTheAppResumes()
        {
            ISoulControl soul = ConnectWithResetSoul(SprkPlus);
            var experience = new List<float>();
            soul.ExperienceUpdated += delegate (IRobot r, float xp) { experience.Add(xp); };
            // the background stops every timer; coming back starts the soul's again
            UnityEngine.EngineLoop.SendApplicationPause(true);
            UnityEngine.EngineLoop.SendApplicationPause(false);

            // One frame advanced by 60 seconds is a minute of play, so exactly one 20/100 update
            // is expected.
            UnityEngine.EngineLoop.RunFrame(60f);

            Assert.Equal(new[] { XpPerMinute / 100f }, experience);
        }

        [Fact]
        public void SoulControlOfADisconnectedRobotIsLetGo()
        {
            // The helper keeps the only strong reference in its own frame. After reconnecting, two
            // collections with finalizers in between must leave the old soul control unreachable.
            WeakReference disposed = ConnectAndDisconnect(SprkPlus);
            ConnectOnline(SprkPlus);

            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            Assert.False(disposed.IsAlive);
        }

        /// <summary>
        /// NoInlining keeps the robot and soul locals in this method's frame, so they cannot stay
        /// reachable from the test that calls GC.Collect.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static WeakReference ConnectAndDisconnect(string name)
        {
            IRobot robot = ConnectOnline(name);
            var soul = new WeakReference(((ISoulControlManager)robot).SoulControl);
            robot.Disconnect();
            Assert.True(FramesUntil(delegate { return !robot.IsConnected; }));
            return soul;
        }

        [Fact]
        public void SoulSetupAbortedWhileTheSoulIsReadLeavesTheRobotsSoulControlAlone()
        {
            // The connection is started without waiting for Online, so setup is still running when
            // the handler below acts.
            Provider.StartDiscovery(DiscoveryProtocol.All);
            Provider.ConnectToRobotWithName(S3);
            IRobot robot = Find(S3);
            // The control the robot had before setup was cut short; it must still be the robot's
            // after the held messages are released.
            ISoulControl before = ((ISoulControlManager)robot).SoulControl;
            var log = SimulatedRobot.Get(S3).Commands;
            var holder = new HoldingBridge();
            // the seed's answer reaches the SDK, the soul read it asks for is held back while the robot drops
            ReceivedResponseHandler seedAsked = delegate (IRobot r, DeviceResponse response)
            {
                // When a versioning response arrives right after command 0x4E was logged, the
                // holding bridge takes over, and later messages collect in holder.Held instead.
                if (response is GetVersioningResponse && log[log.Count - 1].CommandId == 0x4E)
                {
                    BridgeBase.Instance.SetHighLevelBridge(holder);
                }
            };
            robot.ReceivedResponse += seedAsked;
            Assert.True(FramesUntil(delegate { return holder.Held.Count > 0; }));
            // The handler is removed and the usual bridge restored before the disconnect, so only
            // the held messages arrive late.
            robot.ReceivedResponse -= seedAsked;
            BridgeBase.Instance.SetHighLevelBridge(SytavanBridgeBehaviour.Instance);
            robot.Disconnect();
            Assert.True(FramesUntil(delegate { return !robot.IsConnected; }));

            // Releasing the held async updates after the disconnect must throw nothing and leave
            // the old control in place, while a fresh connection gets a new one.
            Assert.Null(Record.Exception(delegate { Release(holder.Held, "AsyncUpdate"); }));
            Assert.Same(before, ((ISoulControlManager)robot).SoulControl);
            Assert.NotSame(before, ((ISoulControlManager)ConnectOnline(S3)).SoulControl);
        }

        // --- the rules' error paths ---

        [Theory]
        [InlineData(S3)]
        [InlineData(SprkPlus)]
        public void SoulSpendingMoreCoresThanThereAreOrAConsumableNotOwnedChangesNothing(string name)
        {
            ISoulControl soul = ConnectWithResetSoul(name);
            // With 5 cores a shield (10) and a refill (20) are unaffordable and no rage is owned,
            // so all three calls are refused.
            soul.Cores = 5;
            Assert.True(FramesUntil(delegate { return soul.Cores == 5; }));
            var events = new List<string>();
            soul.CoresUpdated += delegate { events.Add("cores"); };
            soul.ConsumableUpdated += delegate { events.Add("consumable"); };
            soul.BoostUpdated += delegate { events.Add("boost"); };

            soul.BuyConsumable(soul.GetConsumable(SoulConsumable.ConsumableType.Shield), 1); // 10 cores
            soul.RefillBoost(); // 20 cores
            soul.UseConsumable(soul.GetConsumable(SoulConsumable.ConsumableType.Rage)); // none owned
            Frames(5);

            Assert.Empty(events);
            Assert.Equal(5u, soul.Cores);
            Assert.Equal(0, soul.GetConsumable(SoulConsumable.ConsumableType.Shield).AvailableCount);
            Assert.Equal(0, soul.GetConsumable(SoulConsumable.ConsumableType.Rage).AvailableCount);
        }

        [Theory]
        [InlineData(S3)]
        [InlineData(SprkPlus)]
        public void SoulUpgradeIsRefusedAtTopTuningAndWithoutPoints(string name)
        {
            ISoulControl soul = ConnectWithResetSoul(name);
            var levels = new List<ushort>();
            var upgraded = new List<SoulAttribute>();
            soul.LevelUpdated += delegate (IRobot r, ushort level) { levels.Add(level); };
            soul.AttributeUpdated += delegate (IRobot r, SoulAttribute a, bool success) { upgraded.Add(a); };
            // 86 minutes = 1720 xp: levels 1-4 need 100, 283, 520 and 800 xp, one point each
            soul.AddExperienceMinutes(86);
            // A single LevelUpdated covers the jump from 0 to 4; 1720 - 1703 leaves 17 xp, far
            // short of the 1118 level 5 needs.
            Assert.True(FramesUntil(delegate { return levels.Count == 1; }));
            Assert.Equal(4, soul.CurrentLevel);
            Assert.Equal(4, soul.AttributePoints);

            // Three Speed upgrades reach tuning 3 and the fourth is refused; Boost then spends the
            // last point. Refused calls raise no AttributeUpdated, hence four events.
            for (int i = 0; i < 4; i++)
            {
                soul.UpgradeAttribute(SoulAttribute.SoulAttributeType.Speed); // the fourth is past the top tuning (3)
            }
            soul.UpgradeAttribute(SoulAttribute.SoulAttributeType.Boost);
            soul.UpgradeAttribute(SoulAttribute.SoulAttributeType.Brightness); // no point left
            Frames(10);

            Assert.Equal(4, upgraded.Count);
            Assert.Equal(3, soul.GetAttribute(SoulAttribute.SoulAttributeType.Speed).SkillLevel);
            Assert.Equal(1, soul.GetAttribute(SoulAttribute.SoulAttributeType.Boost).SkillLevel);
            Assert.Equal(0, soul.GetAttribute(SoulAttribute.SoulAttributeType.Brightness).SkillLevel);
            Assert.Equal(0, soul.AttributePoints);
        }

        /// <summary>
        /// Thresholds add up: 80 xp stays under 100, and 400 xp passes 100 + 283 = 383 but not 383
        /// + 520 = 903, giving level 2 and one point per level.
        /// </summary>
        [Theory]
        [InlineData(4, 0)]   // 80 xp: short of level 1 (100)
        [InlineData(20, 2)]  // 400 xp: level 2, a point for each level
        public void SoulLevelFollowsTheXpThresholds(uint minutes, ushort level)
        {
            ISoulControl soul = ConnectWithResetSoul(SprkPlus);

            soul.AddExperienceMinutes(minutes);
            // A single frame is enough here for SPRK+, the only robot this test runs on.
            Frames(1);

            Assert.Equal(level, soul.CurrentLevel);
            Assert.Equal(level, soul.AttributePoints);
        }
    }
}
