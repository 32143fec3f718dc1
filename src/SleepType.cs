/*
 * Byte-sized sleep modes; Normal is zero and so is the default.
 */
namespace RennoVex
{
    public enum SleepType : byte
    {
        Normal = 0,
        Deep = 1
    }
}
