/*
 * Flattens one or more compiled Oval programs into a single ordered list of device commands and
 * hands them out front first. The caller reads the head, sends it and removes it once
 * acknowledged, and the batch is complete when the list is empty.
 */
using System.Collections.Generic;
using RennoVex.Commands;
using RennoVex.Language;

namespace RennoVex.Internal.Oval
{
    internal class ProgramBatch
    {
        readonly List<DeviceCommand> _allCommands;

        internal ProgramBatch(CompiledOvalProgram program) : this(new[] { program })
        { }

        internal ProgramBatch(IEnumerable<CompiledOvalProgram> programs)
        {
            _allCommands = new List<DeviceCommand>();
            foreach (CompiledOvalProgram cop in programs)
            {
                _allCommands.AddRange(cop.GenerateDeviceMessages());
            }
        }

        internal bool Complete { get { return _allCommands.Count == 0; } }

        /// <summary>
        /// Returns the head without removing it, or null when nothing remains.
        /// </summary>
        internal DeviceCommand GetNextDeviceMessage()
        {
            if (_allCommands.Count < 1)
            {
                return null;
            }
            return _allCommands[0];
        }

        internal void RemoveTopCommand()
        {
            if (_allCommands.Count > 0)
            {
                _allCommands.RemoveAt(0);
            }
        }
    }
}
