/*
 * Holds one chunk of level-1 diagnostics text, decoded as UTF-8.
 */
using System.Text;

namespace RennoVex.AsyncMessages
{
    public class L1ChunkMessage : AsyncMessage
    {
        public L1ChunkMessage(byte[] data) : base(data)
        {
            // An empty payload marks the chunk that ends the sequence, and its text is then the
            // empty string.
            IsTerminatingChunk = data.Length == 0;
            StringRepresentation = Encoding.UTF8.GetString(data);
        }

        public override byte CommandId
        {
            get { return (byte)AsyncId.Level1DiagnosticsChunk; }
        }

        public string StringRepresentation { get; private set; }

        public bool IsTerminatingChunk { get; private set; }
    }
}
