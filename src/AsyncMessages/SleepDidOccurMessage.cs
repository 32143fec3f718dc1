/*
 * Represents the going-to-sleep notification; its payload is passed to the base class but is not
 * read here.
 */
namespace RennoVex.AsyncMessages
{
    public class SleepDidOccurMessage : AsyncMessage
    {
        public SleepDidOccurMessage(byte[] data)
            : base(data)
        {

        }

        public override byte CommandId
        {
            get { return (byte)AsyncId.GoingToSleepNotification; }
        }
    }
}
