/*
 * Byte ids that pick which Bluetooth protocol discovery covers; zero means all.
 */
namespace RennoVex
{
    public enum DiscoveryProtocol : byte
    {
        All = 0,
        Classic = 1,
        LE = 2
    }
}
