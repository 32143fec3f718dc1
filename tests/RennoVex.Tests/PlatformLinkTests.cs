/*
 * Exercises the platform link layer against simulated robots and a looped-back bridge: firmware
 * checking and flashing, Bluetooth state requests, the byte key value link with the share manager
 * on top of it, application pause and resume, and signal strength updates. Every class derives
 * from RobotTestBase, so tests advance the engine with Frames or FramesUntil and rely on its
 * Dispose to disconnect robots afterwards. The background tests show that a dispatched bridge
 * update reaches its handlers only when a frame runs, which is why assertions come after a Frames
 * call. Tests that change shared singletons or simulated robot fields put them back in finally
 * blocks or Dispose, so later tests start from the same state.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Reflection;
using RennoVex.ByteKeyValueShare;
using RennoVex.ByteKeyValueShare.OllieShare;
using RennoVex.Internal;
using RennoVex.Internal.Bridge;
using RennoVex.Internal.Control;
using RennoVex.Platform;
using RennoVex.Platform.ByteKeyValueShare;
using RennoVex.Stubs;
using UnityEngine;
using Xunit;

namespace RennoVex.Tests
{
    /// <summary>
    /// FirmwareControl through the firmware update bridge; the answers come back as FirmwareBridge updates.
    /// </summary>
    public class PlatformLinkFirmwareTests : RobotTestBase
    {
        private const string Name = "MockRobot"; // firmware 1.00, the bridge's latest is 3.50

        /// <summary>
        /// Attaches a recorder to the five firmware events and returns the list it fills, so a test
        /// can compare the exact order of notifications. Progress is formatted with float ToString,
        /// so the steps read 0.25, 0.5, 0.75 and 1. The handlers are never detached: a second call
        /// starts a fresh list while the earlier list can keep filling.
        /// </summary>
        private static List<string> Watch(FirmwareControl firmware)
        {
            var seen = new List<string>();
            firmware.NeedsUpdate += delegate { seen.Add("needs update"); };
            firmware.UpToDate += delegate { seen.Add("up to date"); };
            firmware.ProgressUpdated += delegate(IRobot r, float progress) { seen.Add("progress " + progress); };
            firmware.UpdateSucceeded += delegate { seen.Add("success"); };
            firmware.ErrorOccurred += delegate(IRobot r, RennoVex.Internal.FirmwareUpdate.FirmwareError error) { seen.Add("error " + error); };
            return seen;
        }

        [Fact]
        public void CheckFlashesLatestImageAndThenIsUpToDate()
        {
            // The simulated robot is fetched before connecting so the finally block can reset its
            // version fields even when an assertion fails. Flashing changes them on a simulated
            // robot that other tests reuse.
            SimulatedRobot simulated = SimulatedRobot.Get(Name);
            try
            {
                IRobot robot = ConnectOnline(Name);
                List<string> seen = Watch(robot.FirmwareControl);
                // The check and the flash are queued back to back with no frame between them. One
                // frame then delivers the needs-update answer, four progress steps and success, in
                // that order.
                robot.FirmwareControl.CheckForUpdate();
                robot.FirmwareControl.FlashLatestImage();
                Frames(1);
                Assert.Equal(new[] { "needs update", "progress 0.25", "progress 0.5", "progress 0.75", "progress 1", "success" }, seen);
                Assert.Equal("3.50", robot.FirmwareControl.GetUpdateVersion());

                // the robot comes back with the new main app
                robot.Disconnect();
                // Waiting for the disconnect matters here. ConnectOnline returns as soon as the
                // robot reports Online, so a robot that was still connected would pass it without
                // any reconnect happening.
                Assert.True(FramesUntil(delegate { return !robot.IsConnected; }));
                ConnectOnline(Name);
                // A fresh list is taken so that only the second check's events are compared. The
                // first list is no longer read.
                seen = Watch(robot.FirmwareControl);
                robot.FirmwareControl.CheckForUpdate();
                Frames(1);
                Assert.Equal(new[] { "up to date" }, seen);
            }
            finally
            {
                // Resetting the version to 1.0 makes the simulated robot out of date again for
                // other tests.
                simulated.MainAppVersion = 1;
                simulated.MainAppRevision = 0;
            }
        }

        [Fact]
        public void FlashOfRobotNotConnectedIsFirmwareError()
        {
            // The robot is only discovered, never connected. The test expects the flash to end in
            // a single ResponseTimeoutCountExceeded error after one frame and the simulated main
            // app version to stay at 1.
            Provider.StartDiscovery(DiscoveryProtocol.All);
            IRobot robot = Find(Name);
            List<string> seen = Watch(robot.FirmwareControl);
            robot.FirmwareControl.FlashLatestImage();
            Frames(1);
            Assert.Equal(new[] { "error ResponseTimeoutCountExceeded" }, seen);
            Assert.Equal(1, SimulatedRobot.Get(Name).MainAppVersion);
        }
    }

    public class PlatformLinkBluetoothStateTests : RobotTestBase
    {
        [Fact]
        public void RequestBluetoothStateRaisesEnabled()
        {
            var states = new List<BluetoothState>();
            // The handler is kept in a variable so the exact same delegate can be removed in
            // finally. The monitor's event is static and outlives this test instance.
            BluetoothStateMonitor.BluetoothStateReceivedHandler handler = delegate(BluetoothState state) { states.Add(state); };
            BluetoothStateMonitor.BluetoothStateReceived += handler;
            try
            {
                BluetoothStateMonitor.RequestBluetoothState();
                Frames(1);
            }
            finally
            {
                BluetoothStateMonitor.BluetoothStateReceived -= handler;
            }
            Assert.Equal(new[] { BluetoothState.Enabled }, states);
        }
    }

    /// <summary>
    /// The byte key value link, both ends looped back in this process, and OllieShare over it.
    /// </summary>
    public class PlatformLinkByteKeyValueTests : RobotTestBase
    {
        /// <summary>
        /// Link state changes and received messages are recorded as text in arrival order.
        /// _failures collects share failure messages, and _gained holds the robot from the gain
        /// event.
        /// </summary>
        private readonly List<string> _events = new List<string>();
        private readonly List<string> _failures = new List<string>();
        private Ollie _gained;

        /// <summary>
        /// Every handler is attached to a singleton. xUnit builds a new instance for each test, so
        /// Dispose must detach each one, or earlier instances would keep recording.
        /// </summary>
        public PlatformLinkByteKeyValueTests()
        {
            Central.Instance.CentralToPeripheralConnectionStateChanged += HandleCentralState;
            Peripheral.Instance.PeripheralToCentralConnectionStateChanged += HandlePeripheralState;
            Central.Instance.CentralReceivedNotification += HandleCentralReceived;
            Peripheral.Instance.PeripheralReceivedData += HandlePeripheralReceived;
            OllieShareManager.Instance.GainedControlOfOllie += HandleGained;
            OllieShareManager.Instance.TakeControlOfOllieFailed += HandleFailed;
        }

        private void HandleCentralState(object sender, LinkStateChangedEventArgs e) { _events.Add("central " + e.State); }
        private void HandlePeripheralState(object sender, LinkStateChangedEventArgs e) { _events.Add("peripheral " + e.State); }
        private void HandleCentralReceived(object sender, ReceivedMessageEventArgs e) { _events.Add("central got " + e.Key + ":" + BitConverter.ToString(e.Value)); }
        private void HandlePeripheralReceived(object sender, ReceivedMessageEventArgs e) { _events.Add("peripheral got " + e.Key + ":" + BitConverter.ToString(e.Value)); }
        private void HandleGained(Ollie ollie) { _gained = ollie; }
        private void HandleFailed(string message) { _failures.Add(message); }

        /// <summary>
        /// Starting advertising and then discovery connects both ends within one frame. Clearing
        /// afterwards drops the two Connected entries, so a test asserts only what follows the
        /// link.
        /// </summary>
        private void Link()
        {
            Peripheral.Instance.StartAdvertising();
            Central.Instance.StartDiscovery();
            Frames(1);
            _events.Clear();
        }

        /// <summary>
        /// The disconnect and stop calls get a frame while the handlers are still attached, so
        /// their state changes are delivered here rather than into the next test. The handlers are
        /// detached next, and base.Dispose then disconnects any robots.
        /// </summary>
        public override void Dispose()
        {
            Central.Instance.DisconnectPeripheral();
            Central.Instance.StopDiscovery();
            Peripheral.Instance.StopAdvertising();
            Frames(1);
            Central.Instance.CentralToPeripheralConnectionStateChanged -= HandleCentralState;
            Peripheral.Instance.PeripheralToCentralConnectionStateChanged -= HandlePeripheralState;
            Central.Instance.CentralReceivedNotification -= HandleCentralReceived;
            Peripheral.Instance.PeripheralReceivedData -= HandlePeripheralReceived;
            OllieShareManager.Instance.GainedControlOfOllie -= HandleGained;
            OllieShareManager.Instance.TakeControlOfOllieFailed -= HandleFailed;
            base.Dispose();
        }

        [Fact]
        public void BothEndsConnectAndMessagesCrossTheLink()
        {
            // Advertising runs a frame on its own first, so the empty check proves that the
            // central's discovery is what creates the link.
            Peripheral.Instance.StartAdvertising();
            Frames(1);
            Assert.Empty(_events); // advertising alone links nothing
            Central.Instance.StartDiscovery();
            Frames(1);
            // BitConverter.ToString writes bytes as hyphen-separated hex, so { 1, 2, 3 } reads
            // 01-02-03 and 0xFE reads FE. The expected order is central Connected, peripheral
            // Connected, then the peripheral's receipt before the central's.
            Central.Instance.SendMessage(199, new byte[] { 1, 2, 3 });
            Peripheral.Instance.SendMessage(0, new byte[] { 0xFE });
            Frames(1);
            Assert.Equal(new[] { "central Connected", "peripheral Connected", "peripheral got 199:01-02-03", "central got 0:FE" }, _events);
        }

        [Fact]
        public void UnregisteredReservedKeyIsRefused()
        {
            Link();
            Central.Instance.SendMessage(0xCA, new byte[] { 0 });
            // The refusal comes out of the frame itself, as an InvalidOperationException wrapped
            // in a TargetInvocationException. The key appears in the message as uppercase hex, so
            // 0xCA reads CA. Nothing is added to _events.
            TargetInvocationException e = Assert.Throws<TargetInvocationException>(delegate { Frames(1); });
            Assert.IsType<InvalidOperationException>(e.InnerException);
            Assert.Equal("Received an sdk reserved byte key value message for a key that is unregistered: CA", e.InnerException.Message);
            Assert.Empty(_events);
        }

        [Fact]
        public void TakeControlOfOllieRunsTheExchangeAndGainsItOnlineAgain()
        {
            // The robot must be Online and the link up before the share request. The state handler
            // compares against this instance, so state changes of any other robot are ignored.
            IRobot ollie = ConnectOnline("Ollie");
            Link();
            var states = new List<RobotState>();
            RobotChangedStateDelegate onState = delegate(IRobot robot, RobotState previous, RobotState state)
            {
                if (robot == ollie)
                {
                    states.Add(state);
                }
            };
            Provider.RobotChangedState += onState;
            List<ReceivedCommand> commands = null;
            try
            {
                // CommandsSent records what the simulated robot received while the request ran,
                // until the gain event fired, plus one more frame.
                commands = CommandsSent("Ollie", delegate
                {
                    OllieShareManager.Instance.TakeControlOfOllie();
                    Assert.True(FramesUntil(delegate { return _gained != null; }));
                });
            }
            finally
            {
                Provider.RobotChangedState -= onState;
            }

            // Same-instance checks show that the reconnect reuses the existing IRobot object
            // rather than producing a new one.
            Assert.Same(ollie, _gained);
            Assert.True(ollie.IsOnline);
            Assert.Empty(_failures);
            // disconnect asked and done (the Ollie sleeps), then rediscovered and connected by its name
            Assert.Equal(new[] { RobotState.Disconnected, RobotState.Visible, RobotState.Connecting, RobotState.Connected, RobotState.Online }, states);
            // The command the test treats as the sleep request is matched by device id 0x00 and
            // command id 0x22.
            ReceivedCommand sleep = commands.Find(delegate(ReceivedCommand c) { return c.DeviceId == 0x00 && c.CommandId == 0x22; });
            Assert.NotNull(sleep);
            Assert.Empty(_events); // reserved keys never reach the received events
        }

        /// <summary>
        /// Unlinked, the request fails when sending key C8 with no connection. Linked, it fails
        /// because the other end has no robot connected. With listening false, HandleFailed is
        /// detached first, and the three frames must still run without throwing and leave _failures
        /// empty in both link states.
        /// </summary>
        [Theory]
        [InlineData(false, "Attempted to send message [C8:00] with no BKVS connection", true)]
        [InlineData(true, "Other end has no robot connected", true)]
        [InlineData(false, null, false)]
        [InlineData(true, null, false)]
        public void TakeControlOfOllieFails(bool linked, string message, bool listening)
        {
            if (!listening)
            {
                OllieShareManager.Instance.TakeControlOfOllieFailed -= HandleFailed;
            }
            if (linked)
            {
                Link();
            }
            OllieShareManager.Instance.TakeControlOfOllie();
            // Three frames let the request go across the loop and its failure come back before the
            // asserts.
            Frames(3);
            Assert.Equal(listening ? new[] { message } : new string[0], _failures);
            Assert.Null(_gained);
        }
    }

    public class PlatformLinkBackgroundTests : RobotTestBase
    {
        /// <summary>
        /// The save timer posts to the root URL held in this variable. Pointing it at a local
        /// SoulWebService lets the test see whether a save happened.
        /// </summary>
        private const string SoulWebUrlVariable = "RENNOVEX_SOUL_WEB_URL";
        /// <summary>
        /// One second past the interval, so a single frame of this length always crosses it.
        /// </summary>
        private const float SaveSoulToWebSeconds = 301f; // the soul is saved to the web every 5 minutes

        /// <summary>
        /// A blocking GET on the service's souls path: OK means a soul with that name was saved
        /// there, and NotFound means it was not.
        /// </summary>
        private static HttpStatusCode GetSoulStatus(SoulWebService service, string name)
        {
            using (var http = new HttpClient())
            {
                return http.GetAsync(service.RootUrl + "/souls/" + name).GetAwaiter().GetResult().StatusCode;
            }
        }

        [Fact]
        public void PauseStopsDiscoveryAndSoulSaveTimerAndRaisesBackgroundStateChanged_ResumeStartsTheTimerAgain()
        {
            string rootUrl = Environment.GetEnvironmentVariable(SoulWebUrlVariable);
            // Two separate services are used. The first proves the timer runs before the pause.
            // The second has received nothing when the pause starts, so its NotFound shows the
            // paused frame saved nothing.
            var before = new SoulWebService();
            var after = new SoulWebService();
            var seen = new List<bool>();
            ApplicationBackgroundStateChangedDelegate handler = delegate(bool pause) { seen.Add(pause); };
            SytavanBridgeBehaviour.Instance.ApplicationBackgroundStateChanged += handler;
            try
            {
                ConnectOnline("Sytavan-S2");
                Assert.True(((EditorRobotProvider)Provider).IsDiscovering);
                Environment.SetEnvironmentVariable(SoulWebUrlVariable, before.Start());
                EngineLoop.RunFrame(SaveSoulToWebSeconds);
                Assert.Equal(HttpStatusCode.OK, GetSoulStatus(before, "Sytavan-S2")); // the save timer runs

                Environment.SetEnvironmentVariable(SoulWebUrlVariable, after.Start());
                // Pausing and then running one long frame must raise the background event with
                // true, stop discovery and send no save to the second service.
                EngineLoop.SendApplicationPause(true);
                EngineLoop.RunFrame(SaveSoulToWebSeconds);

                Assert.Equal(new[] { true }, seen);
                Assert.False(((EditorRobotProvider)Provider).IsDiscovering);
                Assert.Equal(HttpStatusCode.NotFound, GetSoulStatus(after, "Sytavan-S2"));

                // Resuming restarts the timer: the next long frame saves to the second service.
                EngineLoop.SendApplicationPause(false);
                EngineLoop.RunFrame(SaveSoulToWebSeconds);
                Assert.Equal(HttpStatusCode.OK, GetSoulStatus(after, "Sytavan-S2"));
            }
            finally
            {
                // The unpause is repeated in finally so a failed assertion cannot leave the shared
                // loop paused. The variable is then restored and both servers stopped.
                EngineLoop.SendApplicationPause(false);
                SytavanBridgeBehaviour.Instance.ApplicationBackgroundStateChanged -= handler;
                Environment.SetEnvironmentVariable(SoulWebUrlVariable, rootUrl);
                before.Stop();
                after.Stop();
            }
        }

        [Fact]
        public void AppleWatchConnectedUpdatesReachTheGameOnTheNextFrame()
        {
            var seen = new List<bool>();
            SytavanBridgeBehaviour.AppleWatchConnectedUpdateDelegate handler = delegate(bool isConnected) { seen.Add(isConnected); };
            SytavanBridgeBehaviour.Instance.AppleWatchConnectedUpdate += handler;
            try
            {
                // Both updates are dispatched before any frame, and nothing is delivered yet. One
                // frame then delivers both in dispatch order.
                BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateAppleWatchConnectedUpdate(true));
                BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateAppleWatchConnectedUpdate(false));
                Assert.Empty(seen);
                Frames(1);
            }
            finally
            {
                SytavanBridgeBehaviour.Instance.AppleWatchConnectedUpdate -= handler;
            }
            Assert.Equal(new[] { true, false }, seen);
        }
    }

    public class PlatformLinkSignalStrengthTests : RobotTestBase
    {
        /// <summary>
        /// Casting to RobotLE gives access to the signal strength members. If no robot with that
        /// name is found, the cast of null yields null.
        /// </summary>
        private static RobotLE DiscoverBB8()
        {
            Provider.StartDiscovery(DiscoveryProtocol.All);
            Frames(1);
            return (RobotLE)Find("BB-8");
        }

        [Fact]
        public void SignalStrengthUpdatesRaiseTheirEvents()
        {
            RobotLE bb8 = DiscoverBB8();
            var seen = new List<string>();
            bb8.SignalStrengthUpdated += delegate(IRobot robot, int strength) { seen.Add("signal " + strength); };
            bb8.RemoteSignalStrengthUpdated += delegate(IRobot robot, int strength) { seen.Add("remote " + strength); };
            RobotSignalStrengthUpdatedDelegate onProvider = delegate(IRobot robot, int strength) { seen.Add(robot.Identifier + " " + strength); };
            Provider.RobotSignalStrengthUpdated += onProvider;
            try
            {
                // Only -61 is asserted as the strength. The expected order is the provider's event
                // first, then the robot's own signal event, then the remote one.
                BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateSignalStrengthUpdate("BB-8", 30, -61));
                BridgeBase.Instance.Dispatch(BridgeUpdateFactory.CreateRemoteSignalStrengthUpdate("BB-8", -72));
                Frames(1);
            }
            finally
            {
                Provider.RobotSignalStrengthUpdated -= onProvider;
            }
            Assert.Equal(new[] { "BB-8 -61", "signal -61", "remote -72" }, seen);
            Assert.Equal(-61, bb8.SignalStrength);
            Assert.Equal(-72, bb8.RemoteSignalStrength);
        }

        /// <summary>
        /// Intervals outside 0 to 255 are clamped when sent: 300 becomes 255, -5 becomes 0, and 100
        /// passes unchanged. The simulated field is set back to 0 after the check.
        /// </summary>
        [Theory]
        [InlineData(300, 255)]
        [InlineData(-5, 0)]
        [InlineData(100, 100)]
        public void RemoteSignalStrengthUpdateIntervalIsClampedTo0To255(int interval, byte expected)
        {
            RobotLE bb8 = DiscoverBB8();
            bb8.SetRemoteSignalStrengthUpdateInterval(interval);
            Assert.Equal(expected, SimulatedRobot.Get("BB-8").RemoteSignalStrengthUpdateInterval);
            SimulatedRobot.Get("BB-8").RemoteSignalStrengthUpdateInterval = 0;
        }
    }
}
