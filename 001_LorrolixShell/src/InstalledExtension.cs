using System.Windows.Media;

namespace Lorrolix.Shell;

/// <summary>One installed browser extension.</summary>
internal sealed record InstalledExtension(string Id, string Name, string Version, bool IsDisabled,
                                          int ManifestVersion, string OptionsAddress,
                                          string PopupAddress, string Permissions,
                                          ImageSource? Icon);
