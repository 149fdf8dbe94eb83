using System;

namespace Cognex.DataMan.CogNamer.Logging
{
  /// <summary>
  ///   A simple logging interface that Cogna Namer uses to print log messages.
  /// </summary>
  public interface ILogger
  {
    /// <summary>
    ///   Gets an instance of this logger specific to a type.
    /// </summary>
    /// <typeparam name="T">The type for which this logger will use logging.</typeparam>
    /// <returns>An instance of this logger associated with the given type.</returns>
    ILogger ForType<T>();

    /// <summary>
    ///   Print a debug message.
    /// </summary>
    /// <param name="message">The message to print.</param>
    void Debug(string message);

    /// <summary>
    ///   Print a debug message.
    /// </summary>
    /// <param name="format">Message format.</param>
    /// <param name="formatArgs">Message arguments.</param>
    void Debug(string format, params object[] formatArgs);

    /// <summary>
    ///   Print an informational message.
    /// </summary>
    /// <param name="message">The message to print.</param>
    void Info(string message);

    /// <summary>
    ///   Print an informational message.
    /// </summary>
    /// <param name="format">Message format.</param>
    /// <param name="formatArgs">Message arguments.</param>
    void Info(string format, params object[] formatArgs);

    /// <summary>
    ///   Print a warning message.
    /// </summary>
    /// <param name="message">The message to print.</param>
    void Warning(string message);

    /// <summary>
    ///   Print a warning message.
    /// </summary>
    /// <param name="format">Message format.</param>
    /// <param name="formatArgs">Message arguments.</param>
    void Warning(string format, params object[] formatArgs);

    /// <summary>
    ///   Print a warning message.
    /// </summary>
    /// <param name="exception">The exception associated with this warning.</param>
    /// <param name="message">The message to print.</param>
    void Warning(Exception exception, string message);

    /// <summary>
    ///   Print an error message.
    /// </summary>
    /// <param name="message">The message to print.</param>
    void Error(string message);

    /// <summary>
    ///   Print an error message.
    /// </summary>
    /// <param name="format">Message format.</param>
    /// <param name="formatArgs">Message arguments.</param>
    void Error(string format, params object[] formatArgs);

    /// <summary>
    ///   Print an error message.
    /// </summary>
    /// <param name="exception">The exception associated with this error.</param>
    /// <param name="message">The message to print.</param>
    void Error(Exception exception, string message);
  }
}
