/*
 * When performed, passes the connected flag to the bridge behaviour singleton, which raises its
 * AppleWatchConnectedUpdate event for subscribers.
 */
using RennoVex.Utils;

namespace RennoVex.Internal.Bridge.BridgeUpdate
{

    public class AppleWatchConnectedUpdate : IBridgeUpdate
    {

        public bool Connected { get; private set; }

        public AppleWatchConnectedUpdate(bool connected)
        {
            Connected = connected;
        }

        #region IBridgeUpdate

        public void Perform()
        {
            SytavanBridgeBehaviour.Instance.HandleAppleWatchConnected(Connected);
        }

        #endregion
    }
}
