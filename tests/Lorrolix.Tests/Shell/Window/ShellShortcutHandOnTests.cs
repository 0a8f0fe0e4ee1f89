/*
 * Checks that ShellShortcutResolver turns a key code plus Control and Shift flags into the shell
 * action to hand on, asserting one combination per line.
 */
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Window;

public class ShellShortcutHandOnTests
{
    [Fact]
    public void ReaderMatchAndPaneKeysResolveToTheActionsTheShellHandsOn()
    {
        Assert.Equal(ShellAction.Readability, ShellShortcutResolver.Resolve(0x52, control: true, shift: true).Action);
        // The same key code gives Readability with Control and Reload without it, so modifiers
        // must be compared, not ignored.
        Assert.Equal(ShellAction.Readability, ShellShortcutResolver.Resolve(0x74, control: true).Action);
        Assert.Equal(ShellAction.Reload, ShellShortcutResolver.Resolve(0x74).Action);
        Assert.Equal(ShellAction.NextMatch, ShellShortcutResolver.Resolve(0x72).Action);
        // Adding Shift reverses the direction, from NextMatch to PreviousMatch.
        Assert.Equal(ShellAction.PreviousMatch, ShellShortcutResolver.Resolve(0x72, shift: true).Action);
        Assert.Equal(ShellAction.FocusPreviousPane, ShellShortcutResolver.Resolve(0x75, shift: true).Action);
    }
}
