// Stand-in for the CMS host program: the EPiServer.Logging types that the module calls.
using MsLogging = Microsoft.Extensions.Logging;

namespace EPiServer.Logging;

public interface ILogger
{
    void Information(string message, params object[] args);
    void Warning(string message, params object[] args);
    void Error(string message, params object[] args);
    void Error(string message, Exception exception);
    void Debug(string message, params object[] args);
}

/// <summary>Hands out loggers that write through the host's Microsoft logging, or nowhere before it is set.</summary>
public static class LogManager
{
    public static MsLogging.ILoggerFactory LoggerFactory { get; set; } = Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance;

    public static ILogger GetLogger(Type type) => new Logger(type.FullName);

    public static ILogger GetLogger() => new Logger("EPiServer");

    private sealed class Logger : ILogger
    {
        private readonly string _category;

        public Logger(string category) { _category = category; }

        private MsLogging.ILogger Inner => LoggerFactory.CreateLogger(_category);

        public void Information(string message, params object[] args) => Inner.Log(MsLogging.LogLevel.Information, Format(message, args));
        public void Warning(string message, params object[] args) => Inner.Log(MsLogging.LogLevel.Warning, Format(message, args));
        public void Error(string message, params object[] args) => Inner.Log(MsLogging.LogLevel.Error, Format(message, args));
        public void Error(string message, Exception exception) => Inner.Log(MsLogging.LogLevel.Error, 0, message, exception, (s, _) => s);
        public void Debug(string message, params object[] args) => Inner.Log(MsLogging.LogLevel.Debug, Format(message, args));

        private static string Format(string message, object[] args) => args is { Length: > 0 } ? string.Format(System.Globalization.CultureInfo.InvariantCulture, message, args) : message;
    }
}
