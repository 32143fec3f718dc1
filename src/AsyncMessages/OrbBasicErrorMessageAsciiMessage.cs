/*
 * Decodes the payload of an OrbBasic ASCII error notification as UTF-8 text. Invalid byte
 * sequences are replaced with substitute characters rather than causing an exception.
 */
using System.Text;
namespace RennoVex.AsyncMessages
{
    public class OrbBasicErrorMessageAsciiMessage : AsyncMessage
    {
        public OrbBasicErrorMessageAsciiMessage(byte[] data) : base(data)
        {
            Message = Encoding.UTF8.GetString(data);
        }

        public override byte CommandId
        {
            get { return (byte)AsyncId.OrbBasicErrorMessageAscii; }
        }

        public string Message { get; private set; }
    }
}
