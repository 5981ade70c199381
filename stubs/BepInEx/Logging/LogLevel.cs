// Stand-in for LogLevel (loader): the level of a log line.
namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Message,
        Info,
        Debug,
    }
}
