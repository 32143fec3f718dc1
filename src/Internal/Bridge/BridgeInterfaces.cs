/*
 * Contracts for passing work between the native bridge and the higher layers. A bridge base
 * dispatches update objects, each of which carries out its own work in Perform. A high-level
 * bridge receives these updates and reports when the app moves to or from the background.
 */
using UnityEngine;

namespace RennoVex.Internal.Bridge
{
    public delegate void ApplicationBackgroundStateChangedDelegate(bool backgrounded);

    public interface IBridgeBase
    {
        void Dispatch(IBridgeUpdate update);
    }

    public interface IBridgeUpdate
    {
        void Perform();
    }

    public interface IHighLevelBridge
    {
        event ApplicationBackgroundStateChangedDelegate ApplicationBackgroundStateChanged;

        void ReceiveBridgeUpdate(IBridgeUpdate update);
        void AssumeControl();
    }

    internal enum NativeNotification
    {
        Connecting = 0,
        Connected = 1,
        Online = 2,
        Offline = 3,
        Disconnected = 4,
        FailedConnect = 5,

        /// <summary>
        /// RadioAck sits at 172, well apart from the connection states numbered 0 to 5.
        /// </summary>
        RadioAck = 172
    }
}
