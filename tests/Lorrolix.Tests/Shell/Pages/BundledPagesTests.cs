using System.Text.RegularExpressions;
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Pages;

// The pages the shell ships in Pages/ are read as text from the test's output. A group "prefix: a b"
// lists message types the shell handles from the page: the script holds each whole, or the quoted
// prefix and the action as a quoted string or an <option>. A group "object= f g" lists the
// functions the shell calls on window.object.
public class BundledPagesTests
{
    static readonly (string Page, string[] Groups)[] Pages =
    [
        ("start.html", [
            "lorrolix.: presentation.ready preferences navigate home.shield home.suggestions.request home.suggestions.submit home.suggestions.cancel shortcut.icon shortcut.icon.cancel",
            "shortcuts.: read rendered cancel abort reset folder.pin save folders.save homepage.edit.open appearance.open folder.appearance.open library.manage pick rebuild reuse",
            "mods.: cancel save reload update preset.save preset.export preset.remove preset.import sidebar.reset cleanup sound clock.export import",
            "lorrolixPresentation= reveal",
            "lorrolixDashboard= receiveHomeSuggestions dismissHomeSuggestions updateStats updatePreferences publishPreferences requestNativeShortcuts dismissPanels setActive setShortcutOwner setShortcutPower setShortcutModal openHomepageCustomization",
            "lorrolixModsEditor= receive applySaved status close snapshot receiveWidgetLayout returnFolder selectItem",
            ": presentation-veil"]),
        ("private.html", ["lorrolix.: presentation.ready private.search", "lorrolixPresentation= reveal", "lorrolixPrivate= applyPreferences", ": presentation-veil"]),
        ("settings.html", [
            "lorrolix.: presentation.ready",
            "lorrolix.settings.: get set clear tools.open updates.get updates.check updates.cancel updates.artifact reminders.open calculator.open recovery.open music.external customization.open mods.open media.open panels.open homepage.open shield.refresh " +
            "pagenotes.open pagenotes.clear study.open study.clear extensions.store extensions.install extensions.manage history.section history.enable history.unlock history.change history.disable history.lock history.reset history.clear history.remove history.open " +
            "taskbar.add taskbar.edit taskbar.recover taskbar.clear taskbar.remove taskbar.restore taskbar.up taskbar.down logins.add logins.import logins.clear logins.update logins.open logins.remove cards.open cards.way.add cards.way.remove cards.code.remove cards.destroy " +
            "profiles.open profiles.picture profiles.picture.reset profiles.create profiles.rename profiles.delete profiles.unlock profiles.lock profiles.pin profiles.pin.remove profiles.managepin profiles.managepin.remove profiles.startup profiles.limit profiles.sites",
            "lorrolixPresentation= reveal",
            "lorrolixSettings= receive showSection receiveUpdates",
            ": presentation-veil settings-search history taskbar updates hunting general logins shield manage performance look mods profiles payments extensions study about companion"]),
        ("reader.html", ["lorrolix.reader.: ready original", "lorrolixReader= render"]),
        ("error.html", ["lorrolix.: navigation.retry"]),
        ("research.html", ["lorrolix.research.: get leave lock unlock lock-change retention clear clear-old open branch save export delete", "lorrolixResearch= receive"]),
        ("hunting.html", [
            "lorrolix.hunting.: ready prompt hunt background chats changechat resumechat newchat level set addset default permission remove backup quick models read",
            "lorrolixHunting= receive"]),
        ("factcheck.html", []),
        ("engines.html", [])
    ];

    [Fact]
    public void EachPageSendsWhatTheShellHandlesAndDefinesWhatItCalls()
    {
        foreach (var (page, groups) in Pages)
        {
            string text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Pages", page));
            foreach (string group in groups)
            {
                string[] words = group.Split(' ');
                string head = words[0][..^1];
                bool functions = words[0].EndsWith('=');
                if (functions)
                    Assert.Contains("window." + head + " = {", text);
                foreach (string name in words[1..])
                {
                    bool found = functions
                        ? Regex.IsMatch(text, $@"\b{name}\([^)]*\) \{{")
                        : Regex.IsMatch(text, $"['\"]{Regex.Escape(head + name)}['\"]")
                          || (head.Length == 0 || Regex.IsMatch(text, $"['\"]{Regex.Escape(head)}['\"]"))
                          && Regex.IsMatch(text, $"['\">]{Regex.Escape(name)}['\"<\r\n]");
                    Assert.True(found, $"{page} lacks {head}{(functions ? "." : "")}{name}");
                }
            }
        }
    }

    // A fragment change counts as an address change, which drops the settings document.
    [Fact]
    public void SettingsSwitchesSectionsInPlaceAndOffersWhatProfileRulesAccept()
    {
        string text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Pages", "settings.html"));
        Assert.DoesNotMatch(@"location\.hash\s*=[^=]|href:", text);
        Assert.Equal(ProfileRules.Ask, Regex.Match(text, @"'profiles\.startup', null, '(\w+)'").Groups[1].Value);
        Assert.Contains(Regex.Match(text, @"e\.g\. (\w+)=off").Groups[1].Value, ProfileRules.Limits);
    }

    [Fact]
    public void StartPageReadsTheWallpaperWeatherSkyCoversAndClockFaceTheShellSends()
    {
        string text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Pages", "start.html"));
        foreach (string field in new[] { "mods.backgroundKind", "mods.backgroundUrl", "mods.backgroundGifUrl", ".weather", ".homeSky", ".dayNight",
                     "s.clockFace", ".assetId", ".coverUrl" })
            Assert.Contains(field, text);
    }
}
