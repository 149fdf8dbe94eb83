/*
 * Severity levels in ascending order; LogLevelFilterLogger compares against this order.
 */
namespace Cognex.DataMan.CogNamer.Logging
{
  public enum LogLevel
  {
    Verbose,
    Debug,
    Information,
    Warning,
    Error,
    Fatal
  }
}
