using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using RennoVex.AsyncMessages;
using RennoVex.Commands;
using RennoVex.Internal.Oval;
using RennoVex.Language;
using RennoVex.Responses;
using RennoVex.Utils;

namespace RennoVex.Internal.Control
{
    /// <summary>
    /// Implements the API of an IOvalControl that works with one-to-one communication
    /// between the client and device.
    /// </summary>
    public class OvalControl : AbstractFullyDisposable, IOvalControl
    {
        #region Constants
        /// <summary>
        /// Gets the full name of the oval compiler bridge class
        /// </summary>
        private const string OvalCompilerBridgeTypeIdentifier = "RennoVex.Platform.OvalCompilerBridge, Assembly-CSharp-firstpass";

        /// <summary>
        /// Gets the name of the method used to create new native compilers.
        /// </summary>
        private const string NewCompilerMethodIdentifier = "CreateNewCompiler";

        /// <summary>
        /// Gets the name of the method used to destroy native compilers.
        /// </summary>
        private const string DestroyCompilerMethodIdentifier = "DestroyCompiler";

        /// <summary>
        /// Gets the name of the method to register for compile result callbacks.
        /// </summary>
        private const string RegisterCompileResultCallbackMethodIdentifier = "RegisterCompileResultCallback";

        /// <summary>
        /// Gets the name of the method used to compile oval programs.
        /// </summary>
        private const string CompileMethodIdentifier = "CompileCompressAndPacketize";

        /// <summary>
        /// Gets the name of the method used to force global allocation on compile.
        /// </summary>
        private const string ForceGlobalAllocationMethodIdentifier = "ForceGlobalAllocationOnNextCompile";

        /// <summary>
        /// Gets the binding flags to use while using reflection to access bridge methods
        /// </summary>
        private const BindingFlags BridgeBindingFlags = BindingFlags.Public | BindingFlags.Static;
        #endregion

        #region Variables
        /// <summary>
        /// Provides for oval communication with the character.
        /// </summary>
        private readonly OvalCommunicator _communicator;

        /// <summary>
        /// Provides an interface through which library operations may be performed on the character.
        /// </summary>
        private readonly OvalLibraryOperationManager _libraryManager;

        /// <summary>
        /// Gets the device this control is assigned to.
        /// </summary>
        private readonly IOvalCompatibleRobot _ovalCompatibleDevice;

        /// <summary>
        /// Invoker for OvalAckReceived events.
        /// </summary>
        private OvalAckReceivedDelegate _ovalAckReceivedInvoker;

        /// <summary>
        /// Invoker for OvalNotificationReceived events.
        /// </summary>
        private OvalNotificationReceivedDelegate _ovalNotificationReceivedInvoker;

        /// <summary>
        /// Invoker for OvalQueueEmptied events.
        /// </summary>
        private OvalQueueEmptiedDelegate _ovalQueueEmptiedInvoker;

        /// <summary>
        /// Invoker for OvalStashHashChanged events.
        /// </summary>
        private OvalStashHashChangedDelegate _ovalStashHashChangedInvoker;

        /// <summary>
        /// Invoker for OvmDidReset events.
        /// </summary>
        private OvmDidResetDelegate _ovmDidResetInvoker;

        /// <summary>
        /// Invoker for SynchronizeProgramsComplete events.
        /// </summary>
        private SynchronizeProgramsCompleteDelegate _synchronizeProgramsCompleteInvoker;

        /// <summary>
        /// Invoker for Initialized events.
        /// </summary>
        private OvalControlInitializedHandler _initializedInvoker;

        /// <summary>
        /// Dictionary that's just here to hold onto a GCHandle to keep it from being garbage collected
        /// </summary>
        private static readonly IDictionary<IntPtr, object> GCDictionary = new Dictionary<IntPtr, object>();

        /// <summary>
        /// Type definition reference via reflection of OvalCompilerBridge
        /// </summary>
        private static readonly Type OvalCompilerBridgeType = Type.GetType(OvalCompilerBridgeTypeIdentifier);

        /// <summary>
        /// Method info for the method used to create new compilers.
        /// </summary>
        private static readonly MethodInfo NewCompilerMethodInfo = OvalCompilerBridgeType.GetMethod(NewCompilerMethodIdentifier, BridgeBindingFlags);

        /// <summary>
        /// Method info for the method used to destroy compilers.
        /// </summary>
        private static readonly MethodInfo DestroyCompilerMethodInfo = OvalCompilerBridgeType.GetMethod(DestroyCompilerMethodIdentifier, BridgeBindingFlags);

        /// <summary>
        /// Method info for the method to register compile results.
        /// </summary>
        private static readonly MethodInfo RegisterCompileResultCallbackMethodInfo =
            OvalCompilerBridgeType.GetMethod(RegisterCompileResultCallbackMethodIdentifier, BridgeBindingFlags);
        /// <summary>
        /// Method info for the method to compile oval programs.
        /// </summary>
        private static readonly MethodInfo CompileMethodInfo =
            OvalCompilerBridgeType.GetMethod(CompileMethodIdentifier, BridgeBindingFlags);
        /// <summary>
        /// Method info for the method that forces globals to be put at the front of the stream.
        /// </summary>
        private static readonly MethodInfo ForceGlobalAllocationMethodInfo =
            OvalCompilerBridgeType.GetMethod(ForceGlobalAllocationMethodIdentifier, BridgeBindingFlags);

        /// <summary>
        /// DeviceCommandId for appending to a stream.
        /// </summary>
        private static readonly DeviceCommandId AppendCompleteToStreamDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.AppendOvalComplete);

        /// <summary>
        /// DeviceCommandId for appending fragments to the stream.
        /// </summary>
        private static readonly DeviceCommandId AppendFragmentToStreamDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.AppendOvalFragment);

        /// <summary>
        /// DeviceCommandId for getting a stash hash.
        /// </summary>
        private static readonly DeviceCommandId GetOvalGetStashHashDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.GetOvalStashHash);

        /// <summary>
        /// DeviceCommandId for resetting the ovm.
        /// </summary>
        private static readonly DeviceCommandId ResetOvmCommandDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.ResetOvm);

        /// <summary>
        /// DeviceCommandId for getting versioning information about the robot we're communicating with.
        /// </summary>
        private static readonly DeviceCommandId GetVersioningDci = new DeviceCommandId(DeviceId.Core, CoreCommandId.Versioning);
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets a value indicating if all message exchanges should use API responses.
        /// </summary>
        public bool UseApiResponses
        {
            get
            {
                // The value lives on the communicator, so the setting follows it rather than this
                // control.
                return _communicator.UseApiResponses;
            }

            set
            {
                _communicator.UseApiResponses = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating if the compiler should output reports relevant to the program(s) compiled.
        /// </summary>
        /// <value><c>true</c> if enable compile report output; otherwise, <c>false</c>.</value>
        public bool EnableCompileReportOutput { get; set; }
        #endregion

        #region Events
        /// <summary>
        /// Occurs when the <see cref="OvalControl"/> has initialized itself with the device it's assigned to.
        /// </summary>
        public event OvalControlInitializedHandler Initialized
        {
            add
            {
                _initializedInvoker += value;
            }

            remove
            {
                _initializedInvoker -= value;
            }
        }

        /// <summary>
        /// Occurs when oval notification received.
        /// </summary>
        public event OvalNotificationReceivedDelegate OvalNotificationReceived
        {
            add
            {
                _ovalNotificationReceivedInvoker += value;
            }

            remove
            {
                _ovalNotificationReceivedInvoker -= value;
            }
        }

        /// <summary>
        /// Occurs when oval ack received.
        /// </summary>
        public event OvalAckReceivedDelegate OvalAckReceived
        {
            add
            {
                _ovalAckReceivedInvoker += value;
            }

            remove
            {
                _ovalAckReceivedInvoker -= value;
            }
        }

        /// <summary>
        /// Occurs when oval queue emptied.
        /// </summary>
        public event OvalQueueEmptiedDelegate OvalQueueEmptied
        {
            add
            {
                _ovalQueueEmptiedInvoker += value;
            }

            remove
            {
                _ovalQueueEmptiedInvoker -= value;
            }
        }

        /// <summary>
        /// Occurs when ovm did reset.
        /// </summary>
        public event OvmDidResetDelegate OvmDidReset
        {
            add
            {
                _ovmDidResetInvoker += value;
            }

            remove
            {
                _ovmDidResetInvoker -= value;
            }
        }

        /// <summary>
        /// Occurs when an oval stash hash changed.
        /// </summary>
        public event OvalStashHashChangedDelegate OvalStashHashChanged
        {
            add
            {
                _ovalStashHashChangedInvoker += value;
            }

            remove
            {
                _ovalStashHashChangedInvoker -= value;
            }
        }

        /// <summary>
        /// Occurs when synchronize programs complete.
        /// </summary>
        public event SynchronizeProgramsCompleteDelegate SynchronizeProgramsComplete
        {
            add
            {
                _synchronizeProgramsCompleteInvoker += value;
            }

            remove
            {
                _synchronizeProgramsCompleteInvoker -= value;
            }
        }
        #endregion

        #region Public Members
        /// <summary>
        /// Initializes a new <see cref="OvalControl"/> instance assigned to the device provided.
        /// </summary>
        /// <param name="ovalCompatibleDevice">Device.</param>
        public OvalControl(IOvalCompatibleRobot ovalCompatibleDevice) 
        {
            // Save off the device
            _ovalCompatibleDevice = ovalCompatibleDevice;
            
            _communicator = new OvalCommunicator(ovalCompatibleDevice);
            // This subscription is removed in Dispose before the communicator itself is disposed.
            _communicator.OvalCommunicatorQueueFinished += HandleOvalCommunicatorQueueFinished;

            // Create an oval library operation manager
            _libraryManager = new OvalLibraryOperationManager(ovalCompatibleDevice);
            
            // Register response enumerations for responses that we use
            ResponseFactory.RegisterResponseType(AppendCompleteToStreamDci.DeviceId, AppendCompleteToStreamDci.CommandId, typeof(OvmAppendCompleteChunkToStreamResponse));
            // These registrations map the command ids used here to their response types, so the
            // factory builds typed responses. They happen before the device events are hooked
            // below.
            ResponseFactory.RegisterResponseType(ResetOvmCommandDci.DeviceId, ResetOvmCommandDci.CommandId, typeof(OvmResetResponse));
            ResponseFactory.RegisterResponseType(AppendFragmentToStreamDci.DeviceId, AppendFragmentToStreamDci.CommandId, typeof(OvmAppendFragmentChunkToStreamResponse));
            ResponseFactory.RegisterResponseType(GetOvalGetStashHashDci.DeviceId, GetOvalGetStashHashDci.CommandId, typeof(OvalGetStashHashesResponse));

            // Register async message types for the async message id's we use
            AsyncMessageFactory.RegisterAsyncMessageType(AsyncMessage.AsyncId.OvmAsynchronousMessage, typeof(OvalMessage));
            // Runtime error notifications are registered to their own message type, so they are
            // not parsed as OvalMessage.
            AsyncMessageFactory.RegisterAsyncMessageType(AsyncMessage.AsyncId.OvmErrorNotification, typeof(OvmRuntimeExceptionMessage));

            // Hook into the robot for async messages and responses
            _ovalCompatibleDevice.ReceivedResponse += HandleReceivedResponse;
            // These subscriptions are matched by the removals in Dispose, which keep the device
            // from holding this instance through its events.
            _ovalCompatibleDevice.ReceivedAsyncMessage += OvalCompatibleDevice_ReceivedAsyncMessage;

            // Make sure we unhook from the robot if it disconnects
            RobotProvider.Instance.RobotChangedState += HandleRobotChangedState;
        }
        #endregion

        #region Members
        /// <summary>
        /// Disposes a <see cref="OvalControl"/>.
        /// </summary>
        /// <param name="disposing"><c>true</c> if managed code is disposing</param>
        protected override void Dispose(bool disposing)
        {
            // Unhook from the device
            _ovalCompatibleDevice.ReceivedResponse -= HandleReceivedResponse;
            _ovalCompatibleDevice.ReceivedAsyncMessage -= OvalCompatibleDevice_ReceivedAsyncMessage;

            // Unhook from the robot provider
            RobotProvider.Instance.RobotChangedState -= HandleRobotChangedState;

            // Drop event handlers
            _ovalAckReceivedInvoker = null;
            _ovalNotificationReceivedInvoker = null;
            _ovalQueueEmptiedInvoker = null;
            _ovalStashHashChangedInvoker = null;
            _ovmDidResetInvoker = null;
            _synchronizeProgramsCompleteInvoker = null;
            _initializedInvoker = null;

            // Destroy native compiler and free the handle it calls back with
            if (_nativeCompiler != IntPtr.Zero)
            {
                // As in SetUpCompilerWithModelNumber, the compiler is destroyed before its
                // callback handle is freed.
                DestroyCompilerMethodInfo.Invoke(null, new object[] { _nativeCompiler });
                FreeCompilerCallbackHandle();
            }
            // Zeroing the pointer makes a second Dispose skip the destroy and free calls instead
            // of repeating them on released resources.
            _nativeCompiler = IntPtr.Zero;
            _compileHandler = null;

            // Drop our communicator
            _communicator.OvalCommunicatorQueueFinished -= HandleOvalCommunicatorQueueFinished;
            _communicator.Dispose();
            _libraryManager.Dispose();
        }

        #region PublicMembers
        /// <summary>
        /// Initializes this <see cref="OvalControl"/>.
        /// </summary>
        public void Initialize()
        {
            // The flag is set before the request goes out, so HandleReceivedResponse accepts the
            // versioning reply. Only the first such reply after each Initialize builds a compiler.
            _initializing = true;

            // Ask the other side what it's hardware version is
            _ovalCompatibleDevice.SendCommand(new ByteCommand(GetVersioningDci, null), null);
        }
        
        /// <summary>
        /// Send oval programs to a specific evaluation stash.  This method will compare the supplied program list against a stash
        /// and if they do not match, will update the stash with the supplied programs.  Once the stash is confimed equal to the supplied 
        /// programs, the stash will be made current.
        /// </summary>
        /// <param name="stashId">ID of the stash to synchronize.</param>
        /// <param name="stashHash">CRC of the entire stash content.</param>
        /// <param name="programs">Program list that the stash should contain.</param>
        public void SynchronizePrograms(int stashId, uint stashHash, string[] programs)
        {
            // Make sure the library manager isn't busy
            if (_libraryManager.Updating)
            {
                // Overlapping synchronizations are dropped rather than queued. The caller gets no
                // completion event for the ignored call.
                DLog.Warn("Library is already updating, ignoring call to LoadPrograms");
                return;
            }

            // Special case for 0 hash value
            if (stashHash == 0)
            {
                // A zero hash is treated as unknown. It never matches the device, so the stash is
                // always re-uploaded.
                DLog.Warn("Forcing stash update due to 0 hash value");
                UpdateStash(stashId, programs);
                return;
            }

            // Figure out if we need to load the stash
            DLog.Verbose("Checking if stash needs to be updated");
            // The device hash arrives asynchronously. Completion is signalled later through either
            // HandleStashLoaded or HandleStashUpdated.
            _libraryManager.GetStashHash(stashId, hash =>
                {
                    if (hash == stashHash)
                    {
                        // OK, we can just load the library and be done
                        _libraryManager.StashLoaded += HandleStashLoaded;
                        CompileOvalPrograms(programs);
                        // HandleStashLoaded is attached before this call, so a load completing
                        // during the call is not missed. The handler detaches itself when it runs.
                        _libraryManager.LoadCodeLibrary(stashId, false);
                    }
                    else
                    {
                        // We don't match, need to send our stash up again and overwrite it
                        UpdateStash(stashId, programs);
                    }
                });
        }
        
        /// <summary>
        /// Sends the oval program to the character. All work necessary to get the program loaded, compiled and sent happens behind the scenes.
        /// </summary>
        /// <param name="program">Oval program to execute.</param>
        public void SendOval(string program)
        {
            // A single program goes through the list path, so the online check and failure
            // handling are the same.
            SendOval(new string[] { program });
        }

        /// <summary>
        /// Loads each oval program in a list
        /// </summary>
        /// <param name="programs">Programs.</param>
        public void SendOval(string[] programs)
        {
            // Make sure we're online
            if (_ovalCompatibleDevice.State != RobotState.Online)
            {
                // An offline robot gets no compile and no submit, and the call returns silently
                // apart from the log.
                DLog.Error("Attempted to send oval to an offline robot. Don't do that silly goose.");
                return;
            }

            // Compile oval
            CompiledOvalProgram[] compiledPrograms = CompileOvalPrograms(programs);
            // A null result means at least one program failed. Nothing from this batch is
            // submitted, not even the programs that compiled.
            if (compiledPrograms == null)
            {
                DLog.Error("Skipping send since one or more programs did not compile");
                return;
            }

            // Create a batch to submit to the communicator
            ProgramBatch pb = new ProgramBatch(compiledPrograms);
            // The completion delegate raises OvalQueueEmptied for this batch.
            // HandleOvalCommunicatorQueueFinished raises the same event when the communicator's
            // queue finishes.
            _communicator.Submit(pb, delegate
                {
                    if (_ovalQueueEmptiedInvoker != null)
                    {
                        // Tell the evaluator it's done with the current queue
                        _ovalQueueEmptiedInvoker(_ovalCompatibleDevice);
                    }
                });
        }

        /// <summary>
        /// Sends a command to reset the oval machine in use by the specified device.
        /// </summary>
        public void ResetOvm()
        {
            // Zero means no versioning response has been handled yet, so there is no model to
            // rebuild the compiler for.
            if (_lastModelNumberUsedToMakeCompiler == 0)
            {
                DLog.Error("Cannor reset oval compiler yet, model number is not known.");
                return;
            }

            // The local compiler is rebuilt with the same model before the device is told to
            // reset, so both sides start fresh together.
            SetUpCompilerWithModelNumber(_lastModelNumberUsedToMakeCompiler);

            byte[] ovmResetArgs = new byte[1];
            // This field MUST be 1
            // It represents a value the model that will be reset to
            // Since a robot will only ever have one model, we send 1 here.
            // Documentation says to always send 1.
            ovmResetArgs[0] = 1;

            // Tell the other side to reset
            _ovalCompatibleDevice.SendCommand(new ByteCommand(ResetOvmCommandDci, ovmResetArgs), delegate
                {
                    // This runs from the command callback. Listeners attached after the reset is
                    // sent but before this point still receive the event.
                    if (_ovmDidResetInvoker == null)
                    {
                        DLog.Warn("No listeners registered for ovm reset event, possible race contition when waiting for reset");
                        return;
                    }

                    _ovmDidResetInvoker(_ovalCompatibleDevice);
                });
        }

        /// <summary>
        /// Forces the oval compiler to allocate global variables next compile operation.
        /// Call this if you have loaded a library on device and want all globals from that stash to remain the same
        /// even if the stash changes afterwards.
        /// </summary>
        public void ForceGlobalAllocationOnNextCompile()
        {
            // Call the force global next command
            ForceGlobalAllocationMethodInfo.Invoke(null, new object[] { _nativeCompiler });
        }
        #endregion

        #region Utilities
        /// <summary>
        /// Compile an oval program.  Not all oval programs can compile, so this method uses the compile callback to notify when the compilation process is complete.
        /// </summary>
        /// <param name="program">Oval program.</param>
        /// <param name="handler">Callback responsible for handling the compiled code result.</param>
        private void CompileOval(string program, CompileResultHandler handler)
        {
            // There is one handler slot per instance, so only one compile can be in flight.
            // Starting another before the callback arrives replaces the handler, and the earlier
            // result goes to the later caller.
            _compileHandler = handler;
            // _nativeCompiler stays IntPtr.Zero until the versioning response requested by
            // Initialize has been handled.
            CompileMethodInfo.Invoke(null, new object[] { _nativeCompiler, program });
        }

        /// <summary>
        /// Compiles each oval program in a list.
        /// </summary>
        /// <param name="programs">Programs.</param>
        /// <returns>The compiled programs, or <c>null</c> if any program failed to compile.</returns>
        private CompiledOvalProgram[] CompileOvalPrograms(string[] programs)
        {
            // Results are index-aligned with the input. An empty array returns an empty array
            // without invoking the compiler. A null array throws NullReferenceException.
            CompiledOvalProgram[] compiledPrograms = new CompiledOvalProgram[programs.Length];

            // Need to lock here since we're using an async function
            // Used to make sure that all programs are compiled before continuing, and aborting if one fails
            object innerLockObject = new object();

            // shouldStop is read right after CompileOval returns. A failure is therefore only seen
            // by the loop if the callback has already run by then.
            bool shouldStop = false;
            for (int i = 0; i < programs.Length; i++)
            {
                // Need to have each thread grab the lock in order to serialize execution of the async compile function.
                Monitor.Enter(innerLockObject);

                // Have to make a copy of i since we're using it in a enclosure.
                int immutableI = i;
                // The callback captures immutableI rather than i, so each result lands in the slot
                // of its own input program.
                CompileOval(programs[i], delegate(CompiledOvalProgram program)
                    {
                        // Make sure that we have a valid program
                        if (program == null)
                        {
                            DLog.Error("One or more oval programs did not compile. Stopping list compile.");
                            // The lock is not released on this path. The loop sees the flag and
                            // returns null, so a partial list is never returned.
                            shouldStop = true;
                            return;
                        }

                        compiledPrograms[immutableI] = program;
                        // The lock taken at the top of the loop is released here only after a
                        // successful compile. Monitor.Exit must run on the thread that called
                        // Monitor.Enter, or it throws SynchronizationLockException.
                        Monitor.Exit(innerLockObject);
                    });

                // Make sure that there wasn't an error compiling.
                if (shouldStop)
                {
                    // Returning here skips the remaining programs, so only the programs before the
                    // failure were compiled.
                    return null;
                }
            }

            return compiledPrograms;
        }

        /// <summary>
        /// Handles the stash loaded event.
        /// </summary>
        /// <param name="stashId">Stash id associated with event.</param>
        private void HandleStashLoaded(int stashId)
        {
            // Drop handler
            _libraryManager.StashLoaded -= HandleStashLoaded;

            // Go to complete
            if (_synchronizeProgramsCompleteInvoker != null)
            {
                // The handler has already detached, so a later stash load does not raise
                // completion a second time.
                _synchronizeProgramsCompleteInvoker(_ovalCompatibleDevice);
            }
        }

        /// <summary>
        /// Handles a compile callback by the binding library.
        /// </summary>
        /// <param name="callbackObject">Supplied instance of the object who wants to receive the callback.  This must be provided when registering to the callback.</param>
        /// <param name="errorOccurred">True if an error occurred.</param>
        /// <param name="compiledCode">Compiled code of all packets, back to back.</param>
        /// <param name="packetSizes">Size of each packet within the compiled code.</param>
        /// <param name="message">Compiler message or report.</param>
        public static void HandleOvalCompileResult(IntPtr callbackObject, bool errorOccurred, byte[] compiledCode, int[] packetSizes, string message)
        {
            // Immediatly get our OvalControl
            var c = (OvalControl) GCDictionary[callbackObject];

            // This method is public and static because SetUpCompilerWithModelNumber finds it by
            // name with Public | Static binding flags. Renaming it or changing either modifier
            // makes that lookup return null, and delegate creation then fails. The callbackObject
            // key must still be in GCDictionary, or the cast line throws KeyNotFoundException. A
            // null result tells the pending handler that the compile failed.
            CompiledOvalProgram result = null;

            if (errorOccurred)
            {
                DLog.Error(
                    "\n" +
                    "   #######  ##     ##    ###    ##\n" +
                    "  ##     ## ##     ##   ## ##   ##\n" +
                    "  ##     ## ##     ##  ##   ##  ##\n" +
                    "  ##     ## ##     ## ##     ## ##\n" +
                    "  ##     ##  ##   ##  ######### ##\n" +
                    "  ##     ##   ## ##   ##     ## ##\n" +
                    "   #######     ###    ##     ## ######## \n" +
                    "Compile Failure!\nMessage: " + message);
            }
            else
            {
                // The compiler message is logged on success only when report output is enabled. On
                // failure it is always logged.
                if (c.EnableCompileReportOutput)
                {
                    DLog.Verbose("Compile success report: " + message);
                }
                // There is one entry per packet size. A single program may span several packets,
                // and they must be sent in order.
                byte[][] programPackets = new byte[packetSizes.Length][];

                int runningOffset = 0;

                // Now split up all the packets
                for (int i = 0; i < packetSizes.Length; i++)
                {
                    // Packets are cut back to back from compiledCode. For example, 10 bytes with
                    // packetSizes {4, 6} give packet 0 = bytes 0 to 3 and packet 1 = bytes 4 to 9.
                    // The sizes must not add up to more than compiledCode.Length, or Array.Copy
                    // throws ArgumentException. An empty packetSizes yields a program with zero
                    // packets.
                    int size = packetSizes[i];
                    byte[] packet = new byte[size];
                    Array.Copy(compiledCode, runningOffset, packet, 0, size);
                    programPackets[i] = packet;

                    runningOffset += size;
                }

                // Create the final program
                result = new CompiledOvalProgram(programPackets);
            }

            // Send off the final packet
            c._compileHandler(result);
        }

        /// <summary>
        /// Handles a robot changing state (mostly if it disconnects)
        /// </summary>
        /// <param name="robot">Robot that changed state.</param>
        /// <param name="previousState">Previous state.</param>
        /// <param name="newState">New state.</param>
        private void HandleRobotChangedState(IRobot robot, RobotState previousState, RobotState newState)
        {
            // Only do this for our robot, and only when disconnecting
            if (robot.Identifier.Equals(_ovalCompatibleDevice.Identifier) && newState == RobotState.Disconnected)
            {
                // Only a disconnect of this control's own robot resets state. Other robots and
                // other states are ignored.
                DLog.Verbose("Handle robot changed state: " + robot);

                // Reset the communicator and then die
                _communicator.Reset();
                // The library manager is reset along with the communicator, so no update or load
                // stays pending across a reconnect.
                _libraryManager.Reset();

                // Stop listening to stash change events in the case we're waiting for a hash compare to come back
                if (_isMonitoringStashUpdate)
                {
                    // The handler is detached only when it was attached, keeping the flag and the
                    // subscription in step.
                    _isMonitoringStashUpdate = false;
                    _libraryManager.StashUpdated -= HandleStashUpdated;
                }
            }
        }

        /// <summary>
        /// Handles received responses from the robot we're attached to.
        /// </summary>
        /// <param name="robot">Robot received response.</param>
        /// <param name="response">Response.</param>
        private void HandleReceivedResponse(IRobot robot, DeviceResponse response)
        {
            // If this notification didn't come from our robot, ignore
            if (robot.Identifier != _ovalCompatibleDevice.Identifier)
            {
                // Responses from other robots are ignored, since the device events may deliver
                // them here as well.
                return;
            }

            // Check for the versioning response
            if (_initializing && response is GetVersioningResponse)
            {
                // Clearing the flag first means later versioning responses do not rebuild the
                // compiler or raise Initialized again.
                _initializing = false;
                DLog.Verbose("Got a versioning response");

                // Show that we know the hardware version
                var vr = (GetVersioningResponse) response;

                // Save off the model number used
                _lastModelNumberUsedToMakeCompiler = vr.Versioning.ModelNumber;

                // Figure out what compiler we need to use for our devices hardware version
                SetUpCompilerWithModelNumber(_lastModelNumberUsedToMakeCompiler);

                // Invoke the initialized event
                if (_initializedInvoker != null)
                {
                    _initializedInvoker(this);
                }
            }
        }

        /// <summary>
        /// Handles receiving of async messages.
        /// </summary>
        /// <param name="robot">Robot.</param>
        /// <param name="message">Message.</param>
        private void OvalCompatibleDevice_ReceivedAsyncMessage(IRobot robot, AsyncMessage message)
        {
            // Check for oval notifications
            var ovalMessage = message as OvalMessage;
            // Async messages other than OvalMessage are ignored, including the
            // OvmRuntimeExceptionMessage type registered in the constructor.
            if (ovalMessage != null)
            {
                // Invoke the event
                if (_ovalNotificationReceivedInvoker != null)
                {
                    _ovalNotificationReceivedInvoker(_ovalCompatibleDevice, ovalMessage.Values);
                }
            }
        }

        /// <summary>
        /// Updates in oval library on the robot this control is assigned to.
        /// </summary>
        /// <param name="stashId">Stash to update.</param>
        /// <param name="programs">Programs to force wee update.</param>
        private void UpdateStash(int stashId, string[] programs)
        {
            // Handle hash setup events
            _isMonitoringStashUpdate = true;
            // The flag is set together with the subscription, so a disconnect before the update
            // finishes knows to detach the handler.
            _libraryManager.StashUpdated += HandleStashUpdated;

            // If the robot library doesn't match, update it
            // HandleStashUpdated will get called by the robot library manager when the update completes
            // At which point we'll compile the library and ship it off
            _libraryManager.UpdateStash(stashId, programs);
        }

        /// <summary>
        /// Handles finishing of the communication queue.
        /// </summary>
        private void HandleOvalCommunicatorQueueFinished()
        {
            // Fire evaluator callback if needed
            if (_ovalQueueEmptiedInvoker != null)
            {
                _ovalQueueEmptiedInvoker(_ovalCompatibleDevice);
            }
        }

        /// <summary>
        /// Handles a stash being updated on the device.
        /// </summary>
        /// <param name="stashId">ID of the stash updated</param>
        /// <param name="stashHash">Hash of the updated stash.</param>
        // ReSharper disable MemberCanBePrivate.Global
        // ReSharper disable UnusedMethodReturnValue.Global
        // ReSharper disable MemberCanBeMadeStatic.Global
        // ReSharper disable UnusedParameter.Global
        private void HandleStashUpdated(int stashId, uint stashHash)
        // ReSharper restore UnusedParameter.Global
        // ReSharper restore MemberCanBeMadeStatic.Global
        // ReSharper restore UnusedMethodReturnValue.Global
        // ReSharper restore MemberCanBePrivate.Global
        {
            // This is a one-shot handler. It detaches on the first update, so a later update from
            // another caller does not fire these events again.
            _isMonitoringStashUpdate = false;
            _libraryManager.StashUpdated -= HandleStashUpdated;

            // Fire the stash changed event
            if (_ovalStashHashChangedInvoker != null)
            {
                _ovalStashHashChangedInvoker(_ovalCompatibleDevice, stashId, stashHash);
            }
            // SynchronizeProgramsComplete fires after OvalStashHashChanged, so listeners see the
            // new hash before completion.
            if (_synchronizeProgramsCompleteInvoker != null)
            {
                _synchronizeProgramsCompleteInvoker(_ovalCompatibleDevice);
            }
        }

        /// <summary>
        /// Sets up the compiler the using model number.
        /// </summary>
        /// <param name="modelNumber">Model number.</param>
        private void SetUpCompilerWithModelNumber(int modelNumber)
        {
            DLog.Verbose("Building a compiler using model number: " + modelNumber);

            // Free up the existing compiler if we've got one
            if (_nativeCompiler != IntPtr.Zero)
            {
                // Destroy the existing compiler
                DLog.Verbose("Native compiler needs to be destroyed");
                // The old compiler is destroyed before its callback handle is freed, so the handle
                // is not released while that compiler still holds it.
                DestroyCompilerMethodInfo.Invoke(null, new object[] { _nativeCompiler });
                _nativeCompiler = IntPtr.Zero;

                // Free the handle the destroyed compiler called back with
                FreeCompilerCallbackHandle();
            }

            // Create the new compiler
            DLog.Verbose("Making a compiler");
            // The bridge returns a boxed IntPtr, which is unboxed here. It stays the key for every
            // later Compile, Destroy and ForceGlobalAllocation call.
            _nativeCompiler = (IntPtr)NewCompilerMethodInfo.Invoke(null, new object[] { modelNumber });
            DLog.Verbose("Compiler made, invoking callback for register");

            // Grab the handle method on this class
            MethodInfo m = GetType().GetMethod("HandleOvalCompileResult", BridgeBindingFlags);
            // The delegate wraps the static HandleOvalCompileResult, so its signature must match
            // CompileResultCallback exactly or CreateDelegate throws.
            Delegate d = Delegate.CreateDelegate(typeof(CompileResultCallback), m);

            // Create a GC handle to this instance and also add this object and the gchandle to our gc dictionary so that it doesn't go away
            var gcH = System.Runtime.InteropServices.GCHandle.Alloc(this);
            // The pointer from a normal GCHandle is the key the native side hands back, and it
            // stays valid until Free is called. The dictionary entry maps that same key back to
            // this instance for the static callback.
            IntPtr ptr = System.Runtime.InteropServices.GCHandle.ToIntPtr(gcH);
            GCDictionary[ptr] = this;
            // This value is stored so that FreeCompilerCallbackHandle can release the handle when
            // this compiler is destroyed. Every setup allocates a new handle, so each old one must
            // be freed first.
            _compilerCallbackObject = ptr;

            // Register the callback
            RegisterCompileResultCallbackMethodInfo.Invoke(null, new object[] { _nativeCompiler, d, ptr });

            DLog.Verbose("Register invoked successfully");
        }

        /// <summary>
        /// Frees the GC handle to this instance that a destroyed compiler called back with.
        /// </summary>
        private void FreeCompilerCallbackHandle()
        {
            // Only call this while a compiler exists. GCHandle.FromIntPtr throws on IntPtr.Zero,
            // and freeing the same pointer twice is invalid.
            GCDictionary.Remove(_compilerCallbackObject);
            System.Runtime.InteropServices.GCHandle.FromIntPtr(_compilerCallbackObject).Free();
        }
        #endregion

        #region VariablesAndImplementations
        #region Variables

        /// <summary>
        /// Used when compiling oval programs.
        /// </summary>
        private delegate void CompileResultHandler(CompiledOvalProgram program);

        /// <summary>
        /// Gets a list of program packets that will get sent to the robot.
        /// Each given program may be split up over one or more packets, but each item in this list must be sent in its entirety before the next packet is allowed to go.
        /// </summary>
        /// <value>Packets that need to be sent.</value>
        private readonly IList<CompiledOvalProgram> _programsToSend = new List<CompiledOvalProgram>();

        /// <summary>
        /// Gets whether or not a stash update is being monitored.
        /// </summary>
        /// <value><c>true</c> if stash update is being monitored; otherwise, <c>false</c>.</value>
        private bool _isMonitoringStashUpdate;

        /// <summary>
        /// Visual indicator that we're initializing this <see cref="OvalControl"/>, waiting for a return from the device.
        /// </summary>
        private bool _initializing;

        /// <summary>
        /// The last model number we used to make the compiler.
        /// </summary>
        private int _lastModelNumberUsedToMakeCompiler;

        /// <summary>
        /// The native compiler. Object returned from the constructor that must be passed to future calls.
        /// </summary>
        private IntPtr _nativeCompiler = IntPtr.Zero;

        /// <summary>
        /// The GC handle to this instance that the native compiler calls back with.
        /// </summary>
        private IntPtr _compilerCallbackObject = IntPtr.Zero;

        /// <summary>
        /// Delegate used for marshaling into C++ as an event callback when we're compiling.
        /// </summary>
        private CompileResultHandler _compileHandler;
        #endregion
        #endregion
        #endregion
    }
}
