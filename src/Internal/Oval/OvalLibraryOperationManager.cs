/*
 * Saves and loads Oval code libraries in numbered stashes on the robot by sending small Oval
 * snippets and waiting for a matching async reply. UpdateStash sends the given programs, waits for
 * the Oval queue to empty, then sends a save snippet. Each save or load snippet ends with a
 * sendAsync call whose values carry the stash id, the operation code and a fixed five-number key.
 * HandleReceivedAsyncMessage recognizes that reply by length and key and unsubscribes. It then
 * fetches the stash hash and raises StashUpdated after a save, or raises StashLoaded after a load;
 * Updating blocks overlapping updates until the hash arrives or Reset is called.
 */
using System;
using RennoVex.AsyncMessages;
using RennoVex.Commands;
using RennoVex.Language;
using RennoVex.Responses;
using RennoVex.Utils;

namespace RennoVex.Internal.Oval
{
    //-------------------------------------------------------------------------
    internal class OvalLibraryOperationManager : AbstractFullyDisposable
    {
        //---------------------------------------------------------------------
        // Constants

        const string OvalSaveOperation = "save";
        const string OvalLoadOperation = "load";
        enum OvalLibraryOperation { Save, Load };

        /// <summary>
        /// {0} picks the save or load function name and {1} is the stash id, repeated in sendAsync;
        /// {2} is the operation code and {3} to {7} are the key values, all printed with one
        /// decimal, so a save of stash 2 sends back 2.0, 0.0 and then the key.
        /// </summary>
        const string OvalLibraryOperationFormat = "{0}CodeLibrary({1});\nsendAsync({1:F1}, {2:F1}, {3:F1}, {4:F1}, {5:F1}, {6:F1}, {7:F1});\n...";

        /// <summary>
        /// A completion reply starts with the stash id and operation code, then the key, for 2 + 5
        /// = 7 values in all.
        /// </summary>
        const int OvalLibraryOperationPrefixLength = 2;     // stash id + operation
        const int OvalLibraryOperationKeyLength = 5;
        const int OvalLibraryOperationAsyncLength =
            OvalLibraryOperationPrefixLength + OvalLibraryOperationKeyLength;   // stashid, operation, key
 
        /// <summary>
        /// Command used by GetStashHash; its response carries the hashes of all stashes at once.
        /// </summary>
        readonly DeviceCommandId _getOvalGetStashHashDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.GetOvalStashHash);
        /// <summary>
        /// Both the snippet text and the reply check read this one array, comparing it element by
        /// element against values 2 to 6 of each incoming Oval message.
        /// </summary>
        readonly float[] _ovalLibraryOperationCompleteKey = new float[] { 65f, 107f, 107f, 116f, 97f };

        //---------------------------------------------------------------------
        // Delegates and Events

        internal delegate void StashHashReceivedDelegate(uint stashHash);

        public delegate void StashUpdatedDelegate(int stashId, uint stashHash);
        public delegate void StashLoadedDelegate(int stashId);

        public event StashUpdatedDelegate StashUpdated
        {
            add    { _stashUpdatedInvoker += value; }
            remove { _stashUpdatedInvoker -= value; }
        }

        public event StashLoadedDelegate StashLoaded
        {
            add    { _stashLoadedInvoker += value; }
            remove { _stashLoadedInvoker -= value; }
        }

        //---------------------------------------------------------------------
        // Internal Fields

        internal bool Updating { private set; get; }

        //---------------------------------------------------------------------
        // Constructor

        internal OvalLibraryOperationManager(IOvalCompatibleRobot robot)
        {
            _robot = robot;
        }

        //---------------------------------------------------------------------
        // AbstractFullyDisposable
        protected override void Dispose(bool disposing)
        {
            _stashLoadedInvoker  = null;
            _stashUpdatedInvoker = null;

            // Removing a handler that was never added does nothing, so these unsubscriptions hold
            // even if no save or load ever started.
            _robot.ReceivedAsyncMessage -= HandleReceivedAsyncMessage;
            _robot.OvalControl.OvalQueueEmptied -= OvalControl_OvalQueueEmptied;
        }

        //---------------------------------------------------------------------
        // Internal Functions

        internal void UpdateStash(int stashId, string[] programs)
        {
            // A second call while an update is pending is dropped with a warning rather than
            // queued.
            if (Updating)
            {
                DLog.Warn("Skipping extra call to UpdateStash()");
                return;
            }

            // The stash id is cached because the queue-emptied callback takes no stash argument.
            _cachedStashId = stashId;
            // Subscribing before SendOval means an empty-queue notification raised during the send
            // is still seen.
            _robot.OvalControl.OvalQueueEmptied += OvalControl_OvalQueueEmptied;
            _robot.OvalControl.SendOval(programs);
            // Stays true until the save's hash arrives or Reset clears it.
            Updating = true;
        }

        void OvalControl_OvalQueueEmptied(IOvalCompatibleRobot robot)
        {
            // One-shot handler: it unsubscribes first so later queue drains do not trigger extra
            // saves.
            _robot.OvalControl.OvalQueueEmptied -= OvalControl_OvalQueueEmptied;
            SaveCurrentCodeLibrary(_cachedStashId);
        }

        internal void LoadCodeLibrary(int stashId, bool clearLibrary = false)
        {
            // Listens for the completion reply; the handler removes itself once it sees one.
            _robot.ReceivedAsyncMessage += HandleReceivedAsyncMessage;

            string appendText = string.Format(
                OvalLibraryOperationFormat, OvalLoadOperation,
                stashId, (int)OvalLibraryOperation.Load,
                _ovalLibraryOperationCompleteKey[0], _ovalLibraryOperationCompleteKey[1],
                _ovalLibraryOperationCompleteKey[2], _ovalLibraryOperationCompleteKey[3],
                _ovalLibraryOperationCompleteKey[4]);

            // Only loading forces global allocation on the next compile before its snippet is
            // sent.
            _robot.OvalControl.ForceGlobalAllocationOnNextCompile();
            _robot.OvalControl.SendOval(appendText);
        }

        internal void SaveCurrentCodeLibrary(int stashId)
        {
            // Same listen-then-send pattern as loading, but without forcing global allocation.
            _robot.ReceivedAsyncMessage += HandleReceivedAsyncMessage;

            string appendText = string.Format(
                OvalLibraryOperationFormat, OvalSaveOperation,
                stashId, (int)OvalLibraryOperation.Save,
                _ovalLibraryOperationCompleteKey[0], _ovalLibraryOperationCompleteKey[1],
                _ovalLibraryOperationCompleteKey[2], _ovalLibraryOperationCompleteKey[3],
                _ovalLibraryOperationCompleteKey[4]);

            _robot.OvalControl.SendOval(appendText);
        }

        internal void GetStashHash(int stashId, StashHashReceivedDelegate onComplete = null)
        {
            _robot.SendCommand(
                new ByteCommand(_getOvalGetStashHashDci, null),
                (robot, response) => 
                {
                    // The response is cast directly, so it must be an OvalGetStashHashesResponse;
                    // its array holds one hash per stash, indexed by stash id.
                    var oglshr = (OvalGetStashHashesResponse)response;
                    var hashCodes = oglshr.HashCodes;

                    // An out-of-range id logs an error and skips the callback, so a save waiting
                    // on it leaves Updating set until Reset.
                    if (stashId < 0 || stashId >= hashCodes.Length)
                    {
                        DLog.Error("Stash hash for id {0} failed: Stash id is out of range.", stashId);
                    }
                    else if (onComplete != null)
                    {
                        onComplete(hashCodes[stashId]);
                    }
                });
        }

        //---------------------------------------------------------------------
        // Internal Reset
        internal void Reset()
        {
            // Clears the in-progress state and drops both subscriptions so a pending queue drain
            // or reply no longer acts.
            if (Updating)
            {
                Updating = false;
                _robot.ReceivedAsyncMessage -= HandleReceivedAsyncMessage;
                _robot.OvalControl.OvalQueueEmptied -= OvalControl_OvalQueueEmptied;
            }
        }

        //---------------------------------------------------------------------
        // Non-public Helpers

        bool IsLibraryOperationCompleteNotification(float[] values)
        {
            // Cheap length check first: anything other than seven values cannot be a completion
            // reply.
            if (values.Length != OvalLibraryOperationAsyncLength)
            {
                return false;
            }
            
            var key = new float[OvalLibraryOperationKeyLength];
            // Copies values 2 to 6 out for an exact comparison against the key, which the reply is
            // expected to echo as it was sent.
            Array.Copy(values, OvalLibraryOperationPrefixLength, key, 0, OvalLibraryOperationKeyLength);
            for (int i = 0; i < key.Length; ++i)
            {
                if (key[i] != _ovalLibraryOperationCompleteKey[i])
                {
                    return false;
                }
            }

            return true;
        }

        //---------------------------------------------------------------------
        // Helpers

        public void HandleReceivedAsyncMessage(IRobot robot, AsyncMessage message)
        {
            var ovalMessage = message as OvalMessage;

            if (ovalMessage != null)
            {
                if (IsLibraryOperationCompleteNotification(ovalMessage.Values))
                {
                    // Unsubscribes on the first matching reply, so each save or load handles
                    // exactly one completion.
                    _robot.ReceivedAsyncMessage -= HandleReceivedAsyncMessage;

                    // Values arrive as floats and are truncated back to ints: 2.0 gives stash 2,
                    // and operation 0 means save while 1 means load.
                    int stashId = (int)ovalMessage.Values[0];
                    var op = (OvalLibraryOperation)(int)ovalMessage.Values[1];
                    switch (op)
                    {
                    case OvalLibraryOperation.Save:
                        // After a save, the fresh stash hash is fetched before StashUpdated fires,
                        // and Updating is cleared only in that callback.
                        GetStashHash(stashId, (uint hash) =>
                        {
                            Updating = false;
                            if (_stashUpdatedInvoker != null)
                            {
                                _stashUpdatedInvoker(stashId, hash);
                            }
                        });
                        break;

                    case OvalLibraryOperation.Load:
                        if (_stashLoadedInvoker != null)
                        {
                            _stashLoadedInvoker(stashId);
                        }
                        break;
                    }
                }
            }
        }

        //---------------------------------------------------------------------
        // Non-public Members

        private readonly IOvalCompatibleRobot _robot;

        private StashUpdatedDelegate _stashUpdatedInvoker;
        private StashLoadedDelegate _stashLoadedInvoker;

        /// <summary>
        /// Set by UpdateStash and read when the queue empties; the Updating guard keeps only one
        /// update in flight.
        /// </summary>
        int _cachedStashId;
    }
}
