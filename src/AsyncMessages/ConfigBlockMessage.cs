/*
 * Carries the config block contents payload unparsed; the only thing defined here is its command
 * id.
 */
namespace RennoVex.AsyncMessages
{
    public class ConfigBlockMessage : AsyncMessage
    {
        public ConfigBlockMessage(byte[] data) : base(data)
        {
        }

        public override byte CommandId
        {
            get { return (byte)AsyncId.ConfigBlockContents; }
        }
    }
}
