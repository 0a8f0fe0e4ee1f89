/*
 * Checks that ShellShortcutResolver maps a key code and a set of modifiers to an action, and gives
 * default when nothing is bound.
 */
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Address;

public class ShellShortcutResolverTests
{
    [Fact]
    public void ResolvesChordsByModifier()
    {
        // Key 0x33 with Control selects numbered tab 3, which is carried as the shortcut's
        // argument.
        Assert.Equal(new ShellShortcut(ShellAction.SelectNumberedTab, 3), ShellShortcutResolver.Resolve(0x33, control: true));
        Assert.Equal(ShellAction.ReopenClosedTab, ShellShortcutResolver.Resolve(0x54, control: true, shift: true).Action);
        Assert.Equal(ShellAction.GoHome, ShellShortcutResolver.Resolve(0x24, alt: true).Action);
        // The same key that reopens a tab with Control and Shift resolves to nothing once Windows
        // is also held.
        Assert.Equal(default, ShellShortcutResolver.Resolve(0x54, control: true, windows: true));
        // Key 0x1B maps to Escape only when escapeAvailable is true.
        Assert.Equal(default, ShellShortcutResolver.Resolve(0x1B));
        Assert.Equal(ShellAction.Escape, ShellShortcutResolver.Resolve(0x1B, escapeAvailable: true).Action);
    }
}
