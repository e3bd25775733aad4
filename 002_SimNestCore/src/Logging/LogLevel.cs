/*
 * Levels are spaced by ten, so comparing the numbers orders them from Debug up to Error.
 */
namespace SimNest.Core.Logging
{
    public enum LogLevel
    {
        Debug = 10,
        Info = 20,
        Warn = 30,
        Error = 40,
    }
}
