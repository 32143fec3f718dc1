/*
 * Base for device messages. Subclasses supply the device and command ids, and Data holds the raw
 * payload, which ToString renders as hex next to the ids.
 */
namespace RennoVex
{
    public abstract class DeviceMessage
    {
        public abstract byte DeviceId { get; }
        public abstract byte CommandId { get; }
        public byte[] Data { get; private set; }

        protected DeviceMessage() {}

        protected DeviceMessage( byte[] data )
        {
            Data = data;
        }

        public override string ToString()
        {
            return string.Format("[DeviceMessage: [{0:X}-{1:X}], Data={2}]", 
                DeviceId, 
                CommandId, 
                System.BitConverter.ToString(Data));
        }
    }
}
