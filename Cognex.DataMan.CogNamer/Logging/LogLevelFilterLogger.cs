/*
 * Wraps another ILogger and forwards a call only when the configured minimum level is at or below
 * the call's level, dropping it otherwise. Each method compares the stored level with its own
 * fixed level. There are no Verbose or Fatal methods, so a minimum of Verbose forwards everything
 * and Fatal forwards nothing. ForType wraps the inner logger's typed instance so the filter stays
 * in place.
 */
using System;

namespace Cognex.DataMan.CogNamer.Logging
{
  /// <summary>
  ///   Simple class that filters logging to a level of "log" or higher.  Useful when debugging and need
  ///   to reduce the number of messages being printed out to logs, etc.
  /// </summary>
  public class LogLevelFilterLogger : ILogger
  {
    private readonly ILogger _innerLogger;
    /// <summary>
    /// Minimum level that passes; for example Warning drops Debug and Info calls but forwards
    /// Warning and Error.
    /// </summary>
    private readonly LogLevel _logLevel;

    public LogLevelFilterLogger(ILogger logger, LogLevel logLevel)
    {
      // A null inner logger is rejected here, so the forwarding methods never need a null check.
      _innerLogger = logger ?? throw new ArgumentNullException(nameof(logger));
      _logLevel = logLevel;
    }

    public virtual ILogger ForType<T>()
    {
      var logger = _innerLogger.ForType<T>();

      // If the inner logger hands back itself, this wrapper already filters it, so no new wrapper
      // is created.
      if (ReferenceEquals(_innerLogger, logger))
        return this;

      return new LogLevelFilterLogger(logger, _logLevel);
    }

    public void Debug(string message)
    {
      if (_logLevel <= LogLevel.Debug)
        _innerLogger.Debug(message);
    }

    public void Debug(string format, params object[] formatArgs)
    {
      if (_logLevel <= LogLevel.Debug)
        _innerLogger.Debug(format, formatArgs);
    }

    public void Info(string message)
    {
      if (_logLevel <= LogLevel.Information)
        _innerLogger.Info(message);
    }

    public void Info(string format, params object[] formatArgs)
    {
      if (_logLevel <= LogLevel.Information)
        _innerLogger.Info(format, formatArgs);
    }

    public void Warning(string message)
    {
      if (_logLevel <= LogLevel.Warning)
        _innerLogger.Warning(message);
    }

    public void Warning(string format, params object[] formatArgs)
    {
      if (_logLevel <= LogLevel.Warning)
        _innerLogger.Warning(format, formatArgs);
    }

    public void Warning(Exception exception, string message)
    {
      if (_logLevel <= LogLevel.Warning)
        _innerLogger.Warning(exception, message);
    }

    public void Error(string message)
    {
      if (_logLevel <= LogLevel.Error)
        _innerLogger.Error(message);
    }

    public void Error(string format, params object[] formatArgs)
    {
      if (_logLevel <= LogLevel.Error)
        _innerLogger.Error(format, formatArgs);
    }

    public void Error(Exception exception, string message)
    {
      if (_logLevel <= LogLevel.Error)
        _innerLogger.Error(exception, message);
    }
  }
}
