/*
 * Bluetooth adapter states whose numeric values are set explicitly and do not follow declaration
 * order.
 */
namespace RennoVex
{
    public enum BluetoothState
    {
        Unknown = 0,
        Disabled = 4,
        Enabled = 5,
        Unsupported = 2,
        Resetting = 1,
        Unauthorized = 3
    }
}
