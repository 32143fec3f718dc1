/*
 * Runs bridge updates from the native layer on Unity's frame loop. ReceiveBridgeUpdate queues each
 * update, except background-state updates, which it handles at once. Update empties the queue
 * every frame, then raises TimerUpdated. On pause, HandleBackground raises TimerStopped and
 * empties the queue before raising ApplicationBackgroundStateChanged. Awake keeps the object
 * across scene loads and registers it with BridgeBase as the high-level bridge, and
 * RelinquishQueue lets other code take the pending updates.
 */
using RennoVex.Utils;
using System.Collections.Generic;
using UnityEngine;
using RennoVex.Internal.Bridge;
using RennoVex.Internal.FirmwareUpdate;
using RennoVex.ByteKeyValueShare.Internal;

namespace RennoVex.Internal
{
    public class SytavanBridgeBehaviour : RennoVex.Utils.LazySingletonBehaviour<SytavanBridgeBehaviour>, IHighLevelBridge
    {

        public delegate void AppleWatchConnectedUpdateDelegate(bool isConnected);
        internal delegate void TimerUpdatedDelegate();
        internal delegate void TimerStoppedDelegate();
        public delegate void ApplicationWillEnterBackgroundDelegate();

        #region Events

        public event ApplicationBackgroundStateChangedDelegate ApplicationBackgroundStateChanged
        {
            add
            {
                _applicationBackgroundStateChangedInvoker += value;
            }
            remove
            {
                _applicationBackgroundStateChangedInvoker -= value;
            }
        }
        public event AppleWatchConnectedUpdateDelegate AppleWatchConnectedUpdate
        {
            add
            {
                _appleWatchConnectedUpdateInvoker += value;
            }
            remove
            {
                _appleWatchConnectedUpdateInvoker -= value;
            }
        }
        internal event TimerUpdatedDelegate TimerUpdated
        {
            add
            {
                _timerUpdatedInvoker += value;
            }
            remove
            {
                _timerUpdatedInvoker -= value;
            }
        }
        internal event TimerStoppedDelegate TimerStopped
        {
            add
            {
                _timerStoppedInvoker += value;
            }
            remove
            {
                _timerStoppedInvoker -= value;
            }
        }
        #endregion

        #region Fields

        ApplicationBackgroundStateChangedDelegate _applicationBackgroundStateChangedInvoker;
        AppleWatchConnectedUpdateDelegate _appleWatchConnectedUpdateInvoker;
        TimerUpdatedDelegate _timerUpdatedInvoker;
        TimerStoppedDelegate _timerStoppedInvoker;

        object _central;
        object _peripheral;
        System.Reflection.MethodInfo _centralHandleLinkStateChangeMethodInfo;
        System.Reflection.MethodInfo _peripheralHandleLinkStateChangeMethodInfo;

        BridgeBase _bridgeBase;

        /// <summary>
        /// Filled by ReceiveBridgeUpdate and emptied either by ProcessQueue or by RelinquishQueue.
        /// </summary>
        private readonly SynchronizedQueue<IBridgeUpdate> _bridgeUpdateQueue = new SynchronizedQueue<IBridgeUpdate>();

        #endregion
        #region Properties

        /// <summary>
        /// Valid only after Awake has set _bridgeBase.
        /// </summary>
        internal IFirmwareUpdateBridge FirmwareUpdateBridge
        {
            get
            {
                return _bridgeBase.FirmwareUpdateBridge;
            }
        }

        #endregion
        #region MonoBehaviour

        /// <summary>
        /// DontDestroyOnLoad keeps the behaviour alive across scene changes; AssumeControl then
        /// registers it with BridgeBase.
        /// </summary>
        void Awake()
        {
            DLog.Info("SytavanBridgeBehaviour waking up");

            DontDestroyOnLoad(gameObject);

            DLog.Verbose("SytavanBridgeBehaviour: Registering external callbacks");

            _bridgeBase = BridgeBase.Instance;
            AssumeControl();
        }

        /// <summary>
        /// The queue is emptied before TimerUpdated fires, so timer listeners see the effects of
        /// this frame's updates.
        /// </summary>
        void Update()
        {
            ProcessQueue();

            if (_timerUpdatedInvoker != null)
            {
                _timerUpdatedInvoker();
            }
        }

        /// <summary>
        /// On iPhone this path is skipped, and background changes reach HandleBackground only
        /// through ReceiveBridgeUpdate.
        /// </summary>
        void OnApplicationPause(bool pause)
        {
            if (Application.platform != RuntimePlatform.IPhonePlayer)
            {
                HandleBackground(pause);
            }
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// A null update is still queued; ProcessQueue later skips it with a warning.
        /// </summary>
        public void ReceiveBridgeUpdate(IBridgeUpdate update)
        {
            // Handle the application background update specially, since we want it processed immediately and not via the queue
            var appBackgroundedUpdate = update as Bridge.BridgeUpdate.ApplicationBackgroundStateChangedUpdate;
            if (appBackgroundedUpdate != null)
            {
                HandleBackground(appBackgroundedUpdate.Pause);
                return;
            }

            // All other updates get queued to be processed on the Unity main thread at the earliest convenience
            _bridgeUpdateQueue.Enqueue(update);

        }

        #endregion
        #region Internal Methods

        /// <summary>
        /// Public, so it can be called again later to make this instance BridgeBase's high-level
        /// bridge once more.
        /// </summary>
        public void AssumeControl()
        {
            _bridgeBase.SetHighLevelBridge(this);
        }

        /// <summary>
        /// Drains the queue in arrival order into a list and returns it, so ProcessQueue never
        /// performs those updates here.
        /// </summary>
        internal List<IBridgeUpdate> RelinquishQueue()
        {
            var updates = new List<IBridgeUpdate>();
            while (_bridgeUpdateQueue.Count > 0)
            {
                updates.Add(_bridgeUpdateQueue.Dequeue());
            }
            return updates;
        }

        /// <summary>
        /// Loops until the queue is empty, so updates added while others are performed are also run
        /// in the same pass.
        /// </summary>
        void ProcessQueue()
        {
            while (_bridgeUpdateQueue.Count > 0)
            {
                var update = _bridgeUpdateQueue.Dequeue();
                if (update == null)
                {
                    DLog.Warn("SytavanBridgeBehaviour: Encountered null bridge update. Skipping.");
                    continue;
                }
                DLog.Verbose("Performing bridge update: " + update);
                update.Perform();
            }
        }

        /// <summary>
        /// On pause, stops timers and flushes pending updates before notifying listeners; on
        /// resume, only the listeners are notified.
        /// </summary>
        internal void HandleBackground(bool pause)
        {
            DLog.Log("SytavanBridgeBehaviour.OnAppPause " + pause);

            if (pause)
            {
                if (_timerStoppedInvoker != null)
                {
                    _timerStoppedInvoker();
                }

                ProcessQueue();
            }

            if (_applicationBackgroundStateChangedInvoker != null)
            {
                _applicationBackgroundStateChangedInvoker(pause);
            }
        }

        /// <summary>
        /// Raises AppleWatchConnectedUpdate only when a subscriber exists;
        /// AppleWatchConnectedUpdate.Perform calls this method.
        /// </summary>
        internal void HandleAppleWatchConnected(bool connected)
        {
            if (_appleWatchConnectedUpdateInvoker != null)
            {
                _appleWatchConnectedUpdateInvoker(connected);
            }
        }
        #endregion
    }

}
