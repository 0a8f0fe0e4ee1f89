/*
 * Builds the Themes menu whenever it opens: four preset rows that write themePreset to settings,
 * with the current preset checked. When the internal.themes plugin is trusted, it also adds a Mods
 * and plugins row and an Updates submenu.
 */
using CefSharp;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Markup;
using CefSharp.Wpf.HwndHost;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Collections.Concurrent;
using System.Text.Json;

namespace Lorrolix.Shell
{
public partial class MainWindow : IPageNotesController
{
	public async void Menu_Themes(object s, RoutedEventArgs e)
	{
		// SubmenuOpened bubbles, so the Updates submenu opening must not rebuild this menu under it.
		if (e.Source != s) return;
		var item = (MenuItem)s;
		var canCustomize = await services.Plugins.IsTrustedAsync("internal.themes");
		// A trusted menu is cleared and rebuilt on every opening. Otherwise items are cleared only
		// when the sole child is a Grid, so a menu already built without trust is kept.
		if (canCustomize) item.Items.Clear(); else if (item.Items.Count == 1 && item.Items[0] is Grid) item.Items.Clear();
		// Any remaining items mean the menu is already built, so rows are not added twice.
		if (item.Items.Count != 0) return;
		void choose(MenuItem themes)
		{
			foreach (var (key, label) in new[] { ("light", "Light"), ("charcoal", "Charcoal"), ("black", "Black"), ("stone", "Stone") })
				Row(themes, label, "theme", "", () => { settings.Update("themePreset", key); }, canCustomize).IsChecked = settings.Current.ThemePreset == key;
		}
		void updates(MenuItem sub)
		{
			Row(sub, "Automatic updates", "update", "", OpenBrowserUpdates, true);
			Row(sub, "What's new in " + ReleaseInfo.Short, "notes", NewTags.IsNew(settings, "log") ? UiText.T("New") : "", ShowReleaseLog, true);
			Row(sub, "Updates and release notes", "notes", "", () => OpenSettingsTab("updates"), true);
		}
		choose(item);
		if (canCustomize)
		{
			Row(item, "Mods and plugins", "ticket", "", () => OpenModsManager(), true);
			var sub = new MenuItem { Background = item.Background, Foreground = item.Foreground, Header = UiText.T("Updates"), Icon = MenuIcon("update") };
			updates(sub);
			item.Items.Add(sub);
		}
	}
}
}
