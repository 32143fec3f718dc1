/*
 * Sends queued program batches to a robot one device command at a time, moving on only after the
 * previous command is acknowledged. Submit appends a batch and starts sending if idle. Each
 * acknowledgment removes the front command, runs the batch's completion handler once the batch
 * empties, and sends the next command. The acknowledgment is a command response when
 * UseApiResponses is set and a radio ack event otherwise. When the queue runs dry the
 * queue-finished event fires and sending stops; a shared lock guards the queue and the sending
 * flag, and Reset drops everything pending.
 */
using System.Collections.Generic;
using RennoVex.Commands;
using RennoVex.Language;
using RennoVex.Responses;

namespace RennoVex.Internal.Oval
{
    //-------------------------------------------------------------------------
    internal class OvalCommunicator : AbstractFullyDisposable
    {
        internal delegate void ProgramBatchSendCompletedDelegate();
        internal delegate void OvalCommunicatorQueueFinishedDelegate();

        //---------------------------------------------------------------------
        internal OvalCommunicator(IOvalCompatibleRobot robot)
        {
            _robot = robot;
            // Subscribed for the object's lifetime and removed in Dispose; the handler advances
            // the queue only when API responses are off.
            _robot.RobotReceivedRadioAck += HandleRobotReceivedRadioAck;
        }

        //---------------------------------------------------------------------
        // Events
        internal event OvalCommunicatorQueueFinishedDelegate OvalCommunicatorQueueFinished
        {
            add    { _ovalCommunicatorQueueFinishedInvoker += value; }
            remove { _ovalCommunicatorQueueFinishedInvoker -= value; }
        }

        //---------------------------------------------------------------------
        // AbstractFullyDisposable
        protected override void Dispose(bool disposing)
        {
            _ovalCommunicatorQueueFinishedInvoker = null;

            _robot.RobotReceivedRadioAck -= HandleRobotReceivedRadioAck;
        }

        //---------------------------------------------------------------------
        // Properties
        public bool UseApiResponses { get; set; }

        //---------------------------------------------------------------------
        // Internal API
        internal void Submit(ProgramBatch batch, ProgramBatchSendCompletedDelegate onCompletion = null)
        {
            lock (_lock)
            {
                _programBatches.Add(new ProgramBatchCompletionHandlerPair() { Batch = batch, CompletionHandler = onCompletion });
                // Only a submission made while idle starts sending; later ones just queue behind,
                // since each acknowledgment triggers the next send.
                if (!_sending)
                {
                    _sending = true;
                    SendTopCommand();
                }
            }
        }

        internal void Reset()
        {
            lock (_lock)
            {
                // With the queue cleared, any acknowledgment still in flight finds nothing in
                // HandleCommandSent and returns early.
                _programBatches.Clear();
                _sending = false;
            }
        }

        //---------------------------------------------------------------------
        // Sender Internal
        void SendTopCommand()
        {
            lock (_lock)
            {
                // An empty queue ends the chain: the finished event is raised while the lock is
                // held, then the sending flag is cleared so the next Submit restarts sending.
                if (_programBatches.Count == 0)
                {
                    if (_ovalCommunicatorQueueFinishedInvoker != null)
                    {
                        _ovalCommunicatorQueueFinishedInvoker();
                    }
                    _sending = false;
                    return;
                }

                // Sends the front batch's head command without removing it; removal waits until
                // the acknowledgment arrives.
                ProgramBatchCompletionHandlerPair elem = _programBatches[0];
                if (UseApiResponses)
                {
                    // In response mode the per-command callback advances the queue, and radio acks
                    // are ignored.
                    _robot.SendCommand(elem.Batch.GetNextDeviceMessage(),
                        (IRobot robot, DeviceResponse response) =>
                        {
                            HandleCommandSent();
                        });
                }
                else
                {
                    // Without a response callback, progress depends entirely on the radio ack
                    // reaching HandleRobotReceivedRadioAck.
                    _robot.SendCommand(elem.Batch.GetNextDeviceMessage(), null);
                }
            }
        }

        void HandleRobotReceivedRadioAck(IRobot robot)
        {
            if (!UseApiResponses)
            {
                HandleCommandSent();
            }
        }

        void HandleCommandSent()
        {
            lock (_lock)
            {
                // We may have been called from a callback after a Reset. 
                if (_programBatches.Count < 1)
                {
                    return;
                }

                ProgramBatchCompletionHandlerPair elem = _programBatches[0];

                // The acknowledged command leaves the front batch; a finished batch is dequeued
                // before its completion handler runs, so the handler already sees the next batch
                // at the front.
                elem.Batch.RemoveTopCommand();
                if (elem.Batch.Complete)
                {
                    _programBatches.RemoveAt(0);
                    if (elem.CompletionHandler != null)
                    {
                        elem.CompletionHandler();
                    }
                }
            }
            // Sends the next command or, if nothing remains, raises the finished event and goes
            // idle.
            SendTopCommand();
        }


        //---------------------------------------------------------------------
        // Non-public API

        private OvalCommunicatorQueueFinishedDelegate _ovalCommunicatorQueueFinishedInvoker;
        private readonly object                       _lock = new object();
        private readonly IOvalCompatibleRobot         _robot;
        /// <summary>
        /// Pending batches in submission order; commands are only ever taken from index 0.
        /// </summary>
        private readonly List<ProgramBatchCompletionHandlerPair> _programBatches = new List<ProgramBatchCompletionHandlerPair>();
        /// <summary>
        /// True from a Submit made while idle until the queue empties or Reset is called.
        /// </summary>
        private bool                                  _sending;

        //---------------------------------------------------------------------
        // Non-Public Types

        private sealed class ProgramBatchCompletionHandlerPair
        {
            #pragma warning disable 0649
            public ProgramBatch                    Batch;
            public ProgramBatchSendCompletedDelegate CompletionHandler;
        }
    }
}
