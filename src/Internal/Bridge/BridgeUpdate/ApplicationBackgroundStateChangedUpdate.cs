/*
 * Carries the pause flag for a background change; SytavanBridgeBehaviour.ReceiveBridgeUpdate
 * intercepts it and calls HandleBackground directly, so Perform only logs an error.
 */
using RennoVex.Utils;

namespace RennoVex.Internal.Bridge.BridgeUpdate
{


    public class ApplicationBackgroundStateChangedUpdate : IBridgeUpdate
    {

        public bool Pause { get; private set; }

        public ApplicationBackgroundStateChangedUpdate(bool pause)
        {
            Pause = pause;
        }

        #region IBridgeUpdate

        public void Perform()
        {
            DLog.Error("ApplicationBackgroundedUpdate should not have it's perform called and should be handled specially");
        }

        #endregion
    }

}
