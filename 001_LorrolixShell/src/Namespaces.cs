// Namespaces the MainWindow pieces name in their using lines. The pieces take nothing from them
// yet; some hold the one small type their name stands for, the others stay empty.
using System.ComponentModel;
using System.IO;
using System.Windows;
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
}

namespace Lorrolix.Shell.IpcMessages
{
}

namespace Lorrolix.Shell.DevTools
{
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
}

namespace Lorrolix.Shell.Security
{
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
