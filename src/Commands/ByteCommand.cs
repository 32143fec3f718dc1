/*
 * A device command whose device and command ids are fixed at construction; a null payload becomes
 * an empty array.
 */
namespace RennoVex.Commands
{
    public class ByteCommand : DeviceCommand
    {

        private readonly byte _did;
        private readonly byte _cid;
        public override byte DeviceId
        {
            get { return _did; }
        }
        public override byte CommandId
        {
            get { return _cid; }
        }

        public ByteCommand(byte deviceId, byte commandId, byte[] data = null) : base(data ?? new byte[0])
        {
            _did = deviceId;
            _cid = commandId;
        }

        /// <summary>
        /// Splits a combined id into its device and command bytes.
        /// </summary>
        public ByteCommand(DeviceCommandId dci, byte[] data = null) : this(dci.DeviceId, dci.CommandId, data)
        {}
    }
}
