using System.IO;
using Lorrolix.Shell;
namespace NorraRia;

/// <summary>
/// The installed Lorrolix this updater serves, as the installer described it in install-state.ini.
/// </summary>
internal sealed class UpdaterTarget
{
	public required string AppId { get; init; }
	public required string AppName { get; init; }
	public required Version Current { get; init; }
	public required string InstallDirectory { get; init; }
	/// <summary>stable, preview or early.</summary>
	public required string Channel { get; init; }

	/// <summary>
	/// The shell's channel whose feed this install reads. There is no early feed, so early reads the
	/// stable one, whose manifest names the stable channel.
	/// </summary>
	public string FeedChannel => Channel == "preview" ? "preview" : "stable";

	/// <summary>The shell's feed for FeedChannel.</summary>
	public Uri Feed => new(FeedChannel == "preview"
		? AutomaticUpdateDeployment.PreviewFeed : AutomaticUpdateDeployment.StableFeed);

	public static string Display(Version version) => version.ToString();

	/// <summary>
	/// Reads the [Install] keys QuaraVik writes beside Lorrolix.exe: AppId, AppName, Version and
	/// Channel, all required. Keys ignore case; blank lines, ';' comments and
	/// the section line are skipped. A missing file throws FileNotFoundException; a bad line, key
	/// or value throws InvalidDataException.
	/// </summary>
	public static UpdaterTarget Detect(string installDirectory, UpdaterArguments arguments) =>
		Detect(installDirectory);

	/// <summary>
	/// The file alone says what is installed. Tests on Linux call this overload, since
	/// UpdaterArguments holds a System.Windows.Point, which doesn't load there.
	/// </summary>
	internal static UpdaterTarget Detect(string installDirectory)
	{
		var path = Path.Combine(installDirectory, "install-state.ini");
		var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var raw in File.ReadAllLines(path))
		{
			var line = raw.Trim();
			if (line.Length == 0 || line[0] is ';' or '[') continue;
			var equals = line.IndexOf('=');
			if (equals < 1) throw new InvalidDataException(path + " has a line it can't read: " + line);
			values[line[..equals].Trim()] = line[(equals + 1)..].Trim();
		}
		string Value(string key) => values.TryGetValue(key, out var value) && value.Length > 0
			? value : throw new InvalidDataException(path + " has no " + key + ".");
		if (!Version.TryParse(Value("Version"), out var version)
			|| Value("Channel") is not ("stable" or "preview" or "early"))
		{
			throw new InvalidDataException(path + " holds a bad Version or Channel.");
		}
		return new UpdaterTarget
		{
			AppId = Value("AppId"),
			AppName = Value("AppName"),
			// A two-part version gets Build 0, so it compares equal to the three-part manifest
			// version; Revision is dropped.
			Current = new Version(version.Major, version.Minor, Math.Max(0, version.Build)),
			InstallDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory)),
			Channel = Value("Channel"),
		};
	}
}
