/*
 * Builds a short murmur as 16-bit mono samples at 22050 Hz, wraps them in an in-memory WAV file
 * and starts playback; a larger kind lengthens it, raises its pitch and reseeds its noise, and
 * errors of the caught kinds are only traced.
 */
using System;
using System.IO;
using System.Media;

namespace Lorrolix.Shell
{
    static class CaveVoice
    {
        internal static void Murmur(int kind)
        {
            try
            {
                // Length grows 0.07 s per kind: kind 0 gives 6174 samples, kind 2 gives 9261.
                int count = (int)(22050 * (0.28 + kind * 0.07));
                short[] samples = new short[count];
                double phase = 0;
                Random rng = new Random(kind * 7 + 1);
                for (int i = 0; i < count; i++)
                {
                    double time = (double)i / count;
                    double frequency = 92 + kind * 9 + Math.Sin(time * Math.PI * (2 + kind)) * 12 - time * 14;
                    // Accumulating phase keeps the gliding pitch continuous.
                    phase += frequency / 22050 * Math.PI * 2;
                    double tone = Math.Sin(phase) * 0.6 + Math.Sin(phase * 2) * 0.34 + Math.Sin(phase * 3) * 0.24 + Math.Sin(phase * 5) * 0.08
                                + (rng.NextDouble() - 0.5) * 0.05;
                    // A half-sine fade in and out, silent over the last 2%, with a wobble between
                    // 0.4 and 1.0.
                    double envelope = Math.Sin(Math.PI * Math.Min(1, time * 1.02)) * (0.7 + 0.3 * Math.Sin(time * Math.PI * 4));
                    samples[i] = (short)(tone * envelope * 5200);
                }
                var ms = new MemoryStream();
                var writer = new BinaryWriter(ms);
                writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                // RIFF size: 36 header bytes plus 2 bytes per sample.
                writer.Write(36 + count * 2);
                writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(22050);
                writer.Write(22050 * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                writer.Write(count * 2);
                foreach (short sample in samples) writer.Write(sample);
                // Rewind so the player reads from the header; Play does not wait.
                ms.Position = 0;
                new SoundPlayer(ms).Play();
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException)
            {
                System.Diagnostics.Trace.TraceWarning("Murmur: {0}", ex.Message);
            }
        }
    }
}
