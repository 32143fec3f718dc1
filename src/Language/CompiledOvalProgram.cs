using System.Collections.Generic;
using RennoVex.Commands;

namespace RennoVex.Language
{
    /// <summary>
    /// The packets of one compiled OVAL program, ready to be streamed to the OVM.
    /// </summary>
    public class CompiledOvalProgram
    {
        private static readonly DeviceCommandId AppendCompleteToStreamDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.AppendOvalComplete);
        private static readonly DeviceCommandId AppendFragmentToStreamDci = new DeviceCommandId(DeviceId.Sytavan, SytavanCommandId.AppendOvalFragment);

        private readonly byte[][] _programPackets;

        public CompiledOvalProgram(byte[][] programPackets)
        {
            _programPackets = programPackets;
        }

        /// <summary>
        /// Every packet but the last is appended as a fragment; the last one completes the program.
        /// </summary>
        public IEnumerable<DeviceCommand> GenerateDeviceMessages()
        {
            var commands = new List<DeviceCommand>(_programPackets.Length);
            for (int i = 0; i < _programPackets.Length; i++)
            {
                DeviceCommandId dci = i == _programPackets.Length - 1 ? AppendCompleteToStreamDci : AppendFragmentToStreamDci;
                commands.Add(new ByteCommand(dci, _programPackets[i]));
            }
            return commands;
        }
    }
}
