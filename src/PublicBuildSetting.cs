/*
 * A compile-time switch; as a const, its false value is baked into every caller.
 */
namespace RennoVex
{
    public static class PublicBuildSetting
    {
        public const bool PublicBuild = false;
    }
}
