/*
 * Handles the OrbBasic binary error notification the same way as the ASCII one, decoding the whole
 * payload as UTF-8 into Message.
 */
using System.Text;
namespace RennoVex.AsyncMessages
{
    public class OrbBasicErrorMessageBinaryMessage : AsyncMessage
    {
        public OrbBasicErrorMessageBinaryMessage(byte[] data) : base(data)
        {
            Message = Encoding.UTF8.GetString(data);
        }

        public override byte CommandId
        {
            get { return (byte)AsyncId.OrbBasicErrorMessageBinary; }
        }

        public string Message { get; private set; }
    }
}
