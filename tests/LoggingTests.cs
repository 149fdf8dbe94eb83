/*
 * Wraps a ConsoleLogger in a Warning level filter and captures standard error to check that Debug
 * and Info lines are dropped while Warning and Error lines keep their level, type name, text and
 * exception message.
 */
using System;
using System.IO;
using Cognex.DataMan.CogNamer.Logging;
using Xunit;

namespace DeviceDiscovery.Tests
{
  public class LoggingTests
  {
    [Fact]
    public void FilterPassesItsLevelAndAboveAndDropsBelow()
    {
      var output = new StringWriter();
      var original = Console.Error;
      // The real stream is restored in finally, so a failing call cannot leave later tests writing
      // into the StringWriter.
      Console.SetError(output);
      try
      {
        var logger = new LogLevelFilterLogger(new ConsoleLogger(), LogLevel.Warning).ForType<LoggingTests>();
        logger.Debug("debug-{0}", "dropped");
        logger.Info("info-dropped");
        logger.Warning("warning-{0}", "kept");
        logger.Error(new InvalidOperationException("cause"), "error-kept");
      }
      finally
      {
        Console.SetError(original);
      }

      var text = output.ToString();
      Assert.DoesNotContain("dropped", text);
      Assert.Contains("Warning LoggingTests: warning-kept", text);
      Assert.Contains("Error LoggingTests: error-kept (cause)", text);
    }
  }
}
