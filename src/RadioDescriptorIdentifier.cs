/*
 * Byte ids that pick a radio descriptor filter, with All as zero.
 */
namespace RennoVex
{
    public enum RadioDescriptorIdentifier : byte
    {
        All = 0,
        Ollie = 1,
        Ray = 2,
        WeBall = 3,
        SPRKPlus = 4
    }
}
