using System;
using System.Diagnostics;

namespace Evritra.VantageService.Utilities.LogUtil
{
    /// <summary>
    /// Writes log lines through System.Diagnostics.Trace. The lowest level written is the switch
    /// "EvritraVantageLogLevel", which the host program's config file can set under
    /// system.diagnostics/switches; it is Info when not set.
    /// </summary>
    public static class Logger
    {
        public enum Level
        {
            Trace,
            Debug,
            Info,
            Warn,
            Error
        }

        private static readonly LevelSwitch Threshold = new LevelSwitch();

        public static void Log(Level level, string message)
        {
            if (IsEnabled(level))
            {
                System.Diagnostics.Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
            }
        }

        public static void Trace(string message) => Log(Level.Trace, message);

        public static void Debug(string message) => Log(Level.Debug, message);

        public static void Info(string message) => Log(Level.Info, message);

        public static void Warn(string message) => Log(Level.Warn, message);

        public static void Error(string message) => Log(Level.Error, message);

        /// <summary>
        /// The Debug writer, or null while Debug is below the threshold.
        /// </summary>
        public static Action<string> Debug() => IsEnabled(Level.Debug) ? Debug : null;

        /// <summary>
        /// The Info writer, or null while Info is below the threshold.
        /// </summary>
        public static Action<string> Info() => IsEnabled(Level.Info) ? Info : null;

        private static bool IsEnabled(Level level) => level >= Threshold.Level;

        private sealed class LevelSwitch : Switch
        {
            public LevelSwitch()
                : base("EvritraVantageLogLevel", "Lowest level that Logger writes.", nameof(Logger.Level.Info))
            {
            }

            public Level Level => Enum.TryParse(Value, true, out Level level) ? level : Level.Info;

            /// <summary>
            /// The value is a level name, not the number the base class would parse.
            /// </summary>
            protected override void OnValueChanged()
            {
            }
        }
    }
}
