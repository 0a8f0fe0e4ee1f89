using System.IO;

namespace Lorrolix.Shell;

/// <summary>
/// This holds the single profile for the process. Configure fixes it once and later reads rely on
/// it.
/// </summary>
static class ProfilePaths {
  internal static string LorrolixDirectory { get; } = AppEdition.DataDirectory;
  internal static string DataDirectory { get; private set; } = Path.Combine(LorrolixDirectory, "Shell");
  internal static string? CurrentId { get; private set; }
  internal static string CurrentDisplayName { get; private set; } = "Default";
  internal static bool IsDefault => CurrentId is null;
  /// <summary>
  /// When set, WithLaunchArgument passes the explicit default token for the default profile.
  /// </summary>
  internal static bool NameDefault { get; set; }
  internal static bool IsConfigured { get; private set; }

  internal static string CefRoot => FilePath("CEF");
  internal static string LaunchArgument => CurrentId is null ? string.Empty : "--lorrolix-profile=" + CurrentId;

  /// Set once, before any profile-bound storage or browser engine is created.
  internal static void Configure(IEnumerable<string> arguments) {
    if (IsConfigured) throw new InvalidOperationException("The browser profile is already selected.");
    // Any argument with this prefix counts, so "--lorrolix-profile" alone or "--lorrolix-profileX"
    // fails the exact check below instead of being ignored.
    var selectors = arguments.Where(argument => argument.StartsWith("--lorrolix-profile", StringComparison.Ordinal)).ToArray();
    string? id = null;
    // The default token on its own means the same as passing no selector.
    if (selectors is [ "--lorrolix-profile=default" ]) selectors = [];
    if (selectors.Length > 0) {
      // Two selectors are rejected even when they are identical. Only the 32-digit "N" form is
      // accepted.
      if (selectors.Length != 1 || !selectors[0].StartsWith("--lorrolix-profile=", StringComparison.Ordinal)
        || !Guid.TryParseExact(selectors[0]["--lorrolix-profile=".Length..], "N", out var guid) || guid == Guid.Empty)
        throw new ArgumentException("The Lorrolix profile identifier is invalid.");
      // The id is normalized to lowercase "N", so it must match the catalog entry and the folder
      // name in that form.
      id = guid.ToString("N");
      CurrentDisplayName = (ProfileCatalog.Read().SingleOrDefault(entry => entry.Id == id)
        ?? throw new ArgumentException("This Lorrolix profile is no longer registered. Open Profiles from your default browser.")).Name;
    }
    var directory = DirectoryFor(id);
    // Every check runs before any state changes, so a failure leaves IsConfigured false.
    AssertNoLinks(directory);
    AssertNoLinks(Path.Combine(directory, "CEF", "Default"));
    CurrentId = id;
    DataDirectory = directory;
    IsConfigured = true;
  }

  internal static string DirectoryFor(string? id) {
    if (id is null) return Path.Combine(LorrolixDirectory, "Shell");
    if (!Guid.TryParseExact(id, "N", out var guid) || guid == Guid.Empty) throw new ArgumentException("Invalid profile identifier.", nameof(id));
    return Path.Combine(LorrolixDirectory, "Profiles", guid.ToString("N"));
  }

  /// A profile file must remain below the selected data directory after path
  /// normalization, so the browser engine cannot receive an escaping data path.
  internal static string FilePath(params string[] parts) {
    // GetFullPath collapses "..". The appended separator keeps "Shell2\x" from passing as if it
    // were under "Shell".
    var path = Path.GetFullPath(Path.Combine([DataDirectory, .. parts]));
    if (!string.Equals(path, DataDirectory, StringComparison.OrdinalIgnoreCase)
      && !path.StartsWith(Path.TrimEndingDirectorySeparator(DataDirectory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
      throw new IOException("The profile file is outside its data directory.");
    AssertNoLinks(path);
    return path;
  }

  /// Symbolic links, junctions and other reparse points are rejected on the path and
  /// every existing ancestor, so no link can lead a profile outside its directory.
  internal static void AssertNoLinks(string path) {
    // The walk climbs to the root. Missing segments are skipped, so a path not yet created passes
    // when its existing ancestors are not links.
    for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
      try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Lorrolix profiles cannot use a linked data path: " + current); }
      catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { }
  }

  /// <summary>
  /// Only the current profile's display name is tracked here.
  /// </summary>
  internal static void Renamed(string id, string name) { if (CurrentId == id) CurrentDisplayName = name; }
  // A named default profile is selected by the fixed default token, so a display name
  // never becomes the selector.
  internal static string WithLaunchArgument(string arguments) => IsDefault
    ? NameDefault ? (arguments + " --lorrolix-profile=default").TrimStart() : arguments
    : arguments + " " + LaunchArgument;

  /// <summary>
  /// Ordinal comparison. A null id matches only the default profile.
  /// </summary>
  internal static bool Matches(string? profileId) => string.Equals(CurrentId, profileId, StringComparison.Ordinal);
}
