/*
 * Bit flags, combined with bitwise OR, that enable autonomy in or out of the cradle and
 * low-battery flashing.
 */
using System;

namespace RennoVex
{
    [FlagsAttribute]
    public enum AutonomyOptionFlags : byte
    {
        EnableAutonomyInCradle = 0x01,
        EnableAutonomyOutOfCradle = 0x02,
        EnableLowBatteryFlash = 0x10
    }
}
