/*
 * Byte-sized ids that select how a connection target is chosen, with None as zero.
 */
namespace RennoVex
{
    public enum ConnectStrategyIdentifier : byte
    {
        None = 0,
        Proximity = 1,
        ProximityAndIfOne = 2,
        Name = 3
    }
}
