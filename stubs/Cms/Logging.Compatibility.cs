// Stand-in for the CMS host program: the EPiServer.Logging.Compatibility types that the module calls.
namespace EPiServer.Logging.Compatibility;

public interface ILog
{
    void Error(object message, Exception exception);
    void Warning(string format, params object[] args);
}
