/*
 * Decodes the whole level-1 diagnostic response payload as UTF-8 text in a single message, with no
 * chunking and no length check.
 */
using System.Text;

namespace RennoVex.AsyncMessages
{
    public class L1DiagnosticsMessage : AsyncMessage
    {
        public L1DiagnosticsMessage(byte[] data) : base(data)
        {
            L1Diagnostics = Encoding.UTF8.GetString(data);
        }

        public override byte CommandId
        {
            get { return (byte)AsyncId.Level1DiagnosticResponse; }
        }

        public string L1Diagnostics { get; private set; }
    }
}
