namespace Lorrolix.Shell;

/// <summary>
/// None is zero, so it is the default. Other members keep their numbers only while the order is
/// unchanged.
/// </summary>
public enum ShellAction
{
    None,
    ToggleFullscreen,
    Escape,
    NewTab,
    NewPrivateTab,
    NewWindow,
    NewPrivateWindow,
    CloseTab,
    ReopenClosedTab,
    Find,
    FindNext,
    FindPrevious,
    ZoomIn,
    ZoomOut,
    ZoomReset,
    FocusAddress,
    SearchTabs,
    Downloads,
    Performance,
    CommandPalette,
    UnifiedLibrary,
    Reload,
    ReloadIgnoringCache,
    NextTab,
    PreviousTab,
    SelectNumberedTab,
    Screenshot,
    GoHome,
    OpenMenu,
    FocusToolbar,
    CycleFocus,
    CycleFocusBack,
    Profiles,
    SplitView,
    BookmarkPage,
    BookmarkAllTabs,
    SystemMenu,
}
