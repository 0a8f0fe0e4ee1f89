/*
 * Starts the updater and chooses one of several paths from the command line. Preview shows the
 * window at once with a preview target and skips the other checks. When started from a directory
 * holding install-state.ini, and not already relocated, it copies itself to a temporary directory,
 * relaunches from there and exits, so the installed files can be replaced. The relocated or
 * non-installed run removes stale copies, detects the target and takes a named mutex so a second
 * updater for the same app in the session just exits. In background mode a window is shown only if
 * a check returns a manifest.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using Lorrolix.Shell;
namespace NorraRia;

public partial class App : Application
{
	/// <summary>
	/// Held from startup until OnExit disposes it; keeping it alive keeps later instances out.
	/// </summary>
	private Mutex _single;

	protected override async void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		var arguments = UpdaterArguments.Parse(e.Args);
		if (arguments.Preview)
		{
			var preview = new MainWindow(new UpdaterEngine(
				UpdaterEngine.PreviewTarget, arguments), null);
			if (arguments.WindowAt is { } at)
			{
				preview.WindowStartupLocation = WindowStartupLocation.Manual;
				preview.Left = at.X;
				preview.Top = at.Y;
			}
			MainWindow = preview;
			preview.Show();
			return;
		}
		// AppContext.BaseDirectory serves as the install directory when no --install-dir was
		// passed.
		var installDirectory = arguments.InstallDirectory
			?? AppContext.BaseDirectory;
		if (!arguments.Relocated && File.Exists(
			Path.Combine(AppContext.BaseDirectory, "install-state.ini")))
		{
			try
			{
				Relocate(e.Args, AppContext.BaseDirectory);
				// The relaunched copy now does the work; this process exits with code 0.
				Shutdown();
			}
			catch (Exception exception) when (
				exception is IOException or UnauthorizedAccessException
					or Win32Exception)
			{
				if (!arguments.Background)
				{
					MessageBox.Show("NorraRia could not start: "
						+ exception.Message, "NorraRia");
				}
				Shutdown(1);
			}
			return;
		}
		CleanOldCopies();
		UpdaterTarget target;
		try
		{
			target = UpdaterTarget.Detect(installDirectory, arguments);
		}
		catch (Exception exception) when (exception is
			IOException or InvalidDataException or UnauthorizedAccessException)
		{
			if (!arguments.Background)
			{
				MessageBox.Show(exception.Message, "NorraRia",
					MessageBoxButton.OK, MessageBoxImage.Information);
			}
			Shutdown(1);
			return;
		}
		// The Local\ prefix scopes the mutex to the current session; the name depends on the
		// detected app id, so detection must come first.
		_single = new Mutex(true, @"Local\" + target.AppId + "Updater",
			out var createdNew);
		if (!createdNew)
		{
			Shutdown();
			return;
		}
		var engine = new UpdaterEngine(target, arguments);
		// Any failure in a background check ends the run silently, without a message box.
		if (arguments.Background)
		{
			AutomaticUpdateManifestHolder offered;
			try
			{
				offered = new AutomaticUpdateManifestHolder(
					await engine.CheckAsync(CancellationToken.None));
			}
			catch (Exception)
			{
				Shutdown();
				return;
			}
			if (offered.Manifest == null)
			{
				Shutdown();
				return;
			}
			var main = new MainWindow(engine, offered.Manifest);
			MainWindow = main;
			main.Show();
			return;
		}
		var window = new MainWindow(engine, null);
		MainWindow = window;
		window.Show();
	}

	/// <summary>
	/// Copies the updater into a fresh temporary directory and reruns the
	/// same command line from there, so the installed files are free to be
	/// replaced.
	/// </summary>
	private static void Relocate(string[] originalArguments, string installDirectory)
	{
		// A new GUID gives each copy its own directory, matching the NorraRia-* pattern that
		// CleanOldCopies removes.
		var copy = Path.Combine(Path.GetTempPath(), "NorraRia-"
			+ Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(copy);
		foreach (var name in new[] { "NorraRia.exe", "NorraRia.dll",
			"NorraRia.runtimeconfig.json", "NorraRia.deps.json" })
		{
			var source = Path.Combine(AppContext.BaseDirectory, name);
			// Missing files are skipped rather than treated as errors.
			if (File.Exists(source)) File.Copy(source, Path.Combine(copy, name));
		}
		var startInfo = new ProcessStartInfo(
			Path.Combine(copy, "NorraRia.exe"))
		{
			UseShellExecute = false,
			WorkingDirectory = copy
		};
		foreach (var original in originalArguments)
		{
			// --relocated is dropped here and appended once at the end, so the child always sees
			// it exactly once.
			if (original != "--relocated") startInfo.ArgumentList.Add(original);
		}
		// The relocated copy runs from the temporary directory, so it must
		// be told the real install directory when none was passed.
		if (!originalArguments.Contains("--install-dir"))
		{
			startInfo.ArgumentList.Add("--install-dir");
			// Trailing backslashes are trimmed from the directory before it is passed on.
			startInfo.ArgumentList.Add(installDirectory.TrimEnd('\\'));
		}
		startInfo.ArgumentList.Add("--relocated");
		// Disposing the Process object only releases the handle; the child keeps running. A null
		// result becomes an IOException, which OnStartup reports.
		using var process = Process.Start(startInfo)
			?? throw new IOException("The updater copy did not start.");
	}

	/// <summary>
	/// Relocated copies from earlier runs are removed once they are twelve
	/// hours old; the running copy and directories that cannot be deleted
	/// are skipped.
	/// </summary>
	private static void CleanOldCopies()
	{
		try
		{
			foreach (var directory in Directory.EnumerateDirectories(
				Path.GetTempPath(), "NorraRia-*"))
			{
				// Both paths are trimmed and compared case-insensitively, so the running copy is
				// never deleted.
				if (string.Equals(directory.TrimEnd('\\'),
					AppContext.BaseDirectory.TrimEnd('\\'),
					StringComparison.OrdinalIgnoreCase)) continue;
				// A copy created three hours ago is newer than now minus twelve hours and is kept.
				if (Directory.GetCreationTimeUtc(directory)
					> DateTime.UtcNow.AddHours(-12)) continue;
				try { Directory.Delete(directory, true); }
				catch (IOException) { }
				catch (UnauthorizedAccessException) { }
			}
		}
		catch (IOException) { }
		catch (UnauthorizedAccessException) { }
	}

	protected override void OnExit(ExitEventArgs e)
	{
		_single?.Dispose();
		base.OnExit(e);
	}

	/// <summary>
	/// Wraps the check result in a record so its Manifest can be null-checked.
	/// </summary>
	private sealed record AutomaticUpdateManifestHolder(AutomaticUpdateManifest Manifest);
}
