namespace Lorrolix.Shell;

/// <summary>
/// The empty document a new tab browser starts on; once it has loaded, the tab navigates to its
/// pending address. It never becomes a title, favicon or history entry.
/// </summary>
internal static class BrowserBootstrap
{
    internal const string Address = "data:text/html;charset=utf-8,%3C!doctype%20html%3E%3Ctitle%3ELorrolix%3C/title%3E";

    internal static bool IsBootstrapAddress(string? address) => string.Equals(address, Address, StringComparison.Ordinal);
}
