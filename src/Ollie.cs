/*
 * Defines an LE robot with oval control and its own initialization strategy. It reports whether
 * its configured SKU is in a fixed set of codes. Disconnect matches BB8's, except that it does not
 * set State to Disconnecting first.
 */
using RennoVex.Internal.Initialization;
using System.Collections.Generic;
using RennoVex.Language;
using RennoVex.Internal.Control;
using RennoVex.Utils;

namespace RennoVex
{
    public class Ollie : RobotLE, IOvalCompatibleRobot
    {
        /// <summary>
        /// Reads ConfigurationControl.Sku on each call, so the answer reflects whatever the
        /// configuration control holds at that moment.
        /// </summary>
        public bool IsDarkside { get { return _darkSideSkus.Contains(ConfigurationControl.Sku); } }
        public IOvalControl OvalControl { get; private set; }

        private static readonly List<string> _darkSideSkus;

        public Ollie( string id ) : base(id)
        {
            OvalControl = new OvalControl(this);
            _initializationStrategy = new OllieInitializationStrategy(this);
        }

        static Ollie()
        {
            _darkSideSkus = new List<string> { "BLE", "BV2", "BV3", "BFC" };
        }

        public override void Disconnect()
        {
            if (!IsConnected) {
                DLog.Warn("Disconnect called on robot with invalid state: " + State);
                return;
            }

            DLog.Verbose("Ollie.Disconnect()");

            // Either branch ends the connection. Sleep sends a command, while DisconnectNative
            // only drops the link.
            if (MaintainBackgroundConnection) {
                DLog.Warn("Maintain background connection is set, disconnecting without sleep");
                DisconnectNative();
            } else {
                Sleep();
            }
        }
    }
}
