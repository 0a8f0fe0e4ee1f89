/*
 * Converts user-chosen media with a locally cached FFmpeg executable into three outputs: a 480x96
 * muted H.264 tab loop with a poster, a square-bounded muted VP9 cover with a chosen poster frame,
 * and a muted VP9 wallpaper that is handed to ModsMediaStore. Every conversion first takes
 * ConversionGate, so only one runs at a time. Each then calls EnsureConverterAsync, which takes
 * SetupGate inside it and either re-hashes the cached files listed in verified.json or downloads,
 * checks and unpacks the archive. RunShortcutProcessAsync and ImportMp4Async start the executable
 * and kill it on cancellation. They drain standard error into a bounded string and turn
 * `-progress` lines from standard output into progress reports.
 */
namespace Lorrolix.Shell;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

// Pinned LGPL FFmpeg build. The archive and its extracted files are checked
// before the executable is used.
internal static class ModsVideoConverter
{
    /// <summary>
    /// Guards download, extraction and manifest checks. It is only acquired inside
    /// EnsureConverterAsync, which every shown caller reaches while already holding ConversionGate,
    /// so the lock order is always ConversionGate then SetupGate.
    /// </summary>
    private static readonly SemaphoreSlim SetupGate = new(1, 1);
    /// <summary>
    /// Serializes the three public conversions so that at most one FFmpeg run and one setup pass
    /// proceed at a time.
    /// </summary>
    private static readonly SemaphoreSlim ConversionGate = new(1, 1);
    /// <summary>
    /// The client has no timeout of its own; each download is bounded by the linked three-minute
    /// token in EnsureConverterAsync instead.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    internal const string ArchiveUrl = "https://github.com/BtbN/FFmpeg-Builds/releases/download/autobuild-2026-09-30-13-08/ffmpeg-n8.1.3-9-g29e619e767-win64-lgpl-shared-8.1.zip";
    internal const string ArchiveSha256 = "3e47bda1607740550141e37c0e49d1e5182b34699f15adfd137ee266d346811a";
    /// <summary>
    /// Exact archive length, enforced three ways: against Content-Length when the server sends it,
    /// as a running cap while streaming, and as the final byte count.
    /// </summary>
    internal const long ArchiveBytes = 80_733_362;
    /// <summary>
    /// Used only in the text of the source notice written after extraction.
    /// </summary>
    private const string SourceCommit = "29e619e767cde9045a75c29bc9a8278ae7b3a98b";
    /// <summary>
    /// Per-profile cache folder named after this build, so another build would be unpacked and
    /// verified in a separate folder.
    /// </summary>
    private static string ToolsDirectory => ProfilePaths.FilePath("Mods", "Tools", "ffmpeg-8.1.3-29e619e767");

    /// <summary>
    /// One manifest entry: a plain file name inside ToolsDirectory and its lowercase hex SHA-256.
    /// </summary>
    private sealed record CachedToolFile(string Name, string Sha256);
    /// <summary>
    /// Shape of verified.json. ArchiveSha256 ties the cached files to the pinned archive, so a
    /// manifest written for another archive is rejected.
    /// </summary>
    private sealed record ToolManifest(string ArchiveSha256, CachedToolFile[] Files);
    /// <summary>
    /// Result of ConvertShortcutAsync: the poster's pixel size and the frame-aligned loop length in
    /// seconds.
    /// </summary>
    internal sealed record ShortcutConversion(int Width, int Height, double Duration);

    internal static async Task ConvertTabSkinAsync(string source, string clip, string poster, IProgress<string> progress, CancellationToken cancellation)
    {
        // The gate is awaited before the try, so Release in finally only runs once the gate was
        // actually taken.
        await ConversionGate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            var executable = await EnsureConverterAsync(progress, cancellation).ConfigureAwait(false);
            // Three-minute budget for the probe and both encodes together. The caller's token
            // stays linked, so either source stops the run.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromMinutes(3));

            // Probe run with an input and no output. The exit code is ignored for this run, and
            // the returned standard-error text is parsed for the stream header. `-max_alloc` caps
            // any single allocation at 64 MiB, and the protocol whitelist limits inputs to files
            // and pipes.
            var probeOutput = await RunShortcutProcessAsync(executable,
                ["-nostdin", "-hide_banner", "-max_alloc", "67108864", "-protocol_whitelist", "file,pipe", "-i", Path.GetFullPath(source)],
                progress, timeout.Token, acceptProbeFailure: true).ConfigureAwait(false);
            // Matches the container header, for example "Duration: 00:00:09.50" gives groups 00,
            // 00 and 09.50.
            var duration = System.Text.RegularExpressions.Regex.Match(probeOutput,
                @"Duration:\s*(\d{1,3}):(\d{2}):(\d{2}(?:\.\d+)?)", RegexOptions.CultureInvariant);
            if (!duration.Success) throw new IOException("This MP4 has no readable duration.");
            // Worked example: 0*3600 + 0*60 + 9.5 = 9.5 seconds, which passes the check below. A
            // 10.04 s file is also accepted, but the encode is cut at 10 s by `-t 10`.
            var seconds = (int.Parse(duration.Groups[1].Value, CultureInfo.InvariantCulture) * 3600) +
                          (int.Parse(duration.Groups[2].Value, CultureInfo.InvariantCulture) * 60) +
                          double.Parse(duration.Groups[3].Value, CultureInfo.InvariantCulture);
            if (seconds <= 0 || seconds > 10.05) throw new ArgumentException("Tab MP4 clips must be no longer than 10 seconds.");

            progress.Report("Creating a muted native tab loop and poster…");
            // Scaling to cover 480x96 and then cropping fills the strip exactly, whatever the
            // source aspect ratio. `-hw_encoding 0` keeps the H.264 encoder in software. `-fs`
            // stops writing at 3 MiB, and `-n` makes FFmpeg fail rather than overwrite an existing
            // clip file.
            await RunShortcutProcessAsync(executable,
                ["-nostdin", "-hide_banner", "-loglevel", "error", "-max_alloc", "67108864", "-protocol_whitelist", "file,pipe", "-i", Path.GetFullPath(source),
                 "-map", "0:v:0", "-an", "-sn", "-dn", "-t", "10",
                 "-vf", "scale=480:96:force_original_aspect_ratio=increase,crop=480:96,fps=24",
                 "-c:v", "h264_mf", "-hw_encoding", "0", "-b:v", "700k", "-pix_fmt", "yuv420p", "-threads", "2", "-movflags", "+faststart", "-fs", "3145728",
                 "-n", clip], progress, timeout.Token).ConfigureAwait(false);
            // The size is rechecked after the run because `-fs` truncates output instead of
            // failing.
            var info = new FileInfo(clip);
            if (!info.Exists || info.Length <= 0 || info.Length > 3_145_728)
                throw new IOException("The normalized tab video could not fit within 3 MiB.");
            // The poster is taken from the first frame of the normalized clip, not the source, so
            // it matches the clip's size and crop.
            await RunShortcutProcessAsync(executable,
                ["-nostdin", "-hide_banner", "-loglevel", "error", "-protocol_whitelist", "file,pipe", "-i", clip,
                 "-frames:v", "1", "-an", "-sn", "-dn", "-threads", "2", "-n", poster],
                progress, timeout.Token).ConfigureAwait(false);
            info = new FileInfo(poster);
            if (!info.Exists || info.Length <= 0 || info.Length > 524_288)
                throw new IOException("The tab poster could not be produced.");
        }
        finally { ConversionGate.Release(); }
    }

    internal static async Task<ShortcutConversion> ConvertShortcutAsync(string source, string clip, string poster, ShortcutImportOptions options, IProgress<string> progress, CancellationToken cancellation)
    {
        // Rejects NaN and infinities before any comparison. Start is limited to one day in
        // seconds, the loop to (0, 10] seconds, and the poster time to [0, Duration]. All of this
        // happens before the gate is taken, so invalid input never waits on another conversion.
        if (!double.IsFinite(options.Start) || options.Start is < 0 or > 86_400 ||
            !double.IsFinite(options.Duration) || options.Duration is <= 0 or > 10 ||
            !double.IsFinite(options.Poster) || options.Poster < 0 || options.Poster > options.Duration)
            throw new ArgumentException("Choose a start time, a loop up to 10 seconds and a poster within that loop.");
        await ConversionGate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            var executable = await EnsureConverterAsync(progress, cancellation).ConfigureAwait(false);
            // Invariant, up to six decimals, with no trailing zeros: 2.5 becomes "2.5" and 1/3
            // becomes "0.333333", so FFmpeg never sees a culture-specific decimal comma.
            string FormatSeconds(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // Ten-minute budget for the probe, the encode and the poster extraction together. The
            // catch below uses it to tell a timeout apart from the caller cancelling.
            timeout.CancelAfter(TimeSpan.FromMinutes(10));
            var probeOutput = await RunShortcutProcessAsync(executable,
                ["-nostdin", "-hide_banner", "-max_alloc", "67108864", "-protocol_whitelist", "file,pipe", "-i", Path.GetFullPath(source)], progress, timeout.Token,
                acceptProbeFailure: true).ConfigureAwait(false);
            // Takes the first WxH in a "Video:" stream line of the probe output. The regex is lazy
            // and uses word boundaries, so it skips other numbers earlier on that line.
            var video = System.Text.RegularExpressions.Regex.Match(probeOutput, @"Video:[^\r\n]*?\b(\d{1,6})x(\d{1,6})\b", RegexOptions.CultureInvariant);
            var duration = System.Text.RegularExpressions.Regex.Match(probeOutput,
                @"Duration:\s*(\d{1,3}):(\d{2}):(\d{2}(?:\.\d+)?)", RegexOptions.CultureInvariant);
            // The width*height product is computed as long so that two six-digit values cannot
            // overflow int before the 16-megapixel limit is checked.
            if (!video.Success || !int.TryParse(video.Groups[1].Value, out var width) || !int.TryParse(video.Groups[2].Value, out var height) ||
                width < 1 || height < 1 || (long)width * height > 16_000_000 || !duration.Success)
                throw new IOException("This media has unsupported dimensions or duration (maximum 16 megapixels).");
            var totalDuration = (double.Parse(duration.Groups[1].Value, CultureInfo.InvariantCulture) * 3600) +
                                (double.Parse(duration.Groups[2].Value, CultureInfo.InvariantCulture) * 60) +
                                double.Parse(duration.Groups[3].Value, CultureInfo.InvariantCulture);
            if (options.Start >= totalDuration) throw new ArgumentException($"Start must be before the end of this {totalDuration:F2} second clip.");
            // Clamps the loop to what remains after Start. Example: Start 2, Duration 10, total
            // 8.5 gives min(10, 6.5) = 6.5 seconds.
            var requestedDuration = Math.Min(options.Duration, totalDuration - options.Start);
            if (requestedDuration < 1.0 / 24) throw new ArgumentException("Choose a segment at least one frame long.");
            // Rounds the segment down to whole 24 fps frames. For 6.5 s that is 156 frames and
            // exactly 6.5 s. For 0.1 s it is floor(2.4) = 2 frames, which normalizes to 0.0833 s.
            var frameCount = Math.Max(1, (int)Math.Floor(requestedDuration * 24));
            var normalizedDuration = frameCount / 24.0;
            // A poster of 0 is always allowed. Any other poster must fall before the frame-aligned
            // end, not the requested one.
            if (options.Poster >= normalizedDuration && options.Poster > 0)
                throw new ArgumentException($"Choose a poster before {normalizedDuration:F2} seconds into this segment.");
            progress.Report($"Converting {options.Start:F2}–{options.Start + requestedDuration:F2}s to a muted 256px / 24fps cover…");
            // `-ss` placed before `-i` seeks in the input. `-t` and `-frames:v` both bound the
            // output, so it holds frameCount frames. The filter fits the picture inside 256x256
            // with even sides and without cropping. `-progress pipe:1` feeds
            // ReadConversionProgressAsync.
            await RunShortcutProcessAsync(executable,
                ["-nostdin", "-hide_banner", "-loglevel", "error", "-nostats", "-progress", "pipe:1", "-max_alloc", "67108864", "-threads", "2", "-protocol_whitelist", "file,pipe", "-ss", FormatSeconds(options.Start), "-i", Path.GetFullPath(source),
                 "-map", "0:v:0", "-an", "-sn", "-dn", "-t", FormatSeconds(requestedDuration), "-frames:v", frameCount.ToString(CultureInfo.InvariantCulture),
                 "-vf", "scale=256:256:force_original_aspect_ratio=decrease:force_divisible_by=2,fps=24",
                 "-c:v", "libvpx-vp9", "-deadline", "realtime", "-cpu-used", "6", "-row-mt", "1", "-threads", "2", "-b:v", "350k", "-maxrate", "700k", "-bufsize", "1400k", "-pix_fmt", "yuv420p", "-fs", "4194305", "-n", clip],
                progress, timeout.Token).ConfigureAwait(false);
            var clipInfo = new FileInfo(clip);
            if (!clipInfo.Exists || clipInfo.Length <= 0 || clipInfo.Length > 4_194_304)
                throw new IOException("The cover could not fit within 4 MB. Choose a shorter segment.");
            // Keeps the seek at least one frame before the clip's end so that a frame exists
            // there. Example: poster 0.08 in a 0.0833 s clip becomes min(0.08, 0.0417) = 0.0417.
            var selectedPoster = Math.Min(options.Poster, Math.Max(0, normalizedDuration - (1.0 / 24)));
            await RunShortcutProcessAsync(executable,
                ["-nostdin", "-hide_banner", "-loglevel", "error", "-max_alloc", "67108864", "-threads", "2", "-protocol_whitelist", "file,pipe", "-ss", FormatSeconds(selectedPoster), "-i", clip, "-map", "0:v:0", "-frames:v", "1",
                 "-an", "-sn", "-dn", "-threads", "2", "-n", poster],
                progress, timeout.Token).ConfigureAwait(false);
            var posterInfo = new FileInfo(poster);
            if (!posterInfo.Exists || posterInfo.Length <= 0 || posterInfo.Length > 524_288)
                throw new IOException("The selected poster frame could not be created within 512 KB.");
            // Decodes the poster's header with WPF to get its real pixel size. This size is
            // returned to the caller and must lie between 1 and 256 on each side.
            using (var stream = File.OpenRead(poster))
            {
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                var frame = decoder.Frames[0];
                if (frame.PixelWidth < 1 || frame.PixelWidth > 256 || frame.PixelHeight < 1 || frame.PixelHeight > 256)
                    throw new IOException("The normalized cover dimensions are invalid.");
                // Checks the caller's token once more before reporting success, because the last
                // FFmpeg run may have finished just as cancellation arrived.
                cancellation.ThrowIfCancellationRequested();
                progress.Report("Muted animation and selected poster are ready.");
                return new ShortcutConversion(frame.PixelWidth, frame.PixelHeight, normalizedDuration);
            }
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new IOException("Shortcut conversion exceeded ten minutes. Choose a shorter source and retry.");
        }
        finally { ConversionGate.Release(); }
    }

    /// <summary>
    /// Runs FFmpeg with the given arguments and returns up to 4096 characters of its standard
    /// error. The probe callers parse that text, so the Duration and Video header lines must appear
    /// within that prefix; `-hide_banner` helps keep them there.
    /// </summary>
    private static async Task<string> RunShortcutProcessAsync(string executable, string[] arguments,
                                                              IProgress<string> progress, CancellationToken cancellation,
                                                              bool acceptProbeFailure = false)
    {
        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = ToolsDirectory
        };
        // ArgumentList passes each argument separately, so paths with spaces or quotes need no
        // manual escaping.
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = new Process { StartInfo = startInfo };
        if (!process.Start()) throw new IOException("The local shortcut converter could not start.");
        // Cancellation kills the whole process tree. The exceptions are swallowed because the
        // process can exit between the HasExited check and Kill.
        using var registration = cancellation.Register(() =>
        { try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { } });
        // Both pipes are read at the same time as the process runs, so FFmpeg cannot block on a
        // full stdout or stderr pipe while this method waits for it to exit.
        var errorTask = ReadLimitedErrorAsync(process.StandardError, cancellation);
        var progressTask = ReadConversionProgressAsync(process.StandardOutput, progress,
            Stopwatch.StartNew(), cancellation);
        try
        {
            // The exit wait comes first and the progress reader is awaited after it; the reader
            // ends when stdout closes.
            await process.WaitForExitAsync(cancellation).ConfigureAwait(false);
            await progressTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException exception)
        {
            // Gives a killed process up to five seconds to exit before the original cancellation
            // is rethrown with its stack trace preserved. If that wait times out, it is ignored.
            try { await ObservedTasks.WaitObservedAsync(process.WaitForExitAsync(), TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
            catch (TimeoutException) { }
            ExceptionDispatchInfo.Capture(exception).Throw();
        }
        var error = await errorTask.ConfigureAwait(false);
        // Checked before the exit code, so a run killed by cancellation is reported as
        // cancellation and not as a conversion error.
        cancellation.ThrowIfCancellationRequested();
        // Probe runs skip this check because they are parsed only for their header text.
        if (!acceptProbeFailure && process.ExitCode != 0)
            throw new IOException("This media could not be converted. " + error.Trim());
        return error;
    }

    internal static async Task<string> ImportMp4Async(string source, IProgress<string> progress, CancellationToken cancellation)
    {
        var sourceInfo = new FileInfo(source);
        // Requires an existing, non-empty file of at most 200 MiB that is not a reparse point.
        // This is checked before the gate is taken, so a bad choice fails at once.
        if (!sourceInfo.Exists || sourceInfo.Length <= 0 || sourceInfo.Length > 200L * 1024 * 1024 ||
            (sourceInfo.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new ArgumentException("Choose a regular local MP4 file up to 200 MB.");
        await ConversionGate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // Declared outside the inner try so that the finally block can delete whatever output
            // file was started, even if the conversion fails part way.
            string temporary = null;
            try
            {
                var executable = await EnsureConverterAsync(progress, cancellation).ConfigureAwait(false);
                var temporaryDirectory = ProfilePaths.FilePath("Mods", "Import");
                ModsMediaStore.RejectLinkedAncestors(temporaryDirectory);
                Directory.CreateDirectory(temporaryDirectory);
                // A random name in Mods/Import, so concurrent or leftover files never collide, and
                // `-n` never finds an existing target.
                temporary = Path.Combine(temporaryDirectory, Guid.NewGuid().ToString("N") + ".webm");
                var startInfo = new ProcessStartInfo(executable)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = ToolsDirectory
                };
                // The source is cut to its first 120 seconds and fitted inside 1920x1080. The
                // min() expressions keep smaller sources at their own size, and the dimensions are
                // made even, as yuv420p needs. `-fs` caps the output at 200 MiB.
                foreach (var argument in new[] {
                    "-nostdin", "-hide_banner", "-loglevel", "error", "-nostats", "-progress", "pipe:1", "-protocol_whitelist", "file,pipe", "-i", Path.GetFullPath(source),
                    "-map", "0:v:0", "-an", "-sn", "-dn", "-t", "120",
                    "-vf", "scale='min(1920,iw)':'min(1080,ih)':force_original_aspect_ratio=decrease:force_divisible_by=2,fps=30",
                    "-c:v", "libvpx-vp9", "-deadline", "realtime", "-cpu-used", "6", "-row-mt", "1", "-threads", "2", "-b:v", "1800k", "-maxrate", "2500k", "-bufsize", "5000k",
                    "-pix_fmt", "yuv420p", "-fs", (200L * 1024 * 1024).ToString(CultureInfo.InvariantCulture), "-n", temporary })
                    startInfo.ArgumentList.Add(argument);

                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                timeout.CancelAfter(TimeSpan.FromMinutes(10));
                using var process = new Process { StartInfo = startInfo };
                if (!process.Start()) throw new IOException("The local video converter could not start.");
                // Registered on the linked token, so either the caller cancelling or the
                // ten-minute timer kills the process tree.
                using var registration = timeout.Token.Register(() =>
                {
                    try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
                    catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { }
                });
                var stopwatch = Stopwatch.StartNew();
                progress.Report("Converting MP4 to muted WebM (up to 1080p, 30 fps, 2 minutes)…");
                var errorTask = ReadLimitedErrorAsync(process.StandardError, timeout.Token);
                var progressTask = ReadConversionProgressAsync(process.StandardOutput, progress, stopwatch, timeout.Token);
                try
                {
                    // The same exit-then-progress order as RunShortcutProcessAsync, but here the
                    // timeout is told apart from caller cancellation inside the catch.
                    await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
                    await progressTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException exception)
                {
                    try { await ObservedTasks.WaitObservedAsync(process.WaitForExitAsync(), TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
                    catch (TimeoutException) { }
                    // The caller's own token is not cancelled, so the linked timer must have
                    // fired; this produces the timeout message.
                    if (!cancellation.IsCancellationRequested)
                        throw new IOException("Video conversion exceeded 10 minutes. Choose a shorter or smaller MP4.");
                    ExceptionDispatchInfo.Capture(exception).Throw();
                }
                var error = await errorTask.ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                if (process.ExitCode != 0) throw new IOException("This MP4 could not be converted. " + error.Trim());
                var output = new FileInfo(temporary);
                // Uses >= rather than >: an output that reached the `-fs` cap of exactly 200 MiB
                // was truncated, so it is rejected.
                if (!output.Exists || output.Length <= 0 || output.Length >= 200L * 1024 * 1024)
                    throw new IOException("The converted wallpaper is empty or exceeded 200 MB.");
                // Runs on the thread pool and returns ModsMediaStore's result. The temporary file
                // is still deleted by the finally block below, whatever Import does with it.
                var imported = await Task.Run(() => ModsMediaStore.Import(temporary, false, cancellation), cancellation).ConfigureAwait(false);
                progress.Report($"MP4 converted to WebM: {output.Length / 1_048_576.0:F1} MB in {stopwatch.Elapsed.TotalSeconds:F0} seconds.");
                return imported;
            }
            finally
            {
                // A failed cleanup is only traced, so it cannot hide the result or the exception
                // of the conversion.
                try { if (temporary != null && File.Exists(temporary)) File.Delete(temporary); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                { Trace.TraceWarning("Temporary video cleanup failed: {0}", exception.Message); }
            }
        }
        finally { ConversionGate.Release(); }
    }

    /// <summary>
    /// Returns the path to ffmpeg.exe. The fast path runs when verified.json exists: it re-hashes
    /// every file the manifest lists on every call and throws on any mismatch rather than
    /// downloading again. Otherwise it downloads, verifies and unpacks the archive, and writes
    /// verified.json last.
    /// </summary>
    private static async Task<string> EnsureConverterAsync(IProgress<string> progress, CancellationToken cancellation)
    {
        await SetupGate.WaitAsync(cancellation).ConfigureAwait(false);
        string temporaryZip = null;
        // Records each extracted file as soon as its target is created, so both catch blocks can
        // delete partial extractions.
        var copiedFiles = new List<string>();
        try
        {
            ModsMediaStore.RejectLinkedAncestors(ToolsDirectory);
            Directory.CreateDirectory(ToolsDirectory);
            var verifiedFile = Path.Combine(ToolsDirectory, "verified.json");
            if (File.Exists(verifiedFile))
            {
                var textPayload = await File.ReadAllTextAsync(verifiedFile, cancellation).ConfigureAwait(false);
                var manifest = JsonSerializer.Deserialize<ToolManifest>(textPayload);
                // The manifest must name this archive's hash, list between 1 and 32 files, and
                // include ffmpeg.exe. A null manifest fails the first comparison.
                if (manifest?.ArchiveSha256 != ArchiveSha256 || manifest.Files == null ||
                    manifest.Files.Length == 0 || manifest.Files.Length > 32 || !manifest.Files.Any(file => file?.Name == "ffmpeg.exe"))
                    throw new IOException("The cached converter metadata is invalid. Remove this profile's Mods/Tools cache and retry.");
                foreach (var file in manifest.Files)
                {
                    // Each name must be a bare file name with no directory parts, and each hash
                    // must be 64 characters. This keeps the hashed paths inside ToolsDirectory.
                    if (file == null || string.IsNullOrEmpty(file.Name) || Path.GetFileName(file.Name) != file.Name || file.Sha256 == null || file.Sha256.Length != 64)
                        throw new IOException("The cached converter metadata is invalid.");
                    var cachedPath = Path.Combine(ToolsDirectory, file.Name);
                    ModsMediaStore.RejectLinkedAncestors(cachedPath);
                    using var hashStream = File.OpenRead(cachedPath);
                    // Lowercase hex, matching the format that the setup path writes into the
                    // manifest.
                    var cachedHash = Convert.ToHexString(await SHA256.HashDataAsync(hashStream, cancellation).ConfigureAwait(false)).ToLowerInvariant();
                    if (cachedHash != file.Sha256)
                        throw new IOException("The cached converter failed its integrity check. Remove this profile's Mods/Tools cache and retry.");
                }
                return Path.Combine(ToolsDirectory, "ffmpeg.exe");
            }

            progress.Report("First MP4 import downloads an 80,733,362 byte converter (77.0 MB). Your video stays on this computer.");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // Three-minute budget for the download. The catch below turns its expiry into a
            // connection message.
            timeout.CancelAfter(TimeSpan.FromMinutes(3));
            var stopwatch = Stopwatch.StartNew();
            // The download name is random, and the file is opened with CreateNew, so it cannot
            // overwrite an existing file.
            temporaryZip = Path.Combine(ToolsDirectory, "download-" + Guid.NewGuid().ToString("N") + ".zip");
            using (var response = await Http.GetAsync(ArchiveUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // Content-Length is optional; when it is missing, the streaming cap and the final
                // count below still enforce the pinned size.
                if (response.Content.Headers.ContentLength is { } length && length != ArchiveBytes)
                    throw new IOException("The pinned converter download has an unexpected size.");
                await using (var source = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false))
                await using (var destination = new FileStream(temporaryZip, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
                {
                    var buffer = new byte[65536];
                    long total = 0, reportedMilliseconds = 0;
                    int bytesRead;
                    while ((bytesRead = await source.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
                    {
                        total += bytesRead;
                        // Stops as soon as the stream runs past the pinned length, before the
                        // extra bytes are written to disk.
                        if (total > ArchiveBytes) throw new IOException("The converter download exceeded its pinned size.");
                        await destination.WriteAsync(buffer.AsMemory(0, bytesRead), timeout.Token).ConfigureAwait(false);
                        // Limits progress messages to about four per second. The percentage uses
                        // integer division: 40,366,681 bytes gives 50%.
                        if (stopwatch.ElapsedMilliseconds - reportedMilliseconds > 250)
                        {
                            reportedMilliseconds = stopwatch.ElapsedMilliseconds;
                            progress.Report($"Converter: {total:N0} / {ArchiveBytes:N0} bytes ({total * 100 / ArchiveBytes}%), {stopwatch.Elapsed.TotalSeconds:F0} seconds.");
                        }
                    }
                    if (total != ArchiveBytes) throw new IOException("The converter download was incomplete.");
                }
                using (var hashStream = File.OpenRead(temporaryZip))
                {
                    // The hash is taken after the write stream's using block has closed, so every
                    // byte is on disk.
                    var hash = Convert.ToHexString(await SHA256.HashDataAsync(hashStream, cancellation).ConfigureAwait(false)).ToLowerInvariant();
                    if (hash != ArchiveSha256) throw new IOException("The converter failed its pinned SHA-256 check.");
                }
                progress.Report($"Downloaded {ArchiveBytes:N0} bytes in {stopwatch.Elapsed.TotalSeconds:F0} seconds. Preparing converter…");
                using var archive = ZipFile.OpenRead(temporaryZip);
                long expanded = 0;
                foreach (var entry in archive.Entries)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var name = Path.GetFileName(entry.FullName);
                    // Only binaries under a bin folder are wanted: ffmpeg.exe and DLLs. License,
                    // copying and readme files are kept from any folder; every other entry is
                    // skipped.
                    bool wanted = entry.FullName.Replace('\\', '/').Contains("/bin/", StringComparison.Ordinal) &&
                        (name == "ffmpeg.exe" || name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
                    bool notice = name.StartsWith("LICENSE", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("COPYING", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("README", StringComparison.OrdinalIgnoreCase);
                    if (!wanted && !notice) continue;
                    // Each entry is limited to 256 MiB, and the running total to 350 MiB, using
                    // the entry's declared length.
                    if (name.Length == 0 || name.Length > 180 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || entry.Length > 268_435_456)
                        throw new IOException("The converter archive contains an invalid file.");
                    expanded += entry.Length;
                    if (expanded > 367_001_600) throw new IOException("The converter archive exceeded its extraction limit.");
                    // Only the file name part is used, and the result must resolve directly inside
                    // ToolsDirectory, so an entry name cannot place a file anywhere else.
                    var destination = Path.GetFullPath(Path.Combine(ToolsDirectory, name));
                    if (!string.Equals(Path.GetDirectoryName(destination), ToolsDirectory, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("The converter archive attempted to leave its cache folder.");
                    // When two kept entries share a file name, the first one is extracted and
                    // later ones are skipped.
                    if (copiedFiles.Contains(destination, StringComparer.OrdinalIgnoreCase)) continue;
                    ModsMediaStore.RejectLinkedAncestors(destination);
                    await using var source = entry.Open();
                    await using var target = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous);
                    // Added before copying, so a copy that fails part way still leaves a path for
                    // the catch blocks to delete.
                    copiedFiles.Add(destination);
                    await source.CopyToAsync(target, cancellation).ConfigureAwait(false);
                }
                // At least ffmpeg.exe and one DLL must have been extracted before a manifest is
                // written for them.
                if (!File.Exists(Path.Combine(ToolsDirectory, "ffmpeg.exe")) ||
                    !copiedFiles.Any(path => Path.GetExtension(path).Equals(".dll", StringComparison.OrdinalIgnoreCase)))
                    throw new IOException("The converter archive did not contain its expected executable and libraries.");
                var files = new List<CachedToolFile>();
                // Hashes are computed from the extracted files on disk, and this list becomes the
                // manifest that the fast path re-checks later.
                foreach (var path in copiedFiles)
                {
                    using var stream = File.OpenRead(path);
                    files.Add(new CachedToolFile(Path.GetFileName(path),
                        Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellation).ConfigureAwait(false)).ToLowerInvariant()));
                }
                // The notice records where the archive and its matching source come from, and it
                // is written beside the retained license and readme files.
                var sourceNotice = $"FFmpeg 8.1.3-9-g29e619e767 (LGPL shared build), BtbN September 2026 monthly release.\n" +
                    $"Archive: {ArchiveUrl}\nArchive SHA-256: {ArchiveSha256}\n" +
                    $"FFmpeg source commit: {SourceCommit}\n" +
                    $"Matching FFmpeg source: https://github.com/FFmpeg/FFmpeg/archive/{SourceCommit}.zip\n" +
                    $"Build recipe and dependency sources: https://github.com/BtbN/FFmpeg-Builds/tree/autobuild-2026-09-30-13-08\n" +
                    $"FFmpeg project and license information: https://ffmpeg.org/legal.html\n" +
                    $"The original build's license/readme files are retained beside this notice.\n";
                await File.WriteAllTextAsync(Path.Combine(ToolsDirectory, "LORROLIX_SOURCE_NOTICE.txt"), sourceNotice, cancellation).ConfigureAwait(false);
                var manifestJson = JsonSerializer.Serialize(new ToolManifest(ArchiveSha256, files.ToArray()));
                // verified.json is written to a temporary file and then moved into place. Its
                // presence is what marks setup as complete, so a half-written manifest never
                // appears under that name.
                var temporaryVerified = verifiedFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try { await File.WriteAllTextAsync(temporaryVerified, manifestJson, cancellation).ConfigureAwait(false); File.Move(temporaryVerified, verifiedFile, overwrite: true); }
                finally { if (File.Exists(temporaryVerified)) File.Delete(temporaryVerified); }
            }
            return Path.Combine(ToolsDirectory, "ffmpeg.exe");
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // The caller's token is not cancelled, so the three-minute timer fired. Partial files
            // are removed, and a user-facing IOException replaces the cancellation.
            foreach (var path in copiedFiles) if (File.Exists(path)) File.Delete(path);
            throw new IOException("Converter setup exceeded three minutes. Check your connection and retry.");
        }
        catch
        {
            // Any other failure, including a failed cache check, removes what this call extracted
            // and rethrows unchanged. On the fast path the list is empty.
            foreach (var path in copiedFiles) if (File.Exists(path)) File.Delete(path);
            throw;
        }
        finally
        {
            try
            {
                // The zip is deleted on every exit path. The nested finally releases SetupGate
                // even if this cleanup throws something not caught here.
                try { if (temporaryZip != null && File.Exists(temporaryZip)) File.Delete(temporaryZip); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                { Trace.TraceWarning("Temporary converter cleanup failed: {0}", exception.Message); }
            }
            finally { SetupGate.Release(); }
        }
    }

    /// <summary>
    /// Keeps at most the first 4096 characters but reads stderr until it ends, so the child never
    /// blocks on a full pipe. Example: reads of 512 characters fill the builder in eight reads;
    /// later reads are discarded.
    /// </summary>
    private static async Task<string> ReadLimitedErrorAsync(StreamReader input, CancellationToken cancellation)
    {
        var message = new StringBuilder();
        var buffer = new char[512];
        int charactersRead;
        while ((charactersRead = await input.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
            if (message.Length < 4096) message.Append(buffer, 0, Math.Min(charactersRead, 4096 - message.Length));
        return message.ToString();
    }

    private static async Task ReadConversionProgressAsync(StreamReader input, IProgress<string> progress,
                                                          Stopwatch clock, CancellationToken cancellation)
    {
        // Output only comes from runs with `-progress pipe:1`. For other runs, stdout closes with
        // no lines and the loop ends at once.
        while (await input.ReadLineAsync(cancellation).ConfigureAwait(false) is { } message)
        {
            if (!message.StartsWith("out_time_us=", StringComparison.Ordinal)) continue;
            // Skips the 12 characters of "out_time_us=" and reads microseconds. For example,
            // 2500000 is reported as 2.5 video seconds. Values that do not parse, such as "N/A",
            // are ignored.
            if (long.TryParse(message.AsSpan(12), NumberStyles.Integer,
                              CultureInfo.InvariantCulture, out var microseconds))
                progress.Report($"Converting: {microseconds / 1_000_000.0:F1} video seconds; {clock.Elapsed.TotalSeconds:F0} seconds elapsed.");
        }
    }
}
