using System.Globalization;

namespace RennoVex.Internal.Version
{
    public static class MajorMinorHelpers
    {
        /// <summary>
        /// Compares the major, then the minor number of version with the two parts of value (3.39f is 3 and 39).
        /// </summary>
        public static bool IsGreaterThanOrEqual(MajorMinorVersion version, float value)
        {
            // the decimal string of the float, so that 3.39f does not read as 3.3899...
            string[] parts = value.ToString("0.00", CultureInfo.InvariantCulture).Split('.');
            int major = int.Parse(parts[0], CultureInfo.InvariantCulture);
            int minor = int.Parse(parts[1], CultureInfo.InvariantCulture);

            int versionMajor = int.Parse(version.Major, CultureInfo.InvariantCulture);
            if (versionMajor != major)
            {
                return versionMajor > major;
            }
            return int.Parse(version.Minor, CultureInfo.InvariantCulture) >= minor;
        }
    }
}
