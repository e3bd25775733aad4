/*
 * Defines the logging contract used across the core, its four severities, and a logger that drops
 * everything.
 */
namespace SimNest.Core.Logging
{
    /// <summary>Severity, ordered low-to-high.</summary>
    public enum LogLevel
    {
        /// <summary>
        /// RollingFileLogger drops entries below its threshold by comparing these numeric values,
        /// so Debug is the lowest.
        /// </summary>
        Debug = 0,
        Info = 1,
        Warn = 2,
        Error = 3,
    }

    /// <summary>Logging seam.</summary>
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    /// <summary>Discard-everything logger for tests and quiet wiring.</summary>
    public sealed class NullLogger : ILogger
    {
        /// <summary>
        /// A single shared instance that holds no state.
        /// </summary>
        public static readonly NullLogger Instance = new NullLogger();
        public void Debug(string message) { }
        public void Info(string message) { }
        public void Warn(string message) { }
        public void Error(string message) { }
    }
}
