using System;
using System.Collections.Generic;
using System.Threading;
using RennoVex.Internal;
using RennoVex.Internal.Bridge;
using RennoVex.Platform;
using UnityEngine;
using Xunit;

namespace RennoVex.Tests
{
    /// <summary>
    /// Joins the classes as the example (Unity's part) does: the bridge behaviour, RobotProvider and frames.
    /// Every test leaves its robots disconnected.
    /// </summary>
    public abstract class RobotTestBase : IDisposable
    {
        protected const float FrameSeconds = 0.02f;

        protected RobotTestBase()
        {
            // The local is never read; only the access to SytavanBridgeBehaviour.Instance matters,
            // before any robot is discovered.
            var bridge = SytavanBridgeBehaviour.Instance;
        }

        protected static RobotProvider Provider
        {
            get { return RobotProvider.Instance; }
        }

        /// <summary>
        /// Discovers and connects the named simulated robot and runs frames until it is Online.
        /// </summary>
        protected static IRobot ConnectOnline(string name)
        {
            Provider.StartDiscovery(DiscoveryProtocol.All);
            Provider.ConnectToRobotWithName(name);
            IRobot robot = Find(name);
            // Fails with the robot's state when it is not Online within FramesUntil's five-second
            // limit.
            Assert.True(FramesUntil(delegate { return robot.IsOnline; }), name + " did not come Online: " + robot.State);
            return robot;
        }

        protected static IRobot Find(string name)
        {
            foreach (IRobot robot in Provider.Robots)
            {
                if (robot.Identifier == name)
                {
                    return robot;
                }
            }
            return null;
        }

        /// <summary>
        /// The commands the simulated robot received while the action ran and one frame after it.
        /// </summary>
        protected static List<ReceivedCommand> CommandsSent(string name, Action action)
        {
            // The live log is kept, not a copy, so the range taken afterwards holds only what the
            // action and one more frame added.
            var log = SimulatedRobot.Get(name).Commands;
            int start = log.Count;
            action();
            Frames(1);
            return log.GetRange(start, log.Count - start);
        }

        protected static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.RunFrame(FrameSeconds);
            }
        }

        protected static bool FramesUntil(Func<bool> done)
        {
            // The limit is wall-clock time, so a slow machine runs fewer frames before giving up;
            // each frame still advances game time by only FrameSeconds.
            DateTime limit = DateTime.Now + TimeSpan.FromSeconds(5);
            while (!done())
            {
                if (DateTime.Now > limit)
                {
                    return false;
                }
                EngineLoop.RunFrame(FrameSeconds);
                Thread.Sleep(1);
            }
            return true;
        }

        // runs the action while the robots' answers are held back instead of reaching the SDK, and gives them
        protected static List<IBridgeUpdate> Hold(Action action)
        {
            var holder = new HoldingBridge();
            // The finally restores the behaviour as the high-level bridge even when the action
            // throws, so later tests still get their updates.
            BridgeBase.Instance.SetHighLevelBridge(holder);
            try
            {
                action();
            }
            finally
            {
                BridgeBase.Instance.SetHighLevelBridge(SytavanBridgeBehaviour.Instance);
            }
            return holder.Held;
        }

        // hands the held updates of the given kind on, as the radio would have, and runs a frame
        protected static void Release(List<IBridgeUpdate> held, string kind)
        {
            // Iterates a copy because matching updates are removed from held inside the loop.
            foreach (IBridgeUpdate update in held.ToArray())
            {
                // Compares the type's short name, e.g. "AsyncUpdate"; updates of other kinds stay
                // in held, in their order.
                if (update.GetType().Name == kind)
                {
                    held.Remove(update);
                    BridgeBase.Instance.Dispatch(update);
                }
            }
            Frames(1);
        }

        protected sealed class HoldingBridge : IHighLevelBridge
        {
            public readonly List<IBridgeUpdate> Held = new List<IBridgeUpdate>();

            public event ApplicationBackgroundStateChangedDelegate ApplicationBackgroundStateChanged { add { } remove { } }

            public void ReceiveBridgeUpdate(IBridgeUpdate update)
            {
                Held.Add(update);
            }

            public void AssumeControl() { }
        }

        public virtual void Dispose()
        {
            // The wait's result is ignored, so a robot that stays connected does not fail
            // disposal; two more frames run after the last disconnect.
            foreach (IRobot robot in Provider.ConnectedRobots)
            {
                robot.Disconnect();
                FramesUntil(delegate { return !robot.IsConnected; });
            }
            Frames(2);
        }
    }
}
