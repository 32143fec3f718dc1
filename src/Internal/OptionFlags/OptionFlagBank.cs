/*
 * Holds a 32-bit set of option bits that callers can seed at construction, switch one mask at a
 * time and test, with the whole word exposed through Raw.
 */
namespace RennoVex.Internal.OptionFlags
{
    //-------------------------------------------------------------------------
    public class OptionFlagBank
    {


        //---------------------------------------------------------------------
        public OptionFlagBank(params uint[] flags)
        {
            // ORs in every passed mask, so overlapping or repeated masks just set the same bits;
            // with no arguments all bits stay cleared.
            for (int i = 0; i < flags.Length; ++i)
            {
                _flags |= flags [i];
            }
        }



        //---------------------------------------------------------------------
        public uint Raw
        {
            get { return _flags; }
        }

        public void SetFlag(uint flag, bool on)
        {
            if (on)
            {
                _flags |= flag;
            }
            else
            {
                // Clears only the bits in the mask and leaves the others as they are.
                _flags &= ~flag;
            }
        }

        public bool IsEnabled(uint flag)
        {
            // True only when every bit of the mask is set, so a multi-bit mask needs all of its
            // bits; a mask of 0 always returns true.
            return (_flags & flag) == flag;
        }
        //---------------------------------------------------------------------
        uint _flags;



    }
}
