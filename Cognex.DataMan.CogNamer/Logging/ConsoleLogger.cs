/*
 * Writes each log message to standard error as one line: the level name, the name of the type the
 * logger was made for, and the text. The public constructor leaves the type name empty, and
 * ForType returns a new logger carrying typeof(T).Name. Every method funnels through Write and
 * filters nothing; CogNamerEnvironment wraps it in LogLevelFilterLogger for that.
 */
using System;

namespace Cognex.DataMan.CogNamer.Logging
{
  /// <summary>
  ///   Writes each message to standard error as its level, the type it was created for and the message.
  /// </summary>
  public class ConsoleLogger : ILogger
  {
    private readonly string _typeName;

    /// <summary>
    ///   Creates a logger that is not bound to a type.
    /// </summary>
    public ConsoleLogger() : this(string.Empty)
    {
    }

    /// <summary>
    /// Private, so only ForType gives a logger a type name.
    /// </summary>
    private ConsoleLogger(string typeName)
    {
      _typeName = typeName;
    }

    public ILogger ForType<T>()
    {
      return new ConsoleLogger(typeof(T).Name);
    }

    public void Debug(string message) => Write(LogLevel.Debug, message);

    public void Debug(string format, params object[] formatArgs) => Write(LogLevel.Debug, string.Format(format, formatArgs));

    public void Info(string message) => Write(LogLevel.Information, message);

    public void Info(string format, params object[] formatArgs) => Write(LogLevel.Information, string.Format(format, formatArgs));

    public void Warning(string message) => Write(LogLevel.Warning, message);

    public void Warning(string format, params object[] formatArgs) => Write(LogLevel.Warning, string.Format(format, formatArgs));

    /// <summary>
    /// Only the exception's Message is kept; its stack trace and inner exceptions are dropped.
    /// </summary>
    public void Warning(Exception exception, string message) => Write(LogLevel.Warning, message + " (" + exception.Message + ")");

    public void Error(string message) => Write(LogLevel.Error, message);

    public void Error(string format, params object[] formatArgs) => Write(LogLevel.Error, string.Format(format, formatArgs));

    public void Error(Exception exception, string message) => Write(LogLevel.Error, message + " (" + exception.Message + ")");

    private void Write(LogLevel level, string message)
    {
      // An unbound logger prints, for example, "Error : text".
      Console.Error.WriteLine($"{level} {_typeName}: {message}");
    }
  }
}
