/*
 * Translates fixed English UI text into the selected starter language, both in WPF windows and in
 * web pages. EnsureLoaded reads one optional JSON file per non-English language into a map keyed
 * by normalised English text. It also builds one shared reverse map from any translated string
 * back to its English source. T goes through that reverse map first, so text already shown in one
 * language can move to another language or back to English. InstallHooks runs TranslateTree on
 * windows as they load and TranslateItems on menus as they open, while PageScript hands the same
 * maps to a script that rewrites page text.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Lorrolix.Shell;

/// <summary>
/// Starter UI translations only. English is the canonical source text.
/// </summary>
internal static class UiText
{
    /// <summary>
    /// Stays null until EnsureLoaded publishes it, and its null check is the loaded flag. Keys are
    /// language codes, and each map goes from normalised English to the trimmed translation; "en"
    /// is always present and empty.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>>? dictionaries;
    private static readonly object gate = new();
    /// <summary>
    /// Maps translated text back to normalised English and is shared by all languages. When two
    /// languages use the same translated string, the first in Languages order keeps it.
    /// </summary>
    private static Dictionary<string, string> reverse = new(StringComparer.Ordinal);
    private static bool hooksInstalled;
    /// <summary>
    /// Set only stores codes found in Languages, so dictionaries![language] always has an entry.
    /// </summary>
    private static string language = "en";
    /// <summary>
    /// English must stay first, because EnsureLoaded skips the first entry and loads a file for
    /// each code after it.
    /// </summary>
    internal static readonly (string Code, string Name)[] Languages =
    [
        ("en", "English"), ("bs", "Bosanski"), ("de", "Deutsch"), ("es", "Español")
    ];
    internal static string Language => language;

    internal static bool IsSupported(string code) => Languages.Any(item => item.Code == code);

    private static void EnsureLoaded()
    {
        // The unlocked check is the fast path; the second check under gate makes sure only one
        // thread builds the maps.
        if (dictionaries != null)
        {
            return;
        }
        lock (gate)
        {
            if (dictionaries != null)
            {
                return;
            }
            var loaded = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal)
            { ["en"] = new(StringComparer.Ordinal) };
            var reverseMap = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var item in Languages.Skip(1))
            {
                var code = item.Code;
                var map = new Dictionary<string, string>(StringComparer.Ordinal);
                try
                {
                    // Files sit under the application base directory, for example
                    // Pages/lang/de.json. A missing file, or one of 2 MiB or more, leaves that
                    // language with an empty map, so T returns English.
                    var path = Path.Combine(AppContext.BaseDirectory, "Pages", "lang", code + ".json");
                    if (File.Exists(path) && new FileInfo(path).Length < 2 * 1024 * 1024)
                    {
                        var values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new();
                        foreach (var (english, translated) in values)
                        {
                            // Entries with a blank key or blank value are dropped rather than
                            // mapping text to nothing.
                            if (string.IsNullOrWhiteSpace(english) || string.IsNullOrWhiteSpace(translated))
                            {
                                continue;
                            }
                            // Keys are normalised so a file key such as "Open  source\n" matches
                            // "Open source" in the UI. A later duplicate key overwrites an earlier
                            // one.
                            map[Normalize(english)] = translated.Trim();
                            reverseMap.TryAdd(Normalize(translated), Normalize(english));
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
                {
                    // A corrupt optional language file must never disable the shell.
                    CrashLog.Write("Language file skipped: " + code, ex);
                }
                // Stored even when the file was skipped or failed, so every supported code has a
                // map and lookups never miss the language itself.
                loaded[code] = map;
            }
            // Publish only after both dictionaries and reverse lookups are complete.
            reverse = reverseMap;
            dictionaries = loaded;
        }
    }
    /// <summary>
    /// Splits on any whitespace, drops empty pieces and joins them with single spaces, so "  Open\n
    /// source " becomes "Open source" and whitespace-only text becomes "".
    /// </summary>
    private static string Normalize(string text) => string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    internal static string T(string text)
    {
        // Null or blank input comes back unchanged without loading any file.
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }
        EnsureLoaded();
        var normalized = Normalize(text);
        // If "Speichern" is the German entry for "Save", the reverse map turns "Speichern" into
        // "Save". Text that is not a known translation is used as it is.
        var canonical = reverse.TryGetValue(normalized, out var english) ? english : normalized;
        // Finds the English text in the current language's map. If there is no match, or the
        // language is English, known translations fall back to their English source and other text
        // is returned untouched, keeping its original spacing.
        return language != "en" && dictionaries![language].TryGetValue(canonical, out var translated)
            ? translated : (reverse.ContainsKey(normalized) ? canonical : text);
    }
    internal static bool Set(string code)
    {
        if (!IsSupported(code))
        {
            // Unknown codes fall back to English instead of failing.
            code = "en";
        }
        EnsureLoaded();
        // Returns true only when the language actually changes, so callers can skip work
        // otherwise.
        if (code == language)
        {
            return false;
        }
        language = code;
        return true;
    }
    /// <summary>
    /// The script updates window.__lorrolixI18n on each run, but installs the observer only once
    /// per page, so an existing observer picks up the new maps. tr returns null for text that is
    /// already translated, so the observer's own writes settle instead of looping.
    /// </summary>
    internal static string PageScript()
    {
        EnsureLoaded();
        // Only the current language's map is sent, but the reverse map covers every language, so
        // page text in any language can be re-translated. The script's norm collapses whitespace
        // in the same way as Normalize.
        var map = JsonSerializer.Serialize(dictionaries![language]);
        var rev = JsonSerializer.Serialize(reverse);
        // The script keeps a text node's leading and trailing whitespace, ignores text inside
        // SCRIPT, STYLE and TEXTAREA, and only rewrites the title, placeholder and aria-label
        // attributes and the document title.
        return "(function(map,reverse,lang){'use strict';const norm=s=>String(s).replace(/\\s+/g,' ').trim();"
            + "window.__lorrolixI18n={map,reverse,lang};document.documentElement.lang=lang;"
            + "const tr=s=>{const i=window.__lorrolixI18n,k=norm(s);if(!k)return null;const en=i.reverse[k]||k;const out=i.map[en]||en;return out===k?null:out;};"
            + "const text=n=>{const v=n.nodeValue,r=tr(v);if(r!=null)n.nodeValue=v.match(/^\\s*/)[0]+r+v.match(/\\s*$/)[0];};"
            + "const attrs=e=>{for(const a of ['title','placeholder','aria-label']){if(e.hasAttribute&&e.hasAttribute(a)){const r=tr(e.getAttribute(a));if(r!=null)e.setAttribute(a,r);}}};"
            + "const skip=n=>n&&/^(SCRIPT|STYLE|TEXTAREA)$/.test(n.nodeName);"
            + "const walk=root=>{if(!root)return;if(root.nodeType===3){if(!skip(root.parentNode))text(root);return;}if(root.nodeType===1)attrs(root);"
            + "if(root.nodeType!==1&&root.nodeType!==9&&root.nodeType!==11)return;const w=document.createTreeWalker(root,NodeFilter.SHOW_ELEMENT|NodeFilter.SHOW_TEXT);let n;while((n=w.nextNode())){if(n.nodeType===3){if(!skip(n.parentNode))text(n);}else attrs(n);}};"
            + "walk(document.documentElement);const t=tr(document.title);if(t!=null)document.title=t;"
            + "if(!window.__lorrolixI18nObserver){window.__lorrolixI18nObserver=new MutationObserver(ms=>{for(const m of ms){if(m.type==='characterData'){if(!skip(m.target.parentNode))text(m.target);}"
            + "else if(m.type==='attributes')attrs(m.target);else for(const n of m.addedNodes)walk(n);}});"
            + "window.__lorrolixI18nObserver.observe(document.documentElement,{subtree:true,childList:true,characterData:true,attributes:true,attributeFilter:['title','placeholder','aria-label']});}"
            + "})(" + map + "," + rev + "," + JsonSerializer.Serialize(language) + ");";
    }
    internal static void InstallHooks()
    {
        // Repeated calls do nothing. The class handlers apply to every instance of these types in
        // the application.
        if (hooksInstalled)
        {
            return;
        }
        hooksInstalled = true;
        // Menus are translated each time they open, which also covers items added after their
        // window loaded.
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent,
            new RoutedEventHandler((sender, _) => TranslateItems((ItemsControl)sender)));
        EventManager.RegisterClassHandler(typeof(MenuItem), MenuItem.SubmenuOpenedEvent,
            new RoutedEventHandler((sender, _) => TranslateItems((ItemsControl)sender)));
        EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.OpenedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                // Only plain string tooltip content is replaced; element content is left alone.
                if (sender is ToolTip toolTip && toolTip.Content is string text)
                {
                    toolTip.Content = T(text);
                }
            }));
        // Each window's whole tree is translated once that window has loaded.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => TranslateTree((DependencyObject)sender)));
    }
    private static void TranslateItems(ItemsControl menu)
    {
        foreach (var item in menu.Items)
        {
            // Items that are not HeaderedItemsControl, such as separators or plain data objects,
            // are skipped.
            if (item is not HeaderedItemsControl headered)
            {
                continue;
            }
            // Bound headers are left alone, since assigning a value would replace the binding.
            // Sub-items are only visited beneath a header that was a plain unbound string.
            if (headered.Header is string header && !BindingOperations.IsDataBound(headered, HeaderedItemsControl.HeaderProperty))
            {
                headered.Header = T(header);
                if (headered.Items.Count > 0)
                {
                    TranslateItems(headered);
                }
            }
        }
    }
    internal static void TranslateTree(DependencyObject root)
    {
        // A node can be reached through both the logical and the visual tree, and the visited set
        // handles it only once. The walk stops after 20000 distinct nodes.
        var visited = new HashSet<DependencyObject>();
        var pending = new Stack<DependencyObject>();
        pending.Push(root);
        while (pending.Count > 0 && visited.Count < 20000)
        {
            var node = pending.Pop();
            if (!visited.Add(node))
            {
                continue;
            }
            // A TextBlock with more than one inline is skipped because setting Text would replace
            // all of its inlines.
            if (node is TextBlock text && !BindingOperations.IsDataBound(text, TextBlock.TextProperty)
                && text.Inlines.Count <= 1 && !string.IsNullOrWhiteSpace(text.Text))
            {
                var translated = T(text.Text);
                // Text is only written when the translation differs.
                if (translated != text.Text)
                {
                    text.Text = translated;
                }
            }
            else if (node is HeaderedItemsControl headered
                && headered.Header is string header
                && !BindingOperations.IsDataBound(headered, HeaderedItemsControl.HeaderProperty))
            {
                // Ribbon, sidebar and menu section headers are not TextBlock instances,
                // so translating only rendered TextBlocks missed navigation text.
                headered.Header = T(header);
            }
            else if (node is ContentControl content && !BindingOperations.IsDataBound(content, ContentControl.ContentProperty)
                && content.Content is string contentText
                && content is not Window && content is not ToolTip)
            {
                content.Content = T(contentText);
            }
            if (node is FrameworkElement element && element.ToolTip is string tip)
            {
                element.ToolTip = T(tip);
            }
            if (node is FrameworkElement accessible)
            {
                // Unbound accessible names are translated so screen readers get the same language
                // as the visible text.
                var name = AutomationProperties.GetName(accessible);
                if (!string.IsNullOrEmpty(name) && !BindingOperations.IsDataBound(accessible, AutomationProperties.NameProperty))
                {
                    var translated = T(name);
                    if (translated != name)
                    {
                        AutomationProperties.SetName(accessible, translated);
                    }
                }
            }
            // Logical children are pushed alongside visual ones, so content reachable only one way
            // is still covered.
            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
            {
                pending.Push(child);
            }
            // VisualTreeHelper only accepts Visual or Visual3D nodes, so other nodes from the
            // logical tree are not queried.
            if (node is Visual or System.Windows.Media.Media3D.Visual3D)
            {
                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                {
                    pending.Push(VisualTreeHelper.GetChild(node, i));
                }
            }
        }
    }
}
