using System;
using System.Collections.Generic;
using RennoVex.Commands;
using RennoVex.Internal.Persistence;
using RennoVex.Responses;
using RennoVex.Utils;

namespace RennoVex.Internal.Control
{
    /// <summary>
    /// Implements the internal interface IPersistentPageControl providing persistent page management for a single robot.
    /// </summary>
    internal class PersistentPageControl : AbstractFullyDisposable, IPersistentPageControl
    {
        // ReSharper disable InconsistentNaming
        private readonly DeviceCommandId GetPersistentPageCrcDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.GetPersistentPageCrc);
        private readonly DeviceCommandId WritePersistentPageDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.WritePersistentPage);
        // ReSharper restore InconsistentNaming
        /// <summary>
        /// Min block id value.
        /// </summary>
        private const ushort MinimumBlockId = 0x1;

        /// <summary>
        /// Max block id value.
        /// </summary>
        private const ushort MaximumBlockId = 0x5;

        /// <summary>
        /// Page size of persistent blocks (in bytes) minus the header.
        /// </summary>
        private const ushort PersistentPageSize = 0x7fe;

        /// <summary>
        /// Robot we're working with.
        /// </summary>
        private readonly IRobot _robot;

        /// <summary>
        /// Flag indicating call to Abort.
        /// </summary>
        private bool _aborting;

        /// <summary>
        /// Gets a flag indicating this <see cref="PersistentPageControl"/> is in the process of syncing pages.
        /// </summary>
        private bool _syncing;

        /// <summary>
        /// Invoker of SyncPagesComplete events.
        /// </summary>
        private SyncPagesCompleteDelegate _syncPagesCompleteInvoker;

        /// <summary>
        /// Contains the list of pages remaining to be checked.
        /// </summary>
        private readonly List<PersistentPage> _currentPages = new List<PersistentPage>();

        /// <summary>
        /// List that contains the list of page ids updated.
        /// </summary>
        private readonly List<ushort> _updatedIds = new List<ushort>();

        /// <summary>
        /// Initializes a new instance of <see cref="PersistentPageControl"/>.
        /// </summary>
        /// <param name="robot">Robot to operate against.</param>
        public PersistentPageControl(IRobot robot)
        {
            // Save off robot
            _robot = robot;

            // Listen for robot to drop
            RobotProvider.Instance.RobotChangedState += HandleRobotChangedState;

            // Register our responses
            ResponseFactory.RegisterResponseType(WritePersistentPageDci.DeviceId, WritePersistentPageDci.CommandId, typeof(WritePersistentPageResponse));
            // The cast of the CRC reply in StartNextPage relies on this registration creating such
            // replies as GetPersistentPageCrcResponse.
            ResponseFactory.RegisterResponseType(GetPersistentPageCrcDci.DeviceId, GetPersistentPageCrcDci.CommandId, typeof(GetPersistentPageCrcResponse));
        }

        #region Events

        /// <summary> Occurs when persistent pages have finished being synchronized with a device </summary>
        public event SyncPagesCompleteDelegate SyncPagesComplete
        {
            add
            {
                _syncPagesCompleteInvoker += value;
            }

            remove
            {
                _syncPagesCompleteInvoker -= value;
            }
        }
        #endregion

        #region Members
        /// <summary>
        /// Disposes a <see cref="PersistentPageControl"/>.
        /// </summary>
        /// <param name="disposing"><c>true</c> if managed code is disposing, <c>false</c> otherwise.</param>
        protected override void Dispose(bool disposing)
        {
            // Unlisten for robot going to disconnect
            RobotProvider.Instance.RobotChangedState -= HandleRobotChangedState;

            // Drop event handlers
            _syncPagesCompleteInvoker = null;

            // Clear out values.
            _currentPages.Clear();
            _updatedIds.Clear();
        }

        /// <summary>
        /// Synchronizes a single persistent page with the currently assigned device.
        /// </summary>
        /// <param name="page">Page to synchronize.</param>
        public void SyncPage(PersistentPage page)
        {
            // The page is wrapped in a one-element array, so the same busy check and id validation
            // apply.
            SyncPages(new[] { page });
        }

        /// <summary>
        /// Synchronizes multiple persistent pages with the currently assigned device.
        /// </summary>
        /// <param name="pages">Pages to synchronize.</param>
        public void SyncPages(PersistentPage[] pages)
        {
            // Only one sync runs at a time. An overlapping call is logged and dropped, not queued,
            // and its pages are never reported in SyncPagesComplete.
            if (_syncing)
            {
                DLog.Error("PersistentPageControl is busy syncing pages. Ignoring call to SyncPages.");
                return;
            }

            foreach (PersistentPage page in pages)
            {
                // Every id is checked before any state changes, so an out-of-range page throws
                // with _syncing still false and nothing queued.
                ValidateBlockId(page.PageIndex);
            }

            _syncing = true;
            _updatedIds.Clear();

            // The queue is empty here, since a sync only ends through Shutdown on an empty queue
            // or through CheckAbort, which clears it.
            _currentPages.AddRange(pages);

            // Start the next page being updated
            StartNextPage();
        }

        /// <summary>
        /// Stops the process of updating pages. Good idea to call this before disconnecting/losing connection with the device.
        /// </summary>
        public void Abort()
        {
            DLog.Warn("Aborting page sync");
            // This only arms the flag while a sync is running, so a stray Abort cannot cancel a
            // later sync. The sync stops at the next step or callback that calls CheckAbort. A
            // command already sent is not recalled, and SyncPagesComplete is not raised.
            _aborting = _syncing;
        }

        /// <summary>
        /// Starts the next page being updated.
        /// </summary>
        private void StartNextPage()
        {
            // Make sure we haven't been aborted
            if (CheckAbort())
            {
                DLog.Verbose("Aborting out of persistent page control at StartNextPage step");
                return;
            }

            // Check if we have all the pages
            if (_currentPages.Count < 1)
            {
                // We're done
                Shutdown();
                return;
            }

            // Grab a page to use
            PersistentPage currentPage = _currentPages[0];
            // The page is removed before its command is sent, so each response callback simply
            // continues with whatever is left in the queue.
            _currentPages.RemoveAt(0);

            // Send get get
            _robot.SendCommand(GetPersistentPageCrcDeviceMessageForPage(currentPage), delegate(IRobot robot, DeviceResponse response)
                {
                    // Check for abort
                    if (CheckAbort())
                    {
                        DLog.Verbose("Aborting out of persistent page control at GotCRCResponse step");
                        return;
                    }

                    // We have the response
                    var gpcr = response as GetPersistentPageCrcResponse;
                    DLog.Verbose("Wrote the crc get message, got crc: " + gpcr.Crc);

                    DLog.Verbose("Local {0} =? Remote {1} -> {2}", currentPage.LocalCrc, gpcr.Crc, currentPage.LocalCrc == gpcr.Crc);

                    // Check if we need to write it
                    if (gpcr.Crc == currentPage.LocalCrc)
                    {
                        // We do not need to update this page
                        DLog.Verbose("Do not need to update page");
                        // Matching CRCs mean no write is sent. Each page is started from the
                        // previous reply's callback, so at most one command is outstanding at a
                        // time.
                        StartNextPage();
                    }
                    else
                    {
                        // We need to update this page
                        DLog.Verbose("Need to update page");
                        // The id is recorded as soon as the CRCs differ, before the write reply
                        // arrives.
                        _updatedIds.Add(currentPage.PageIndex);
                        _robot.SendCommand(GetWritePersistentPageDeviceMessageForPage(currentPage), delegate
                            {
                                // Check for abort
                                if (CheckAbort())
                                {
                                    DLog.Verbose("Aborting out of persistent page control at PageWritten step");
                                    return;
                                }

                                DLog.Verbose("Got write persistent page response");
                                StartNextPage();
                            });
                    }
                });
        }

        /// <summary>
        /// Finishes the sync process.
        /// </summary>
        private void Shutdown()
        {
            // No more syncing
            _syncing = false;

            // Send complete event
            if (_syncPagesCompleteInvoker == null)
            {
                DLog.Warn("No one is listening to SyncPagesComplete, but it's done now.");
            }
            else
            {
                // Listeners get a copy of the updated ids. _syncing is already false, so a handler
                // may start another sync, whose Clear of _updatedIds leaves this array untouched.
                _syncPagesCompleteInvoker(_robot, _updatedIds.ToArray());                
            }
        }

        /// <summary>
        /// Returns whether or not to abort critical actions while syncing.
        /// </summary>
        /// <returns>Whether or not to abort critical actions while syncing.</returns>
        private bool CheckAbort()
        {
            // This returns true only once per Abort. The step that sees it empties the queue, ends
            // the sync and stops the callback chain.
            if (_aborting)
            {
                _currentPages.Clear();
                _aborting = false;
                _syncing = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns an instance of a device message capable of grabbing the CRC of a page using the supplied page id.
        /// </summary>
        /// <param name="page">Page to process.</param>
        /// <returns>Device message to produce CRC.</returns>
        private DeviceCommand GetPersistentPageCrcDeviceMessageForPage(PersistentPage page)
        {
            ushort blockId = page.PageIndex;

            ValidateBlockId(blockId);

            // The block id is sent as a two-byte field. The write command uses the same encoding
            // at the start of its payload.
            byte[] blockBytes = BitUtils.UnsignedValueToByteArray(blockId, 2, false);

            return new ByteCommand(GetPersistentPageCrcDci, blockBytes);
        }

        /// <summary>
        /// Returns a write command ready for a given page.
        /// </summary>
        /// <param name="page">The page we are going to write.</param>
        /// <returns>Device message capable of writing the supplied page.</returns>
        private DeviceCommand GetWritePersistentPageDeviceMessageForPage(PersistentPage page)
        {
            ushort blockId = page.PageIndex;

            ValidateBlockId(blockId);

            byte[] blockBytes = BitUtils.UnsignedValueToByteArray(blockId, 2, false);
            byte[] pageData = page.PageData;
            // PersistentPageSize is the whole payload including the id bytes: 0x7fe = 2046 bytes.
            var msgData = new byte[PersistentPageSize];

            Array.Copy(blockBytes, 0, msgData, 0, blockBytes.Length);
            // The message holds the 2-byte block id followed by page data, so exactly 0x7fe - 2 =
            // 2044 bytes are taken from PageData. A shorter PageData makes Array.Copy throw, and
            // bytes beyond 2044 are not sent.
            Array.Copy(pageData, 0, msgData, blockBytes.Length, msgData.Length - blockBytes.Length);

            return new ByteCommand(WritePersistentPageDci, msgData);
        }

        /// <summary>
        /// Ensures that the specified block ID is within an allowed range.
        /// </summary>
        /// <param name="blockId">The block ID to validate.</param>
        /// <exception cref="System.ArgumentOutOfRangeException">Thrown when the specified block ID is out of the allowed range.</exception>
        private void ValidateBlockId(ushort blockId)
        {
            // Valid block ids are 1 to 5 inclusive, so 0 and 6 both throw.
            if (blockId < MinimumBlockId)
            {
                throw new ArgumentOutOfRangeException("blockId", string.Format("Block id {0} is less than minimum block id {1}", blockId, MinimumBlockId));
            }

            if (blockId > MaximumBlockId)
            {
                throw new ArgumentOutOfRangeException("blockId", string.Format("Block id {0} is greater than maximum block id {1}", blockId, MaximumBlockId));
            }
        }

        /// <summary>
        /// Returns whether the sync should stop because the assigned device is going away.
        /// </summary>
        /// <param name="robot">Robot that changed state.</param>
        /// <param name="newState">New state.</param>
        private bool ShouldAbort(IRobot robot, RobotState newState)
        {
            // Matching by Identifier means only a disconnect of this control's own robot aborts.
            // Other robots' changes are ignored, as are all changes while idle.
            return _syncing && robot.Identifier.Equals(_robot.Identifier) && (
                newState == RobotState.Disconnected || newState == RobotState.Disconnecting
                );
        }
        #endregion

        #region Callbacks
        /// <summary>
        /// Handler for robot changed state.
        /// </summary>
        /// <param name="robot">Robot that changed state.</param>
        /// <param name="previousState">Previous state.</param>
        /// <param name="newState">New state.</param>
        private void HandleRobotChangedState(IRobot robot, RobotState previousState, RobotState newState)
        {
            if (ShouldAbort(robot, newState))
            {
                Abort();
            }
        }
        #endregion
    }
}
