/*
 * Immutable device id and command id pair used as a value key, comparing equal when both bytes
 * match.
 */
using System;

namespace RennoVex
{
    public class DeviceCommandId
    {
        public byte DeviceId { get { return _deviceId; } }
        public byte CommandId { get { return _commandId; } }

        private readonly byte _commandId;
        private readonly byte _deviceId;

        public DeviceCommandId( byte deviceId, byte commandId )
        {
            _commandId = commandId;
            _deviceId = deviceId;
        }

        override public string ToString()
        {
            return String.Format("{0}-{1}", DeviceId, CommandId);
        }

        public override bool Equals(object obj)
        {
            var that = obj as DeviceCommandId;
            if (that == null) {
                return false;
            }

            return that.DeviceId == DeviceId && that.CommandId == CommandId;
        }

        /// <summary>
        /// Packs both bytes into 16 bits, so distinct pairs hash differently. On little-endian
        /// machines, device 0x02 with command 0x10 gives 0x1002.
        /// </summary>
        public override int GetHashCode()
        {
            byte[] lowerBytes = { DeviceId, CommandId };
            return BitConverter.ToUInt16(lowerBytes, 0);
        }
    }
}
