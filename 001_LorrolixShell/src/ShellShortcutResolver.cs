/*
 * Maps a Win32 virtual-key code plus modifier flags to a shell action by testing modifier groups
 * in a fixed order, so the first matching branch wins and default means no match. Windows-key
 * combinations are dropped first, then the Alt groups, the reload keys, unmodified and Shift keys,
 * and finally Control combinations.
 */
namespace Lorrolix.Shell;

/// <summary>A resolved shell command and the tab number it targets.</summary>
public readonly record struct ShellShortcut(ShellAction Action, int TabNumber = 0)
{
    /// <summary>
    /// Only zoom steps and tab cycling report true, marking them as the actions acceptable on key
    /// auto-repeat.
    /// </summary>
    public bool AllowsRepeat => Action is ShellAction.ZoomIn or ShellAction.ZoomOut or ShellAction.NextTab or ShellAction.PreviousTab;
}

/// <summary>Resolves Win32 keystrokes in the shell's priority order.</summary>
public static class ShellShortcutResolver
{
    /// <param name="virtualKey">Win32 virtual-key code of the pressed key.</param>
    /// <param name="escapeAvailable">Whether Escape may be handled by the shell.</param>
    public static ShellShortcut Resolve(int virtualKey,
        bool control = false, bool shift = false, bool alt = false, bool windows = false, bool escapeAvailable = false)
    {
        if (windows) return default;
        if (alt && !control)
        {
            if (shift) return virtualKey == 0x4E ? new(ShellAction.SplitView) : virtualKey == 0x54 ? new(ShellAction.FocusToolbar) : default;
            return virtualKey switch
            {
                0x24 => new(ShellAction.GoHome),
                0x45 or 0x46 => new(ShellAction.OpenMenu),
                0x44 => new(ShellAction.FocusAddress),
                0x20 => new(ShellAction.SystemMenu),
                _ => default,
            };
        }
        // Ctrl+Alt combinations match no shortcut.
        if (alt) return default;
        // F5 is checked before the Control branch: bare F5 reloads, while Ctrl+F5 or Shift+F5
        // choose Readability, the same split as Ctrl+R and Ctrl+Shift+R below.
        if (virtualKey == 0x74) return new((control || shift) ? ShellAction.Readability : ShellAction.Reload);
        if (control && virtualKey == 0x52) return new(shift ? ShellAction.Readability : ShellAction.Reload);
        if (!control)
        {
            if (shift && virtualKey == 0x1B) return new(ShellAction.Performance);
            if (virtualKey == 0x72) return new(shift ? ShellAction.PreviousMatch : ShellAction.NextMatch);
            if (virtualKey == 0x75) return new(shift ? ShellAction.FocusPreviousPane : ShellAction.FocusNextPane);
            // Any other Shift-only key ends here, so Shift never reaches the F10, Escape or F11
            // cases.
            if (shift) return default;
            switch (virtualKey)
            {
                case 0x79: return new(ShellAction.FocusToolbar);
                // Plain Escape is claimed only when the caller says the shell may handle it;
                // otherwise it falls to the default.
                case 0x1B when escapeAvailable: return new(ShellAction.Escape);
                case 0x7A: return new(ShellAction.ToggleFullscreen);
                default: return default;
            }
        }
        if (virtualKey == 0x09) return new(shift ? ShellAction.PreviousTab : ShellAction.NextTab);
        // Zoom keys are tested before the Shift branch, so Ctrl+Shift with the same keys still
        // zooms; both the numeric-keypad and main-row codes are accepted.
        if (virtualKey is 0x6B or 0xBB) return new(ShellAction.ZoomIn);
        if (virtualKey is 0x6D or 0xBD) return new(ShellAction.ZoomOut);
        if (virtualKey is 0x30 or 0x60) return new(ShellAction.ZoomReset);
        if (shift)
        {
            return virtualKey switch
            {
                0x50 => new(ShellAction.NewPrivateTab),
                0x4E => new(ShellAction.NewPrivateWindow),
                0x41 => new(ShellAction.SearchTabs),
                0x54 => new(ShellAction.ReopenClosedTab),
                0x4C => new(ShellAction.UnifiedLibrary),
                0x53 => new(ShellAction.Screenshot),
                0x4D => new(ShellAction.Profiles),
                0x44 => new(ShellAction.BookmarkAllTabs),
                _ => default,
            };
        }
        // Codes 0x31 to 0x39 are the top-row digits; subtracting 0x30 gives the tab number, so
        // Ctrl+3 (0x33) selects tab 3.
        if (virtualKey is >= 0x31 and <= 0x39) return new(ShellAction.SelectNumberedTab, virtualKey - 0x30);
        return virtualKey switch
        {
            0x54 => new(ShellAction.NewTab),
            0x4E => new(ShellAction.NewWindow),
            0x57 or 0x73 => new(ShellAction.CloseTab),
            0x44 => new(ShellAction.BookmarkPage),
            0x45 or 0x4C => new(ShellAction.FocusAddress),
            0x4A => new(ShellAction.Downloads),
            0x46 => new(ShellAction.Find),
            0x4B => new(ShellAction.CommandPalette),
            0x22 => new(ShellAction.NextTab),
            0x21 => new(ShellAction.PreviousTab),
            _ => default,
        };
    }

    /// <summary>Whether the keystroke is a Chromium window shortcut.</summary>
    public static bool IsChromiumWindowShortcut(int virtualKey, bool control = false, bool shift = false, bool alt = false)
    {
        // Requires Control without Alt, then matches a fixed set of codes for Ctrl+Shift and
        // another for Ctrl alone, independently of Resolve.
        if (!control || alt) return false;
        if (shift) return virtualKey is 0x2E or 0x42 or 0x4F;
        return virtualKey is 0x48 or 0x55;
    }
}
