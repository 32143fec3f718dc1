/*
 * Loads and runs OrbBasic programs on the robot as a state machine driven by the robot's
 * responses. Public calls send a command and push follow-up steps onto _nextSteps.
 * HandleReceivedResponse updates _programState and pops the next step when an erase, or the final
 * fragment, is acknowledged. A program is only loaded right after an erase. ExecuteProgram
 * therefore leads to erase, then one fragment per acknowledgement, then run. A failed erase or a
 * failed fragment clears every pending step.
 */
using System.Collections.Generic;
using System.Linq;
using RennoVex.AsyncMessages;
using RennoVex.Commands;
using RennoVex.Language;
using RennoVex.Responses;
using RennoVex.Utils;

namespace RennoVex.Internal.Control
{
    public class OrbBasicControl : AbstractFullyDisposable
    {
        /// <summary>
        /// ProgramJustErased is the only state in which LoadProgram starts sending fragments
        /// straight away.
        /// </summary>
        private enum OrbBasicProgramState
        {
            ProgramLoading,
            ProgramLoaded,
            ProgramNotLoaded,
            ProgramJustErased
        }

        /// <summary>
        /// Deferred actions that ProceedToNextStep performs once the robot acknowledges the current
        /// stage.
        /// </summary>
        private enum OrbBasicProgramNextStep
        {
            Erase,
            Load,
            Run
        }

        private readonly DeviceCommandId _eraseStorageCommandId = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.OrbBasicEraseStorage);
        private readonly DeviceCommandId AbortProgramCommandId = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.OrbBasicAbortProgram);
        private readonly DeviceCommandId AppendFragmentCommandId = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.OrbBasicAppendFragment);
        private readonly DeviceCommandId CommitRamProgramToFlashCommandId = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.OrbBasicCommitRamProgramToFlash);
        private readonly DeviceCommandId ExecuteProgramCommandId = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.OrbBasicExecuteProgram);

        /// <summary>
        /// A stack, so the step pushed last runs first. ExecuteProgram pushes Run before
        /// LoadProgram pushes Load, so Load runs ahead of Run.
        /// </summary>
        private readonly Stack<OrbBasicProgramNextStep> _nextSteps;
        private readonly IRobot _robot;
        /// <summary>
        /// Built from the raw command number 0x64.
        /// </summary>
        private readonly DeviceCommandId SubmitInputCommandId = new DeviceCommandId(DeviceId.Sytavan, 0x64);
        /// <summary>
        /// Index of the fragment waiting for acknowledgement. It advances only on an OK
        /// AppendFragmentResponse.
        /// </summary>
        private int _currentChunk = 0;
        /// <summary>
        /// Program held during an erase until the Load step hands it to LoadProgram.
        /// </summary>
        private OrbBasicProgram _nextProgram;
        private OrbBasicProgramState _programState;
        private int _totalChunks = 0;

        public OrbBasicControl(IRobot robot)
        {
            _robot = robot;
            _robot.ReceivedResponse += HandleReceivedResponse;

            // Set up Response factory
            ResponseFactory.RegisterResponseType(_eraseStorageCommandId.DeviceId,
                                                 _eraseStorageCommandId.CommandId,
                                                 typeof (EraseStorageResponse));

            ResponseFactory.RegisterResponseType(AppendFragmentCommandId.DeviceId,
                                                 AppendFragmentCommandId.CommandId,
                                                 typeof (AppendFragmentResponse));

            ResponseFactory.RegisterResponseType(ExecuteProgramCommandId.DeviceId,
                                                 ExecuteProgramCommandId.CommandId,
                                                 typeof (ExecuteProgramResponse));

            ResponseFactory.RegisterResponseType(AbortProgramCommandId.DeviceId,
                                                 AbortProgramCommandId.CommandId,
                                                 typeof (AbortProgramResponse));

            ResponseFactory.RegisterResponseType(CommitRamProgramToFlashCommandId.DeviceId,
                                                 CommitRamProgramToFlashCommandId.CommandId,
                                                 typeof (CommitRamProgramToFlashResponse));

            // Set up AsyncMesage factory
            AsyncMessageFactory.RegisterAsyncMessageType(AsyncMessage.AsyncId.OrbBasicPrintMessage,
                                                         typeof (OrbBasicPrintMessageMessage));

            AsyncMessageFactory.RegisterAsyncMessageType(AsyncMessage.AsyncId.OrbBasicErrorMessageAscii,
                                                         typeof (OrbBasicErrorMessageAsciiMessage));

            AsyncMessageFactory.RegisterAsyncMessageType(AsyncMessage.AsyncId.OrbBasicErrorMessageBinary,
                                                         typeof (OrbBasicErrorMessageBinaryMessage));

            // Initialize program states
            _programState = OrbBasicProgramState.ProgramNotLoaded;
            _nextSteps = new Stack<OrbBasicProgramNextStep>();
        }

        /// <summary>
        /// Unsubscribes from the robot and resets state, so no queued step can fire later.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Release the internal reference to the sytavan client
            _robot.ReceivedResponse -= HandleReceivedResponse;

            _programState = OrbBasicProgramState.ProgramNotLoaded;
            _nextSteps.Clear();
            CurrentProgram = null;
        }

        public OrbBasicProgram CurrentProgram { get; private set; }

        /// <summary>
        /// Pops and performs one pending step, or does nothing when none are pending. The response
        /// handler calls it after an erase or a full load succeeds.
        /// </summary>
        private void ProceedToNextStep()
        {
            if (_nextSteps.Count == 0)
            {
                return;
            }

            OrbBasicProgramNextStep ns = _nextSteps.Pop();

            switch (ns)
            {
                case OrbBasicProgramNextStep.Erase:
                    EraseProgram();
                    break;
                case OrbBasicProgramNextStep.Load:
                    LoadProgram(_nextProgram);
                    // The held program is released once its load has started.
                    _nextProgram = null;
                    break;
                case OrbBasicProgramNextStep.Run:
                    ExecuteCurrentProgram();
                    break;
            }
        }

        /// <summary>
        /// Erase current OrbBasic program from the robot
        /// </summary>
        public void EraseProgram()
        {
            // State drops to not-loaded at once. It becomes just-erased only when an OK
            // EraseStorageResponse arrives.
            _programState = OrbBasicProgramState.ProgramNotLoaded;
            CurrentProgram = null;

            // The erase payload is one zero byte.
            _robot.SendCommand(new ByteCommand(_eraseStorageCommandId, new byte[1]));
        }

        public void LoadProgram(OrbBasicProgram program)
        {
            // Right after an erase, loading starts directly from chunk 0. The remaining chunks
            // follow one per OK response.
            if (_programState == OrbBasicProgramState.ProgramJustErased)
            {
                _programState = OrbBasicProgramState.ProgramLoading;
                CurrentProgram = program;

                _totalChunks = CurrentProgram.ByteChunks.Count;
                _currentChunk = 0;

                SendNextChunk();
            }
            else if (_programState == OrbBasicProgramState.ProgramLoading)
            {
                // A second load during loading is refused, and only a log entry records it.
                DLog.Error("Could not load program because another program is loading");
            }
            else
            {
                // In any other state the program is parked, and a Load step is queued behind an
                // erase. Once the erase is acknowledged, this method runs again in the just-erased
                // state.
                _nextProgram = program;
                _nextSteps.Push(OrbBasicProgramNextStep.Load);
                EraseProgram();
            }
        }

        /// <summary>
        /// Sends the fragment at _currentChunk prefixed with a zero byte. Example: fragment [10,
        /// 20] is sent as [0, 10, 20].
        /// </summary>
        private void SendNextChunk()
        {
            List<byte> chunk = CurrentProgram.ByteChunks[_currentChunk];

            var subChunk = new List<byte>(chunk.Count + 1);
            subChunk.Add(0);

            //flag our begin byte sliced array vs.
            //the SDK macro approach of prebuilding the array to send
            for (int i = 0; i < chunk.Count; ++i)
            {
                subChunk.Add(chunk[i]);
            }

            _robot.SendCommand(new ByteCommand(AppendFragmentCommandId, subChunk.ToArray()));
        }

        /// <summary>
        /// Execute the current program you've loaded.
        /// </summary>
        public void ExecuteCurrentProgram()
        {
            // An abort is always sent first, even when the checks below then refuse to run.
            AbortProgram();

            if (CurrentProgram == null || _programState != OrbBasicProgramState.ProgramLoaded)
            {
                DLog.Warn("OrbBASIC program not in a state to run");
                return;
            }

            var bytes = new List<byte>();

            bytes.Add(0);

            var secondByte = (byte)((CurrentProgram.StartingLineNumber & 0xFF00) >> 8);
            var firstByte = (byte)(CurrentProgram.StartingLineNumber & 0x00FF);
            bytes.Add(secondByte);
            bytes.Add(firstByte);

            _robot.SendCommand(new ByteCommand(ExecuteProgramCommandId, bytes.ToArray()));
        }

        /// <summary>
        /// Load and run an OrbBasic program. Execution will only start successfully when Sytavan is connected.
        /// </summary>
        /// <param name="program"></param>
        public void ExecuteProgram(OrbBasicProgram program)
        {
            // A null program is ignored without logging.
            if (program == null)
            {
                return;
            }

            if (_programState == OrbBasicProgramState.ProgramLoading)
            {
                DLog.Error("Could not execute program because another program is loading");
                return;
            }

            else if (_programState == OrbBasicProgramState.ProgramLoaded && CurrentProgram.ID == program.ID)
            {
                ExecuteCurrentProgram();
                return;
            }

            // Run is pushed before LoadProgram, so it sits beneath any Load step LoadProgram
            // pushes. It is popped after the last fragment is acknowledged.
            _nextSteps.Push(OrbBasicProgramNextStep.Run);
            LoadProgram(program);
        }

        /// <summary>
        /// Stop the currently running OrbBasic program.
        /// </summary>
        public void AbortProgram()
        {
            _robot.SendCommand(new ByteCommand(AbortProgramCommandId, new byte[0]));
        }

        /// <summary>
        /// Send the current program input. This is used to resume execution of an
        /// OrbBasic program that's blocking because it's waiting for input from
        /// a remote node.
        /// </summary>
        public void SendProgramInput(int input)
        {
            // The input is sent as a 4-byte signed value produced by
            // BitUtils.SignedValueToByteArray.
            _robot.SendCommand(new ByteCommand(SubmitInputCommandId, BitUtils.SignedValueToByteArray(input, 4)));
        }

        /// <summary>
        /// Advances the load sequence. An OK erase marks storage just erased and pops the next
        /// step. Each OK fragment sends the next one until all are acknowledged.
        /// </summary>
        private void HandleReceivedResponse(IRobot robot, DeviceResponse response)
        {
            if (response is EraseStorageResponse)
            {
                if (response.IsOk)
                {
                    _programState = OrbBasicProgramState.ProgramJustErased;
                    ProceedToNextStep();
                }
                else
                {
                    DLog.Error("OrbBASIC program storage failed to erase: " + response.Code);
                    // A failed erase abandons the whole queued sequence, and any parked program
                    // stays in _nextProgram.
                    _nextSteps.Clear();
                }
            }
            else if (response is AppendFragmentResponse)
            {
                if (response.IsOk)
                {
                    _currentChunk += 1;
                    // With 3 chunks the counter reaches 3 after the third OK. The program is then
                    // marked loaded and any queued Run is performed.
                    if (_currentChunk == _totalChunks)
                    {
                        _programState = OrbBasicProgramState.ProgramLoaded;

                        ProceedToNextStep();
                    }
                    else
                    {
                        SendNextChunk();
                    }
                }
                else
                {
                    // The robot refused a fragment: the load is over and its pending steps are dropped
                    DLog.Error("OrbBASIC program failed to load: " + response.Code);
                    _programState = OrbBasicProgramState.ProgramNotLoaded;
                    _nextSteps.Clear();
                }
            }

            else if (response is ExecuteProgramResponse && response.IsOk == false)
            {
                DLog.Error("OrbBASIC program failed to execute: " + response.Code);
            }
        }
    }
}
