/*
 * Turns an OrbBasic print notification into text by decoding the whole payload as UTF-8; an empty
 * payload yields an empty string.
 */
using System.Text;
using RennoVex.Utils;

namespace RennoVex.AsyncMessages
{
    public class OrbBasicPrintMessageMessage : AsyncMessage
    {
        public OrbBasicPrintMessageMessage(byte[] data) : base( data)
        {
            Message = Encoding.UTF8.GetString(data);
        }

        public override byte CommandId
        {
            get { return (byte)AsyncId.OrbBasicPrintMessage; }
        }

        public string Message { get; private set; }
    }
}
