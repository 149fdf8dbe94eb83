using System.Diagnostics;
using System.IO;

namespace Cognex.DataMan.CogNamer
{
  ///<summary>
  ///Provides methods to run system processes, and returns the results as output.
  ///</summary>
  public static class CommandExecutionUtils
  {
    ///<summary>
    ///Starts a new process, waits for the new process to exit, and returns any 
    ///standard output and exit code from the process.
    ///</summary>  
    ///<param name="fileName">Complete path and file name of the executable file.</param>
    ///<param name="arguments">Command line parameters to supply to the executable.</param>
    ///<param name="exitCode">Exit code returned by the executable.</param>
    ///<returns>Standard output from the command that executes the process.</returns>
    public static string RunProcess(string fileName, string arguments, out int exitCode)
    {
      if (!File.Exists(fileName))
        throw new FileNotFoundException("File not found error. " + fileName);

      var startInfo = new ProcessStartInfo
      {
        WindowStyle = ProcessWindowStyle.Hidden,
        FileName = fileName,
        Arguments = arguments,
        CreateNoWindow = true,
        UseShellExecute = false,
        RedirectStandardError = true,
        RedirectStandardInput = true,
        RedirectStandardOutput = true
      };

      var process = new Process
      {
        StartInfo = startInfo
      };
      process.Start();
      // Standard error is read alongside, so a child that fills either pipe cannot block.
      var errorOutputTask = process.StandardError.ReadToEndAsync();
      var standardOutput = process.StandardOutput.ReadToEnd();
      var errorOutput = errorOutputTask.Result;
      process.WaitForExit();
      exitCode = process.ExitCode;
      process.Close();
       
      process.Dispose();

      return string.IsNullOrEmpty(errorOutput) ? standardOutput : errorOutput;
    }

    ///<summary>
    ///Starts a new process and does not wait for the process to terminate.<br/>
    ///Ignores all system output.
    ///</summary>
    ///<param name="fileName">Complete file name of the executable file.</param>
    ///<param name="arguments">Optional argument list for the executable file.</param>
    public static void RunProcessAsync(string fileName, string arguments = "")
    {
      if (!File.Exists(fileName))
        throw new FileNotFoundException("File not found error. " + fileName);

      var startInfo = new ProcessStartInfo
      {
        WindowStyle = ProcessWindowStyle.Hidden,
        FileName = fileName,
        Arguments = arguments,
        CreateNoWindow = true,
        UseShellExecute = false,
        RedirectStandardError = true,
        RedirectStandardInput = true,
        RedirectStandardOutput = true
      };

      var process = new Process
      {
        StartInfo = startInfo,
        EnableRaisingEvents = true,
      };
      process.Exited += (sender, e) =>
      {
        process.Close();
        process.Dispose();
      };
      process.Start();
      // The output is read and dropped, so the child never blocks on a full pipe.
      process.BeginOutputReadLine();
      process.BeginErrorReadLine();
    }
  }
}
