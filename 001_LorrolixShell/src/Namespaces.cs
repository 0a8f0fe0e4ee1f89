// Namespaces the MainWindow pieces name in their using lines. The pieces take nothing from them
// yet; each holds the one small type its name stands for.
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Input;
using CefSharp;
using CefSharp.Wpf.HwndHost;
using Lorrolix.Shell;

namespace Lorrolix.Shell.Translation
{
    /// <summary>The display name of a language the translation consent window offers.</summary>
    internal static class TranslationLanguages
    {
        internal static string? NameOf(string code) =>
            TranslationRequest.Languages.FirstOrDefault(language => language.Code == code)?.Name;
    }
}

namespace Lorrolix.Win32
{
    /// <summary>Readable text for a Win32 error code.</summary>
    internal static class Win32Error
    {
        internal static string Describe(int code) => new Win32Exception(code).Message;
    }
}

namespace Lorrolix.Shell.Input
{
    /// <summary>A key with its modifiers, written the way menus show shortcuts: "Ctrl+Shift+T".</summary>
    internal readonly record struct KeyChord(Key Key, ModifierKeys Modifiers)
    {
        public override string ToString() =>
            (Modifiers.HasFlag(ModifierKeys.Control) ? "Ctrl+" : "") + (Modifiers.HasFlag(ModifierKeys.Alt) ? "Alt+" : "")
            + (Modifiers.HasFlag(ModifierKeys.Shift) ? "Shift+" : "") + Key;
    }
}

namespace Lorrolix.Shell.IpcMessages
{
    /// <summary>Page messages the shell answers all carry a type under "lorrolix.".</summary>
    internal static class PageMessageType
    {
        internal const string Prefix = "lorrolix.";

        internal static bool IsShellMessage(string? type) => type?.StartsWith(Prefix, StringComparison.Ordinal) == true;
    }
}

namespace Lorrolix.Shell.DevTools
{
    /// <summary>Chromium's own developer-tools pages.</summary>
    internal static class DevToolsAddress
    {
        internal static bool IsDevTools(string? address) =>
            address?.StartsWith("devtools://", StringComparison.OrdinalIgnoreCase) == true;
    }
}

namespace Lorrolix.Shell.BrowserExperience
{
    /// <summary>The browser windows open in this process, oldest first.</summary>
    internal static class BrowserWindow
    {
        internal static IReadOnlyList<MainWindow> Open => Application.Current.Windows.OfType<MainWindow>().ToArray();
    }
}

namespace Lorrolix.Windows.Printing
{
    /// <summary>Asks a page to print itself, which opens Chromium's print preview.</summary>
    internal static class PagePrinter
    {
        internal static void Print(ChromiumWebBrowser browser) => browser.ExecuteScriptAsync("window.print();");
    }
}

namespace Lorrolix.Shell.Infrastructure
{
    /// <summary>Writes a file through a temporary sibling, so readers never see half a file.</summary>
    internal static class AtomicFile
    {
        internal static void WriteAllText(string path, string text)
        {
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, text);
            File.Move(temporary, path, overwrite: true);
        }
    }
}

namespace Lorrolix.Shell.Browsing
{
    /// <summary>An absolute http or https address.</summary>
    internal static class WebAddress
    {
        internal static bool IsHttp(string? address) =>
            Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https";
    }
}

namespace Lorrolix.Shell.Security
{
    /// <summary>Compares secrets in constant time, so timing tells nothing of where they differ.</summary>
    internal static class SecretText
    {
        internal static bool SameSecret(string first, string second) =>
            CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(first), Encoding.UTF8.GetBytes(second));
    }
}

namespace Lorrolix.Persistence
{
    /// <summary>Reads a small JSON file, or gives null when it is missing.</summary>
    internal static class JsonFile
    {
        internal static T? Read<T>(string path) =>
            File.Exists(path) ? System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : default;
    }
}
