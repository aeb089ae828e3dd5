// Stand-in for the CMS host program: the EPiServer.Logging.Compatibility types that the module calls.
namespace EPiServer.Logging.Compatibility;

public interface ILog
{
    void Error(object message, Exception exception);
    void Warning(string format, params object[] args);
}

/// <summary>Hands out loggers that write through <see cref="EPiServer.Logging.LogManager"/>.</summary>
public static class LogManager
{
    public static ILog GetLogger(Type type) => new Log(EPiServer.Logging.LogManager.GetLogger(type));

    private sealed class Log(EPiServer.Logging.ILogger inner) : ILog
    {
        public void Error(object message, Exception exception) => inner.Error(message?.ToString(), exception);
        public void Warning(string format, params object[] args) => inner.Warning(format, args);
    }
}
