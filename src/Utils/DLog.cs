/*
 * Formats messages and sends them to Unity's Debug: Verbose, Log and Info all go to Debug.Log,
 * while Warn and Error go to the warning and error channels.
 */
using UnityEngine;

namespace RennoVex.Utils
{
    public static class DLog
    {
        public static void Verbose(string format, params object[] args)
        {
            Debug.Log(Format(format, args));
        }

        public static void Log(string format, params object[] args)
        {
            Debug.Log(Format(format, args));
        }

        public static void Info(string format, params object[] args)
        {
            Debug.Log(Format(format, args));
        }

        public static void Warn(string format, params object[] args)
        {
            Debug.LogWarning(Format(format, args));
        }

        public static void Error(string format, params object[] args)
        {
            Debug.LogError(Format(format, args));
        }

        /// <summary>
        /// With no arguments the format string is returned unchanged, so braces in it need no
        /// escaping. With arguments, string.Format throws on a malformed format or a missing index.
        /// </summary>
        private static string Format(string format, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return format;
            }
            return string.Format(format, args);
        }
    }
}
