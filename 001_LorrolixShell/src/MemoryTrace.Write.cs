using System.Diagnostics;
using System.IO;

namespace Lorrolix.Shell;

internal static partial class MemoryTrace
{
  /// <summary>
  /// Appends one line for this process (working set, private bytes, managed heap, in MiB) to
  /// %TEMP%\lorrolix-memory-trace.txt. A failed write is dropped: tracing never breaks browsing.
  /// </summary>
  internal static void Write(int seconds)
  {
    try
    {
      using var process = Process.GetCurrentProcess();
      const double MiB = 1024 * 1024;
      File.AppendAllText(Path.Combine(Path.GetTempPath(), "lorrolix-memory-trace.txt"),
        $"{DateTime.Now:HH:mm:ss}\t+{seconds}s\tpid {process.Id}\tworking {process.WorkingSet64 / MiB:0.0}" +
        $"\tprivate {process.PrivateMemorySize64 / MiB:0.0}\tmanaged {GC.GetTotalMemory(false) / MiB:0.0}" +
        Environment.NewLine);
    }
    catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
  }
}
