/*
 * Records up to twelve seconds from the default wave-in device into one native buffer and returns
 * the captured audio as 16-bit samples. CaptureAsync opens the device without a callback, prepares
 * and queues a single buffer, starts recording and reports the seconds remaining once a second. It
 * then resets the device and reads from the header how many bytes were filled. Device errors
 * surface through Check as InvalidOperationException carrying the system's error text. Callers own
 * the returned array and can zero it with Wipe.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Lorrolix.Shell;

// Capture microphone audio locally as 16 kHz mono PCM. Native buffers are freed
// only after waveInClose succeeds, so they cannot be recycled under a still-active
// device callback.
internal static class MicrophoneSampleCapture
{
  internal const int SampleRate = 16_000;
  internal const int Seconds = 12;

  /// <summary>
  /// Pack = 2 keeps the layout at 18 bytes with no trailing padding, as WAVEFORMATEX expects; Extra
  /// stays 0 for plain PCM.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 2)]
  private struct WaveFormat
  {
    public ushort Format;
    public ushort Channels;
    public uint Rate;
    public uint BytesPerSecond;
    public ushort BlockAlign;
    public ushort Bits;
    public ushort Extra;
  }

  /// <summary>
  /// Mirrors WAVEHDR with pointer-sized fields, so its size differs between 32-bit and 64-bit
  /// processes; Recorded is the byte count the driver fills in.
  /// </summary>
  private struct WaveHeader
  {
    public nint Data;
    public uint Length;
    public uint Recorded;
    public nuint User;
    public uint Flags;
    public uint Loops;
    public nint Next;
    public nuint Reserved;
  }

  [DllImport("winmm.dll")] private static extern uint waveInOpen(
    out nint handle,
    uint device,
    ref WaveFormat format,
    nint callback,
    nint instance,
    uint flags);

  [DllImport("winmm.dll")] private static extern uint waveInPrepareHeader(
    nint handle,
    nint header,
    uint size);

  [DllImport("winmm.dll")] private static extern uint waveInUnprepareHeader(
    nint handle,
    nint header,
    uint size);

  [DllImport("winmm.dll")] private static extern uint waveInAddBuffer(
    nint handle,
    nint header,
    uint size);

  [DllImport("winmm.dll")] private static extern uint waveInStart(nint handle);
  [DllImport("winmm.dll")] private static extern uint waveInStop(nint handle);
  [DllImport("winmm.dll")] private static extern uint waveInReset(nint handle);
  [DllImport("winmm.dll")] private static extern uint waveInClose(nint handle);
  [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern uint waveInGetErrorTextW(
    uint error,
    StringBuilder text,
    uint length);

  internal static Task<short[]> CaptureAsync(
    IProgress<int> progress,
    CancellationToken cancellation)
  {
    // Passing the token to Task.Run cancels the task without opening the device if the token is
    // already cancelled before the work starts.
    return Task.Run(async () =>
    {
      cancellation.ThrowIfCancellationRequested();
      var format = new WaveFormat
      {
        Format = 1, // WAVE_FORMAT_PCM
        Channels = 1,
        Rate = SampleRate,
        BytesPerSecond = SampleRate * 2,
        BlockAlign = 2,
        Bits = 16,
      };
      // uint.MaxValue selects the wave mapper and flags 0 means no callback; this sits outside the
      // try because a failed open leaves no handle to close.
      Check(waveInOpen(out var handle, uint.MaxValue, ref format, IntPtr.Zero, IntPtr.Zero, 0));
      var buffer = IntPtr.Zero;
      var headerPointer = IntPtr.Zero;
      var prepared = false;
      // 12 s × 16,000 samples × 2 bytes = 384,000 bytes, enough for the whole capture in one
      // buffer.
      const int capacity = SampleRate * Seconds * 2;
      var headerSize = (uint)Marshal.SizeOf<WaveHeader>();
      try
      {
        buffer = Marshal.AllocHGlobal(capacity);
        headerPointer = Marshal.AllocHGlobal((int)headerSize);
        Marshal.StructureToPtr(
          new WaveHeader { Data = buffer, Length = capacity },
          headerPointer,
          false);
        Check(waveInPrepareHeader(handle, headerPointer, headerSize));
        // Set right after a successful prepare so cleanup unprepares only a header the device has
        // accepted.
        prepared = true;
        Check(waveInAddBuffer(handle, headerPointer, headerSize));
        cancellation.ThrowIfCancellationRequested();
        Check(waveInStart(handle));

        for (var second = 0; second < Seconds; second++)
        {
          // Reports 12, 11, …, 1 before each one-second wait; cancelling during a wait throws
          // straight to the cleanup.
          progress.Report(Seconds - second);
          await Task.Delay(1000, cancellation).ConfigureAwait(false);
        }
        // Reset hands the buffer back to the application so header.Recorded can be read.
        Check(waveInReset(handle));

        cancellation.ThrowIfCancellationRequested();
        var header = Marshal.PtrToStructure<WaveHeader>(headerPointer);
        // Recorded is clamped to capacity and rounded down to whole samples: 95,999 bytes becomes
        // 95,998, that is 47,999 samples.
        var recorded = Math.Min(header.Recorded, capacity);
        var byteCount = (int)recorded - (int)recorded % 2;
        // Anything under three seconds (96,000 bytes) is treated as a device or permission problem
        // rather than returned.
        if (byteCount < SampleRate * 2 * 3)
          throw new InvalidOperationException(
            "Too little microphone audio was captured. Check the input device and Windows microphone settings.");
        var samples = new short[byteCount / 2];
        Marshal.Copy(buffer, samples, 0, samples.Length);
        return samples;
      }
      finally
      {
        // Cleanup runs after success, cancellation or any failure, repeats stop and reset, and
        // ignores their results so every later step is still attempted.
        waveInStop(handle);
        waveInReset(handle);
        if (prepared) waveInUnprepareHeader(handle, headerPointer, headerSize);
        var closed = waveInClose(handle) == 0;
        if (closed)
        {
          if (buffer != IntPtr.Zero)
          {
            // Clear after the device has fully stopped and released the handle.
            Marshal.Copy(new byte[capacity], 0, buffer, capacity);
            Marshal.FreeHGlobal(buffer);
          }
          if (headerPointer != IntPtr.Zero) Marshal.FreeHGlobal(headerPointer);
        }
        else
        {
          // When close fails the buffers stay allocated and only this log entry records it.
          CrashLog.Write(
            "Microphone device did not acknowledge close; native buffers retained for safety",
            null,
            null);
        }
      }
    }, cancellation);
  }

  /// <summary>
  /// Zero means success; any other code becomes an exception whose message includes the text winmm
  /// gives for that code.
  /// </summary>
  private static void Check(uint result)
  {
    if (result == 0) return;
    var text = new StringBuilder(256);
    waveInGetErrorTextW(result, text, 256);
    throw new InvalidOperationException(
      "Microphone unavailable. " + text + " Check Windows Settings → Privacy → Microphone and allow desktop apps.");
  }

  /// <summary>
  /// Zeroes the array's bytes in place without releasing or resizing it.
  /// </summary>
  internal static void Wipe(short[] samples) =>
    CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(samples.AsSpan()));
}
