/*
 * Menu handlers that toggle boolean preferences. Each one reads its current value from
 * settings.Current and passes the negation to settings.Update under a string key, so each key must
 * stay paired with the property it reads.
 */
namespace Lorrolix.Shell;

public partial class MainWindow
{
    // The app menu's Customize switches: each flips the preference its row names.

    private void SetParserMode() => settings.Update("parserMode", !settings.Current.ParserMode);

    /// <summary>
    /// The new value comes from the current one. If ProtectCookies is true, "protectCookies" is
    /// updated to false, and a second call sets it back to true.
    /// </summary>
    private void SetCookieProtection() => settings.Update("protectCookies", !settings.Current.ProtectCookies);

    private void TogglePortAuthority() => settings.Update("portAuthorityProtection", !settings.Current.PortAuthorityProtection);

    private void ToggleIncognitoKeyboard() => settings.Update("incognitoKeyboard", !settings.Current.IncognitoKeyboard);

    private void SetPermissionsMode() => settings.Update("permissionsMode", !settings.Current.PermissionsMode);

    private void SetDownloadFilter() => settings.Update("filterDownloads", !settings.Current.FilterDownloads);

    private void SetLevitationMode() => settings.Update("levitationMode", !settings.Current.LevitationMode);

    private void SetFileManagerMode() => settings.Update("fileManagerMode", !settings.Current.FileManagerMode);

    private void SetVibeUi() => settings.Update("vibeUi", !settings.Current.VibeUi);
}
