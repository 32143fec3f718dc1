/*
 * Exposes the first payload byte as the macro marker's emit code. An empty payload makes the
 * constructor throw on the index.
 */
namespace RennoVex.AsyncMessages
{
    public class MacroEmitMessage : AsyncMessage
    {
        public MacroEmitMessage(byte[] data) : base(data)
        {
            EmitCode = data[0];
        }

        public int EmitCode { get; set; }

        public override byte CommandId
        {
            get { return (byte)AsyncId.MacroMarker; }
        }
    }
}
