// Stand-in for the Knx.Falcon SDK (served by no registry): the logger hook through which the SDK writes its log.
namespace Knx.Falcon.Logging;

public interface IFalconLoggerFactory
{
    IFalconLogger GetLogger(string name);
}

public interface IFalconLogger
{
    bool IsDebugEnabled { get; }
    bool IsErrorEnabled { get; }
    bool IsInfoEnabled { get; }
    bool IsWarnEnabled { get; }
    void Debug(object? message);
    void Debug(object? message, Exception exception);
    void DebugFormat(string format, params object[] args);
    void Error(object? message);
    void Error(object? message, Exception exception);
    void ErrorFormat(string format, params object[] args);
    void Info(object? message);
    void Info(object? message, Exception exception);
    void InfoFormat(string format, params object[] args);
    void Warn(object? message);
    void Warn(object? message, Exception exception);
    void WarnFormat(string format, params object[] args);
}

public static class Logger
{
    public static IFalconLoggerFactory? Factory { get; set; }
}
