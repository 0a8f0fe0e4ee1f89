using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using Lorrolix.Shell;
namespace NorraRia;

/// <summary>
/// Checks the signed feed, downloads and verifies the installer, and runs it silently over the
/// install. --test-feed and --test-package read a feed and an installer file on this machine in
/// place of the fixed addresses; both still pass the same signature and hash checks. The preview
/// engine only acts the steps out: it fetches, installs and starts nothing.
/// </summary>
internal sealed class UpdaterEngine : IDisposable
{
	public static UpdaterTarget PreviewTarget { get; } = new()
	{
		AppId = "LorrolixPreview", AppName = "Lorrolix", Current = new Version(1, 0, 0),
		InstallDirectory = @"C:\Preview\Lorrolix", Channel = "stable",
	};

	private readonly string? _testFeed, _testPackage;
	private readonly List<string> _downloads = new();
	// Redirects, cookies and decompression are off, so the size limits apply to the bytes received.
	private readonly HttpClient _client = new(new SocketsHttpHandler
	{
		AllowAutoRedirect = false, UseCookies = false, Credentials = null,
		AutomaticDecompression = DecompressionMethods.None, ConnectTimeout = TimeSpan.FromSeconds(10),
	}) { Timeout = TimeSpan.FromMinutes(20) };

	public UpdaterEngine(UpdaterTarget target, UpdaterArguments arguments)
		: this(target, arguments.TestFeed, arguments.TestPackage)
	{
	}

	/// <summary>
	/// Takes the two test switches alone. Tests on Linux call this one, since UpdaterArguments
	/// holds a System.Windows.Point, which doesn't load there.
	/// </summary>
	internal UpdaterEngine(UpdaterTarget target, string? testFeed, string? testPackage)
	{
		Target = target;
		_testFeed = testFeed;
		_testPackage = testPackage;
	}

	public UpdaterTarget Target { get; }
	/// <summary>The key the feed's signature is checked against; tests sign with their own.</summary>
	internal string ManifestKey { get; init; } = AutomaticUpdateDeployment.ManifestPublicKey;
	public bool Preview => Target == PreviewTarget;

	/// <summary>
	/// Null when the signed feed names the installed version.
	/// </summary>
	public async Task<AutomaticUpdateManifest?> CheckAsync(CancellationToken cancellation)
	{
		if (Preview)
		{
			await Task.Delay(2500, cancellation);
			return new AutomaticUpdateManifest(1, "stable", "1.1.0", DateTimeOffset.UtcNow.AddDays(7),
				new Uri(Target.Feed, "QuaraVik.exe").AbsoluteUri, 96L << 20, new string('0', 64));
		}
		using var feed = new MemoryStream();
		await CopyAsync(_testFeed, Target.Feed, feed, 64 * 1024, null, TimeSpan.FromSeconds(20), cancellation);
		var manifest = AutomaticUpdateSecurity.ReadManifest(feed.ToArray(),
			ManifestKey, Target.Feed, Target.FeedChannel, Target.Current);
		return Version.Parse(manifest.Version) == Target.Current ? null : manifest;
	}

	/// <summary>
	/// Returns the path of the verified installer, a temporary file deleted on Dispose.
	/// </summary>
	public async Task<string> DownloadAsync(AutomaticUpdateManifest manifest,
		IProgress<(long Read, long Total)> progress, CancellationToken cancellation)
	{
		if (Preview)
		{
			for (var read = 0L; read < manifest.ByteLength; read += manifest.ByteLength / 50)
			{
				progress.Report((read, manifest.ByteLength));
				await Task.Delay(80, cancellation);
			}
			return "";
		}
		var path = Path.Combine(Path.GetTempPath(), "QuaraVik-" + Guid.NewGuid().ToString("N") + ".exe");
		_downloads.Add(path);
		try
		{
			await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{
				await CopyAsync(_testPackage, new Uri(manifest.Url), output, manifest.ByteLength,
					progress, TimeSpan.FromMinutes(20), cancellation);
			}
			await AutomaticUpdateSecurity.VerifyHashAsync(path, manifest, cancellation);
			return path;
		}
		catch
		{
			try { File.Delete(path); } catch (IOException) { }
			throw;
		}
	}

	/// <summary>
	/// Copies the local file when one is given, otherwise the HTTPS body of the address, and stops
	/// past maximum bytes. The copy runs off the UI thread.
	/// </summary>
	private async Task CopyAsync(string? file, Uri address, Stream output, long maximum,
		IProgress<(long Read, long Total)>? progress, TimeSpan time, CancellationToken cancellation)
	{
		using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
		deadline.CancelAfter(time);
		cancellation = deadline.Token;
		using var response = file is null ? await GetAsync(address, cancellation).ConfigureAwait(false) : null;
		// A null length compares false, so a missing header falls through to the streaming limit.
		if (response?.Content.Headers.ContentLength > maximum)
			throw new InvalidDataException("The update is larger than it may be.");
		await using var input = response is null
			? File.OpenRead(file!) : await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
		var buffer = new byte[81920];
		long total = 0;
		int read;
		while ((read = await input.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
		{
			// Checked before writing, so the output never holds more than maximum bytes.
			if ((total += read) > maximum) throw new InvalidDataException("The update is larger than it may be.");
			await output.WriteAsync(buffer.AsMemory(0, read), cancellation).ConfigureAwait(false);
			progress?.Report((total, maximum));
		}
	}

	private async Task<HttpResponseMessage> GetAsync(Uri address, CancellationToken cancellation)
	{
		AutomaticUpdateSecurity.RequireHttps(address);
		var response = await _client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancellation)
			.ConfigureAwait(false);
		response.EnsureSuccessStatusCode();
		return response;
	}

	/// <summary>
	/// Lorrolix processes started from the install directory. The caller disposes them.
	/// </summary>
	public List<Process> RunningLorrolix()
	{
		var running = new List<Process>();
		if (Preview) return running;
		var executable = Path.Combine(Target.InstallDirectory, "Lorrolix.exe");
		foreach (var process in Process.GetProcessesByName("Lorrolix"))
		{
			try
			{
				if (string.Equals(process.MainModule?.FileName, executable, StringComparison.OrdinalIgnoreCase))
				{
					running.Add(process);
					continue;
				}
			}
			// The process may have exited or belong to another user; it is not this install's.
			catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException) { }
			process.Dispose();
		}
		return running;
	}

	/// <summary>
	/// Asks each Lorrolix window to close, as the user would. No process is forced to quit.
	/// </summary>
	public void AskLorrolixToClose()
	{
		foreach (var process in RunningLorrolix())
		{
			using (process)
			{
				try { process.CloseMainWindow(); }
				catch (InvalidOperationException) { }
			}
		}
	}

	/// <summary>
	/// Runs the installer silently over the install directory and waits. The installer is hashed
	/// again first, since it may have waited on disk while Lorrolix was closing.
	/// </summary>
	public async Task InstallAsync(string setup, AutomaticUpdateManifest manifest, CancellationToken cancellation)
	{
		if (Preview)
		{
			await Task.Delay(4000, cancellation);
			return;
		}
		await AutomaticUpdateSecurity.VerifyHashAsync(setup, manifest, cancellation);
		var startInfo = new ProcessStartInfo(setup) { UseShellExecute = false };
		startInfo.ArgumentList.Add("/S");
		startInfo.ArgumentList.Add("/D=" + Target.InstallDirectory);
		using var process = Process.Start(startInfo) ?? throw new IOException("Setup did not start.");
		await process.WaitForExitAsync(cancellation);
		if (process.ExitCode != 0) throw new IOException("Setup stopped with exit code " + process.ExitCode + ".");
	}

	public void OpenLorrolix()
	{
		if (Preview) return;
		using var process = Process.Start(new ProcessStartInfo(Path.Combine(Target.InstallDirectory, "Lorrolix.exe"))
		{
			UseShellExecute = false,
			WorkingDirectory = Target.InstallDirectory,
		});
	}

	public void Dispose()
	{
		_client.Dispose();
		foreach (var path in _downloads)
		{
			try { File.Delete(path); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		}
	}
}
