/*
 * Names the non-persistent option bits and builds a flag bank from them, with no bits set by
 * default.
 */
namespace RennoVex.Internal.OptionFlags
{
    //-------------------------------------------------------------------------
    public class TemporaryOptionFlags : OptionFlagBank
    {
        /// <summary>
        /// The two defined bits are 0x1 and 0x4; passing DefaultSettings yields an empty bank.
        /// </summary>
        public const uint StopDrivingOnDisconnect   = 0x00000001;
        public const uint DisableInactivityTimeout  = 0x00000004;

        // These are the default settings for the non-persistent option flags
        public const uint DefaultSettings           = 0x00000000;

        //---------------------------------------------------------------------
        public TemporaryOptionFlags(params uint[] flags) : base(flags)
        {
        }
    }
}
