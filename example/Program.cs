/*
 * Runs a robot end to end without the engine. It starts discovery, finds the named robot among
 * those discovered, and waits for it to come online while pumping frames. Then it prints the
 * robot's configuration, lights it green, rolls it briefly, puts it to sleep and waits for it to
 * disconnect. Each wait runs EngineLoop frames of 0.02 seconds with a 5 ms pause between them and
 * gives up after ten seconds. A failed lookup or wait returns exit code 1, and success returns 0.
 */
using System;
using System.Threading;
using RennoVex;
using RennoVex.Internal;
using UnityEngine;

namespace RennoVex.Example
{
    /// <summary>
    /// Does Unity's part and no more: starts the bridge behaviour, runs frames, and calls RobotProvider and the
    /// robot as a game's script would. Usage: Example [robot name], default Sytavan-S3.
    /// </summary>
    public static class Program
    {
        private const float FrameSeconds = 0.02f;
        private static readonly TimeSpan WaitLimit = TimeSpan.FromSeconds(10);

        public static int Main(string[] args)
        {
            string name = args.Length > 0 ? args[0] : "Sytavan-S3";

            // Unity creates the bridge behaviour when the game starts
            SytavanBridgeBehaviour bridge = SytavanBridgeBehaviour.Instance;

            RobotProvider provider = RobotProvider.Instance;
            provider.StartDiscovery(DiscoveryProtocol.All);
            provider.ConnectToRobotWithName(name);

            IRobot robot = null;
            // The match is on Identifier, not Name, and the loop never breaks, so when several
            // discovered robots share the identifier the last one listed is kept.
            foreach (IRobot discovered in provider.Robots)
            {
                if (discovered.Identifier.Equals(name))
                {
                    robot = discovered;
                }
            }
            if (robot == null)
            {
                Console.Error.WriteLine("No robot named {0} was found", name);
                return 1;
            }

            if (!RunFramesUntil(delegate { return robot.IsOnline; }))
            {
                Console.Error.WriteLine("{0} did not come online (state {1})", name, robot.State);
                return 1;
            }

            Console.WriteLine("Name:        {0}", robot.Name);
            Console.WriteLine("SKU:         {0}", robot.ConfigurationControl.Sku);
            Console.WriteLine("Model:       {0}", robot.ConfigurationControl.Version.ModelNumber);
            Console.WriteLine("Firmware:    {0}", robot.ConfigurationControl.Version.FirmwareRevision);
            Console.WriteLine("Colour code: {0}", robot.ConfigurationControl.ColorCode);

            robot.RGBLEDColor = new Color(0f, 1f, 0f);

            IDriveable drive = robot.DriveControl;
            drive.Roll(90, 0.5f);
            // 25 frames at 0.02 seconds each give half a second of frame time for the roll, plus
            // at least 125 ms of real sleeping.
            RunFrames(25);
            drive.Stop();
            RunFrames(5);

            robot.Sleep();
            if (!RunFramesUntil(delegate { return robot.State == RobotState.Disconnected; }))
            {
                Console.Error.WriteLine("{0} did not disconnect (state {1})", name, robot.State);
                return 1;
            }

            Console.WriteLine("{0} is asleep and disconnected", name);
            return 0;
        }

        private static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.RunFrame(FrameSeconds);
                Thread.Sleep(5);
            }
        }

        private static bool RunFramesUntil(Func<bool> done)
        {
            // The deadline is wall-clock time. Because done is tested before the deadline, a
            // condition that is already true returns true without running a frame. Otherwise one
            // frame runs per test until the ten seconds pass, and then false is returned.
            DateTime limit = DateTime.Now + WaitLimit;
            while (!done())
            {
                if (DateTime.Now > limit)
                {
                    return false;
                }
                RunFrames(1);
            }
            return true;
        }
    }
}
