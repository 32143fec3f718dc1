/*
 * Byte command ids for the bootloader device; as consts, their values are copied into callers at
 * compile time.
 */
namespace RennoVex
{
    public static class BootloaderCommandId
    {
        public const byte BeginReflash = 0x02;
        public const byte HereIsPage = 0x03;
        public const byte LeaveBootloader = 0x04;
        public const byte IsPageBlank = 0x05;
        public const byte EraseUserConfig = 0x06;
    }
}
