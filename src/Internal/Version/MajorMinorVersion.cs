/*
 * Keeps the two version bytes as decimal strings joined by a dot in ToString, so (3, 39) gives
 * "3.39", which MajorMinorHelpers parses back into numbers.
 */
namespace RennoVex.Internal.Version
{
    public class MajorMinorVersion
    {
        public MajorMinorVersion(byte major, byte minor)
        {
            Major = major.ToString();
            Minor = minor.ToString();
        }

        public string Major { get; private set; }

        public string Minor { get; private set; }

        public override string ToString()
        {
            return Major + "." + Minor;
        }
    }
}
