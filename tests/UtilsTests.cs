/*
 * Checks the static helpers for subnet masks, link-local addresses and running external programs
 * through /bin/sh.
 */
using System.IO;
using System.Net;
using Cognex.DataMan.CogNamer;
using Xunit;

namespace DeviceDiscovery.Tests
{
  public class UtilsTests
  {
    [Fact]
    public void MaskAndPrefixLengthConvertBothWays()
    {
      Assert.Equal("255.255.255.0", CogNamerUtils.CIDRToSubnetMask(24).ToString());
      // A prefix of 20 sets twenty high bits: two full octets plus four bits of the third,
      // 11110000, which is 240.
      Assert.Equal("255.255.240.0", CogNamerUtils.CIDRToSubnetMask(20).ToString());
      Assert.Equal("255.255.255.255", CogNamerUtils.CIDRToSubnetMask(32).ToString());
      Assert.Equal(20, CogNamerUtils.SubnetMaskToCIDR(IPAddress.Parse("255.255.240.0")));
      Assert.Equal(32, CogNamerUtils.SubnetMaskToCIDR(IPAddress.Parse("255.255.255.255")));
    }

    [Fact]
    public void LinkLocalIsTheUsable169Point254RangeAndIPv6LinkLocal()
    {
      Assert.True(IPAddress.Parse("169.254.1.1").IsLinkLocal());
      Assert.False(IPAddress.Parse("169.254.0.1").IsLinkLocal());
      Assert.False(IPAddress.Parse("169.254.255.1").IsLinkLocal());
      Assert.False(IPAddress.Parse("192.0.2.1").IsLinkLocal());
      Assert.True(IPAddress.Parse("fe80::1").IsLinkLocal());
    }

    [Fact]
    public void RunProcessReturnsTheOutputAndTheExitCode()
    {
      Assert.Equal("out\n", CommandExecutionUtils.RunProcess("/bin/sh", "-c \"echo out; exit 3\"", out var exitCode));
      Assert.Equal(3, exitCode);
      // Here stdout is out and stderr is err, yet err is expected back, so text on stderr is
      // expected to replace stdout; the exit code is 0.
      Assert.Equal("err\n", CommandExecutionUtils.RunProcess("/bin/sh", "-c \"echo out; echo err >&2\"", out exitCode));
      Assert.Equal(0, exitCode);
    }

    [Fact]
    public void AMissingProgramThrows()
    {
      Assert.Throws<FileNotFoundException>(() => CommandExecutionUtils.RunProcess("/nonexistent/program", "", out _));
      Assert.Throws<FileNotFoundException>(() => CommandExecutionUtils.RunProcessAsync("/nonexistent/program"));
    }

    [Fact]
    public void RunProcessAsyncStartsTheProgram()
    {
      var marker = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      // The program runs without being awaited, so the check polls for up to 5 s for the file it
      // creates.
      CommandExecutionUtils.RunProcessAsync("/bin/sh", $"-c \"touch {marker}\"");

      Assert.True(TestHosts.Poll(() => File.Exists(marker), 5000));
      File.Delete(marker);
    }
  }
}
