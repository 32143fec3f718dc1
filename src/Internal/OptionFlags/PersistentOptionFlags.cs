/*
 * Names the individual persistent option bits and a default combination, and builds a flag bank
 * from any mix of them through the base constructor.
 */
namespace RennoVex.Internal.OptionFlags
{
    //-------------------------------------------------------------------------
    public class PersistentOptionFlags : OptionFlagBank
    {
        /// <summary>
        /// Each flag is a distinct single bit, so they can be ORed together; the default 0x142
        /// below is EnableVectorDrive (0x2), EnableDoubleTapAwakeSensitivityLight (0x40) and
        /// EnableGyroMaxExceededAsync (0x100).
        /// </summary>
        public const uint EnablePreventSleepInCharger               = 0x00000001;
        public const uint EnableVectorDrive                         = 0x00000002;
        public const uint DisableSelfLevelInCharger                 = 0x00000004;
        public const uint EnablePersistentTailLight                 = 0x00000008;
        public const uint EnableMotionTimeout                       = 0x00000010;
        public const uint EnableRetailDemoMode                      = 0x00000020;
        public const uint EnableDoubleTapAwakeSensitivityLight      = 0x00000040;
        public const uint EnableDoubleTapAwakeSensitivityHeavy      = 0x00000080;
        public const uint EnableGyroMaxExceededAsync                = 0x00000100;
        public const uint EnableSoul                                = 0x00000200;

        // These are the default settings for the persistent option flags
        public const uint DefaultSettings                           = 0x00000142;

        //---------------------------------------------------------------------
        public PersistentOptionFlags(params uint[] flags) : base(flags)
        {
        }
    }
}
