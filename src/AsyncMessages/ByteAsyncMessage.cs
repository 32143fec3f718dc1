/*
 * Async message whose command id is supplied by the caller, so any byte, whether it is a known
 * AsyncId or not, can be carried with its payload.
 */
namespace RennoVex.AsyncMessages
{
    public class ByteAsyncMessage : AsyncMessage
    {
        private readonly byte _commandId;
        
        public ByteAsyncMessage(byte deviceId, byte commandId, byte[] data) : base(data)
        {
            _commandId = commandId;
        }

        public override byte CommandId
        {
            get { return _commandId; }
        }
    }
}
