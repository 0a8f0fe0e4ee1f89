/*
 * Shows the first-run choices, filled in from the current settings, and applies them only when
 * Done is pressed. Done adds the School and Personal profiles if that box is ticked, writes the
 * theme, search engine and login offer in one settings update, then finishes. Skip finishes
 * without touching settings. Finish records setup as complete with the skipped flag and closes the
 * window.
 */
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>
/// First-run setup of a profile: the look, the search engine, whether to offer saving logins, School
/// and Personal profiles, and importing bookmarks. Done or Skip marks setup complete, so it is not offered again.
/// </summary>
internal sealed class WelcomeSetupWindow : ProfileExperienceWindow
{
    /// <summary>
    /// The combo index maps back into this array, so the displayed order is the order the templates
    /// are looked up in.
    /// </summary>
    private static readonly (string Name, string Template)[] Engines =
    [
        ("Brave", NavigationRouter.DefaultSearchTemplate), ("DuckDuckGo", NavigationRouter.DuckDuckGoSearchTemplate),
        ("Google", NavigationRouter.GoogleSearchTemplate), ("Bing", NavigationRouter.BingSearchTemplate),
    ];
    private static readonly string[] Themes = ["charcoal", "black", "stone", "light"];

    internal WelcomeSetupWindow(MainWindow owner, SettingsStore settings, Action importBookmarks) : base(owner, "Welcome to Lorrolix")
    {
        Fields.Children.Add(Label("Welcome to Lorrolix", false));
        Fields.Children.Add(Label("Choose how Lorrolix looks and searches. Everything here can be changed later in Settings.", true));
        Fields.Children.Add(Label("Look", false));
        var theme = new ComboBox { ItemsSource = Themes, SelectedItem = ThemePalette.NormalizePreset(settings.Current.ThemePreset), Margin = new System.Windows.Thickness(0, 0, 0, 12) };
        Fields.Children.Add(theme);
        Fields.Children.Add(Label("Search with", false));
        var engine = new ComboBox { ItemsSource = Engines.Select(item => item.Name).ToArray(), Margin = new System.Windows.Thickness(0, 0, 0, 12),
            SelectedIndex = Math.Max(0, Array.FindIndex(Engines, item => item.Template == settings.Current.SearchEndpoint)) };
        Fields.Children.Add(engine);
        var logins = new CheckBox { Content = "Offer to save logins after I sign in", IsChecked = settings.Current.AskToSaveLogins };
        logins.SetResourceReference(ForegroundProperty, "ChromeText");
        Fields.Children.Add(logins);
        var profiles = new CheckBox { Content = "Add a School and a Personal profile" };
        profiles.SetResourceReference(ForegroundProperty, "ChromeText");
        Fields.Children.Add(profiles);
        Fields.Children.Add(MakeButton("Import bookmarks…", importBookmarks));
        var actions = new WrapPanel();
        actions.Children.Add(MakeButton("Done", () =>
        {
            if (profiles.IsChecked == true) ProfileCatalog.EnsureSchoolAndPersonal();
            // The with copy changes only these three fields and keeps every other setting as it
            // was.
            settings.Update(current => current with { ThemePreset = (string)theme.SelectedItem, SearchEndpoint = Engines[engine.SelectedIndex].Template, AskToSaveLogins = logins.IsChecked == true });
            Finish(false);
        }));
        actions.Children.Add(MakeButton("Skip", () => Finish(true)));
        Fields.Children.Add(actions);
        Fields.Children.Add(Status);
    }

    /// <summary>
    /// Within this class only Done and Skip call Finish, so closing the window any other way does
    /// not mark setup complete here.
    /// </summary>
    private void Finish(bool skipped)
    {
        BrowserSetupState.Complete(ProfilePaths.DataDirectory, skipped);
        Close();
    }
}
