using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Window;

public class ShellShortcutResolverReloadTests
{
    [Fact]
    public void F3FindsAndForcedReloadSkipsTheCache()
    {
        Assert.Equal(ShellAction.FindNext, ShellShortcutResolver.Resolve(0x72).Action);
        Assert.Equal(ShellAction.FindPrevious, ShellShortcutResolver.Resolve(0x72, shift: true).Action);
        Assert.Equal(ShellAction.Reload, ShellShortcutResolver.Resolve(0x74).Action);
        Assert.Equal(ShellAction.ReloadIgnoringCache, ShellShortcutResolver.Resolve(0x74, control: true).Action);
        Assert.Equal(ShellAction.ReloadIgnoringCache, ShellShortcutResolver.Resolve(0x52, control: true, shift: true).Action);
    }
}
