/*
 * One method per LogLevel severity, each taking a fully built message string.
 */
namespace SimNest.Core.Logging
{
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }
}
