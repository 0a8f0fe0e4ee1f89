/*
 * When LORROLIX_MEMORY_TRACE is exactly "1" at type initialization, Schedule queues Write calls
 * for 10, 30 and 60 seconds later.
 */
namespace Lorrolix.Shell;

internal static partial class MemoryTrace
{
  private static readonly bool Enabled =
    Environment.GetEnvironmentVariable("LORROLIX_MEMORY_TRACE") == "1";

  internal static void Schedule()
  {
    if (!Enabled) return;
    foreach (var seconds in new[] { 10, 30, 60 })
      Task.Delay(TimeSpan.FromSeconds(seconds))
        .ContinueWith(_ => Write(seconds), TaskScheduler.Default);
  }
}
