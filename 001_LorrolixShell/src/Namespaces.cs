// Namespaces the MainWindow pieces name in their using lines. The pieces take nothing from them but
// the one type MainWindow.ShortcutMessagesAndClosures.cs names in a using alias.
namespace Lorrolix.Shell.Translation
{
}

namespace Lorrolix.Win32
{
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
    internal static class BrowserWindow
    {
    }
}

namespace Lorrolix.Windows.Printing
{
}

namespace Lorrolix.Shell.Infrastructure
{
}

namespace Lorrolix.Shell.Browsing
{
}

namespace Lorrolix.Shell.Security
{
}
