/*
 * Byte device ids, used as the deviceId that is paired with a command id in each device write.
 */
namespace RennoVex
{
    public static class DeviceId
    {
        public const byte Core = 0x00;
        public const byte Bootloader = 0x01;
        public const byte Sytavan = 0x02;
    }
}
