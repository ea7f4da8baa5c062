using System;

namespace CS.Platform.Utils
{
    /// <summary>
    /// The platform layer's log. A message is passed to OnLog when its level is at or above
    /// ActiveLevel in importance; NONE passes nothing.
    /// </summary>
    public static class Debug
    {
        public enum Level
        {
            NONE,
            CRITICAL,
            ERROR,
            WARN,
            INFO,
        }

        public static Level ActiveLevel { get; set; } = Level.WARN;

        public static event Action<Level, string> OnLog;

        public static void LogInfo(string format, params object[] args)
        {
            Log(Level.INFO, string.Format(format, args));
        }

        public static void LogWarn(string format, params object[] args)
        {
            Log(Level.WARN, string.Format(format, args));
        }

        public static void LogErro(string format, params object[] args)
        {
            Log(Level.ERROR, string.Format(format, args));
        }

        /// <summary>
        /// Logs prefix, the exception, then the formatted text, at CRITICAL.
        /// </summary>
        public static void LogExce(string prefix, Exception exception, string format, params object[] args)
        {
            Log(Level.CRITICAL, prefix + exception + string.Format(format, args));
        }

        private static void Log(Level level, string message)
        {
            if (level <= ActiveLevel)
            {
                OnLog?.Invoke(level, message);
            }
        }
    }
}
