using System;

namespace RennoVex.Internal.SytavanSoul.Persistence
{
    /// <summary>
    /// Where the soul web service keeps a robot's soul: &lt;root&gt;/souls/&lt;robot identifier&gt;, the root taken
    /// from the environment variable RENNOVEX_SOUL_WEB_URL.
    /// </summary>
    internal static class SoulWebUrl
    {
        public const string RootUrlVariable = "RENNOVEX_SOUL_WEB_URL";

        /// <summary>
        /// The robot's soul URL, or null when no root URL is set.
        /// </summary>
        public static string GetSoulUrl(IRobot robot)
        {
            string root = Environment.GetEnvironmentVariable(RootUrlVariable);
            if (string.IsNullOrEmpty(root))
            {
                return null;
            }
            return root.TrimEnd('/') + "/souls/" + Uri.EscapeDataString(robot.Identifier);
        }
    }
}
