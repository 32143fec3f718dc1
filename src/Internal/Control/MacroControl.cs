/*
 * Sends macro commands to an IRobot and turns its replies into events. Macros can be saved as one
 * command or, when too large, as a series of chunks after an abort. The class also sets macro
 * parameters, queries status, reinitializes the executive, and runs or halts macros. The
 * constructor subscribes to the robot's responses and registers the reply and async types with the
 * factories, so ReceiveRobotResponse can recognise replies by their type. ReadyToExecute fires
 * once the save commands have been handed to the robot, not when the robot confirms them. Dispose
 * unsubscribes from the robot and drops every event handler.
 */
using System.Collections.Generic;
using RennoVex.AsyncMessages;
using RennoVex.Commands;
using RennoVex.Internal.Macros;
using RennoVex.Internal.Persistence;
using RennoVex.Responses;

namespace RennoVex.Internal.Control
{
    public class MacroControl : AbstractFullyDisposable
    {
        /// <summary>
        /// Raised with the robot and the macro id carried by a successful GetMacroStatusResponse.
        /// </summary>
        public delegate void MacroStatusReceivedDelegate(IRobot robot, int macroId);

        /// <summary>
        /// Raised after the last save command for a macro is sent, without waiting for the robot's
        /// reply.
        /// </summary>
        public delegate void ReadyToExecuteDelegate();

        /// <summary>
        /// Command used for every chunk of an oversized macro, including the first one.
        /// </summary>
        private readonly DeviceCommandId _chunkingMacroCommand = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.SaveTemporaryMacroChunk);
        private readonly IRobot _robot;

        private readonly DeviceCommandId _getMacroStatusCommandId = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.GetMacroStatus);

        private readonly DeviceCommandId _reinitMacroExecCmd = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.InitMacroExecutive);

        /// <summary>
        /// Parameter-setting command, built from the raw command number 87. The first payload byte
        /// picks the parameter: the setters below use 0 through 4.
        /// </summary>
        private readonly DeviceCommandId _setMacroParameterCommandId = new DeviceCommandId(DeviceId.Sytavan, 87);

        private MacroStatusReceivedDelegate _macroStatusReceivedInvoker;

        private ReadyToExecuteDelegate _readyToExecuteInvoker;

        public MacroControl(IRobot sytavan)
        {
            _robot = sytavan;
            // Must be undone in Dispose, or the robot keeps calling into this instance.
            _robot.ReceivedResponse += ReceiveRobotResponse;

            // Initialize response and asyc factories
            ResponseFactory.RegisterResponseType(
                _reinitMacroExecCmd.DeviceId,
                _reinitMacroExecCmd.CommandId,
                typeof(ReinitializeMacroExecutiveResponse));

            // Registered so that replies to GetMacroStatus arrive as GetMacroStatusResponse, which
            // ReceiveRobotResponse tests for.
            ResponseFactory.RegisterResponseType(
                _getMacroStatusCommandId.DeviceId,
                _getMacroStatusCommandId.CommandId,
                typeof(GetMacroStatusResponse));

            // Macro marker async messages are only registered with the factory here; nothing in
            // this class handles them.
            AsyncMessageFactory.RegisterAsyncMessageType(
                AsyncMessage.AsyncId.MacroMarker,
                typeof(MacroEmitMessage));
        }

        public event MacroStatusReceivedDelegate MacroStatusReceived
        {
            add { _macroStatusReceivedInvoker += value; }
            remove { _macroStatusReceivedInvoker -= value; }
        }

        public event ReadyToExecuteDelegate ReadyToExecute
        {
            add { _readyToExecuteInvoker += value; }
            remove { _readyToExecuteInvoker -= value; }
        }

        /// <summary>
        /// The cleanup runs whatever the disposing flag is. Clearing both invokers stops any
        /// further events from reaching old subscribers.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Release the internal reference to the sytavan client
            _robot.ReceivedResponse -= ReceiveRobotResponse;

            _macroStatusReceivedInvoker = null;
            _readyToExecuteInvoker = null;
        }

        /// <summary>
        /// Copies the array into a list and forwards to the list overload. Id 255 means no fixed
        /// block.
        /// </summary>
        public void SaveMacro(byte[] macro,
                              byte id = 255,
                              MacroFlags flags = MacroFlags.None)
        {
            var fmacro = new List<byte>();

            for (var i = 0; i < macro.Length; i++)
            {
                fmacro.Add(macro[i]);
            }

            SaveMacro(fmacro, id, flags);
        }

        /// <summary>
        /// Serializes the Macro with GetBytes and saves those bytes.
        /// </summary>
        public void SaveMacro(Macro macro, byte id = 255, MacroFlags flags = MacroFlags.None)
        {
            SaveMacro(macro.GetBytes(), id, flags);
        }

        /// <summary>
        /// Save the specified macro to a reserved macro block with an optional Id.
        /// </summary>
        /// <param name = "macro" > The macro to save.</param>
        /// <param name = "id" > The id of the reserved macro block to save to. Pass 255 to save to the first available reserved macro block.</param>
        /// <param name="flags"> The options to append to the macro header. </param>
        public void SaveMacro(List<byte> macro, byte id = 255, MacroFlags flags = MacroFlags.None)
        {
            byte DID = DeviceId.Sytavan;
            byte CID;

            // Id 255 selects the any-available-block save command, and any other id selects the
            // targeted save command.
            if (id == 255)
            {
                CID = SytavanCommandId.SaveTemporaryMacro; // Any Available ID
            }
            else
            {
                CID = SytavanCommandId.SaveMacro; // Target specific ID
            }

            // The payload is 3 header bytes followed by the macro, so a 253-byte macro yields 256
            // bytes and takes the chunked path.
            var data = MacroData(id, macro, flags);

            // For a large payload an abort is sent first, and chunking starts only inside the
            // abort's response callback. This keeps all chunks behind the abort. The chunks carry
            // the same header built by MacroData.
            if (data.Count > 255)
            {
                ByteCommand command = new ByteCommand(DeviceId.Sytavan, SytavanCommandId.AbortMacro, new byte[0]);
                _robot.SendCommand(command,
                                   (robot, response) =>
                                   {
                                       SaveChunkedMacro(data);
                                   });
            }
            else
            {
                ByteCommand saveCmd = new ByteCommand(DID, CID, data.ToArray());
                _robot.SendCommand(saveCmd);
                // ReadyToExecute is raised right after the single save is sent.
                SendReadyToExecute();
            }
        }

        private void SendReadyToExecute()
        {
            if (_readyToExecuteInvoker != null)
            {
                _readyToExecuteInvoker();
            }
        }

        /// <summary>
        /// Takes up to 254 bytes from the front of the list, sends them as one chunk, and recurses
        /// on what remains. When nothing is left it raises ReadyToExecute. Example: a 600-byte
        /// payload gives chunks of 254, 254 and 92 bytes, so three commands are sent and then the
        /// event fires.
        /// </summary>
        private void SaveChunkedMacro(List<byte> macro)
        {
            List<byte> remainingMacro = macro;
            var chunk = new List<byte>();

            // Elements are removed from the caller's list itself, so after this call the list
            // passed in is empty.
            while (chunk.Count < 254 && remainingMacro.Count > 0)
            {
                chunk.Add(remainingMacro[0]);
                remainingMacro.RemoveAt(0);
            }

            var chunkCommand = new ByteCommand(_chunkingMacroCommand, chunk.ToArray());
            _robot.SendCommand(chunkCommand);

            // there is more macro to save, keep sending
            if (remainingMacro.Count > 0)
            {
                SaveChunkedMacro(remainingMacro);
            }
            else
            {
                SendReadyToExecute();
            }
        }

        /// <summary>
        /// Payload is selector 0 followed by the value big-endian: 0x1234 becomes [0, 0x12, 0x34],
        /// and -1 becomes [0, 0xFF, 0xFF].
        /// </summary>
        public void SetMacroParameterSystemDelay1(short value)
        {
            var setDelayCommandBytes = new List<byte>();
            setDelayCommandBytes.Add(0);

            var secondByte = (byte)((value & 0xFF00) >> 8);
            var firstByte = (byte)(value & 0x00FF);
            setDelayCommandBytes.Add(secondByte);
            setDelayCommandBytes.Add(firstByte);

            var setDelayCommand = new ByteCommand(_setMacroParameterCommandId, setDelayCommandBytes.ToArray());
            // No reply is requested, so nothing comes back through ReceiveRobotResponse for this
            // command.
            setDelayCommand.RequestsResponse = false;

            _robot.SendCommand(setDelayCommand);
        }

        /// <summary>
        /// Same layout as delay 1, with selector byte 1.
        /// </summary>
        public void SetMacroParameterSystemDelay2(short value)
        {
            var setDelayCommandBytes = new List<byte>();
            setDelayCommandBytes.Add(1);

            var secondByte = (byte)((value & 0xFF00) >> 8);
            var firstByte = (byte)(value & 0x00FF);
            setDelayCommandBytes.Add(secondByte);
            setDelayCommandBytes.Add(firstByte);

            var setDelayCommand = new ByteCommand(_setMacroParameterCommandId,
                                                  setDelayCommandBytes.ToArray());
            setDelayCommand.RequestsResponse = false;

            _robot.SendCommand(setDelayCommand);
        }

        /// <summary>
        /// Selector 2, then the speed byte, then a zero byte: speed 200 becomes [2, 200, 0].
        /// </summary>
        public void SetMacroParameterSystemSpeed1(byte value)
        {
            var setSpeedCommandBytes = new List<byte>();
            setSpeedCommandBytes.Add(2);

            var secondByte = value;
            byte firstByte = 0;
            setSpeedCommandBytes.Add(secondByte);
            setSpeedCommandBytes.Add(firstByte);

            var setSpeedCommand = new ByteCommand(_setMacroParameterCommandId,
                                                  setSpeedCommandBytes.ToArray());
            setSpeedCommand.RequestsResponse = false;

            _robot.SendCommand(setSpeedCommand);
        }

        /// <summary>
        /// Same layout as speed 1, with selector byte 3.
        /// </summary>
        public void SetMacroParameterSystemSpeed2(byte value)
        {
            var setSpeedCommandBytes = new List<byte>();
            setSpeedCommandBytes.Add(3);

            var secondByte = value;
            byte firstByte = 0;
            setSpeedCommandBytes.Add(secondByte);
            setSpeedCommandBytes.Add(firstByte);

            var setSpeedCommand = new ByteCommand(_setMacroParameterCommandId,
                                                  setSpeedCommandBytes.ToArray());
            setSpeedCommand.RequestsResponse = false;

            _robot.SendCommand(setSpeedCommand);
        }

        /// <summary>
        /// Selector 4, then the loop count, then a zero byte. RequestsResponse is left at
        /// ByteCommand's default here.
        /// </summary>
        public void SetMacroParameterSystemLoopCount(byte value)
        {
            var setLoopCountCommandBytes = new List<byte>();
            setLoopCountCommandBytes.Add(4);

            var secondByte = value;
            byte firstByte = 0;
            setLoopCountCommandBytes.Add(secondByte);
            setLoopCountCommandBytes.Add(firstByte);

            var setLoopCountCommand = new ByteCommand(_setMacroParameterCommandId,
                                                  setLoopCountCommandBytes.ToArray());

            _robot.SendCommand(setLoopCountCommand);
        }

        /// <summary>
        /// The answer arrives through ReceiveRobotResponse, which raises MacroStatusReceived when
        /// the reply is OK.
        /// </summary>
        public void GetMacroStatus()
        {
            var statusCommand = new ByteCommand(_getMacroStatusCommandId, new byte[0]);
            _robot.SendCommand(statusCommand);
        }

        /// <summary>
        /// An OK reply to this command makes ReceiveRobotResponse call
        /// MacroVersionPersistence.UpdateMacroVersion.
        /// </summary>
        public void ReinitializeExecutive()
        {
            var command = new ByteCommand(_reinitMacroExecCmd, new byte[0]);

            _robot.SendCommand(command);
        }

        /// <summary>
        /// Builds the block sent by the save commands: id, high byte of flags, low byte of flags,
        /// then the macro bytes. Flags 0x0102 with id 5 give [5, 0x01, 0x02, ...]. Only the low 16
        /// bits of flags are kept.
        /// </summary>
        public static List<byte> MacroData(byte id, List<byte> macro, MacroFlags flags = MacroFlags.None)
        {
            var data = new List<byte>();
            data.Add(id);
            var secondByte = (byte)(((int)flags & 0xFF00) >> 8);
            var firstByte = (byte)((int)flags & 0x00FF);
            data.Add(secondByte);
            data.Add(firstByte);
            data.AddRange(macro);

            return data;
        }

        /// <summary>
        /// Executes a preconfigured reserved macro block.
        /// </summary>
        /// <param name = "id" > The id of the macro to execute. It is recommended to use the InvalidId flag to automacially execute the lowest valid macro when possible.</param>
        public void ExecuteMacro(byte id = 255)
        {
            // The payload is the single id byte. The default of 255 is passed through unchanged.
            var command = new ByteCommand(DeviceId.Sytavan, SytavanCommandId.RunMacro, new[] {id});

            _robot.SendCommand(command);
        }

        /// <summary>
        /// Halts the currently running macro.
        /// </summary>
        public void AbortMacro()
        {
            var command = new ByteCommand(DeviceId.Sytavan, SytavanCommandId.AbortMacro, new byte[0]);
            _robot.SendCommand(command);
        }

        /// <summary>
        /// Runs for every robot response. Only the two macro reply types registered in the
        /// constructor are acted on, and only when IsOk. Every other response is ignored.
        /// </summary>
        public void ReceiveRobotResponse(IRobot robot, DeviceResponse response)
        {
            if (response is ReinitializeMacroExecutiveResponse)
            {
                if (response.IsOk)
                {
                    MacroVersionPersistence.UpdateMacroVersion(_robot);
                }
            }
            else if (response is GetMacroStatusResponse)
            {
                // The status event fires only when a reply is OK and at least one handler is
                // attached.
                if (response.IsOk && _macroStatusReceivedInvoker != null)
                {
                    _macroStatusReceivedInvoker(_robot,
                                                ((GetMacroStatusResponse)response).MacroId);
                }
            }
        }
    }
}
