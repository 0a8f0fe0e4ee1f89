using System.Text.RegularExpressions;
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Pages;

// The pages in Pages/ and the shell's built C# sources (no file LorrolixShell.csproj removes, no #if block) are read as text.
public class BundledPagesTests
{
    static readonly string[] Pages = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Pages"), "*.html");
    static readonly Dictionary<string, string> Shell = BuiltShellSources();
    static readonly string AllShell = string.Concat(Shell.Values);

    static Dictionary<string, string> BuiltShellSources()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Lorrolix.slnx"))) root = Path.GetDirectoryName(root)!;
        string shell = Path.Combine(root, "001_LorrolixShell");
        var removed = Words(File.ReadAllText(Path.Combine(shell, "LorrolixShell.csproj")), "<Compile Remove=\"([^\"]+)\"")
            .Select(file => Path.GetFullPath(Path.Combine(shell, file))).ToHashSet();
        return Directory.GetFiles(Path.Combine(shell, "src"), "*.cs", SearchOption.AllDirectories).Where(file => !removed.Contains(Path.GetFullPath(file)))
            .ToDictionary(file => file, file => Regex.Replace(File.ReadAllText(file), @"^\s*#if\b.*?^\s*#endif", "", RegexOptions.Singleline | RegexOptions.Multiline));
    }

    static IEnumerable<string> Words(string text, string pattern) => Regex.Matches(text, pattern).Select(match => match.Groups[1].Value);

    // A send helper posts 'prefix' + its first parameter through CefSharp.PostMessage or an earlier helper. Its types are
    // the quoted words, data-* values and <select> options it is called with, and for the first helper the type in each
    // ['Label', 'type', ...] row of buttons.
    static IEnumerable<string> PostedTypes(string page)
    {
        var helpers = new List<(string Name, string Prefix)> { ("CefSharp.PostMessage", "") };
        foreach (Match call in Regex.Matches(page, @"([\w.]+)\((?:\{ type: )?'([\w.]+)' \+ (\w+)"))
        {
            Match helper = Regex.Matches(page[..call.Index], @"(?:const|function) (\w+)(?: = |)\(?(\w+)[\w, ]*\)? (?:=>|\{)").Last();
            if (helper.Groups[2].Value == call.Groups[3].Value)
                helpers.Add((helper.Groups[1].Value, helpers.Single(known => known.Name == call.Groups[1].Value).Prefix + call.Groups[2].Value));
        }
        var types = Words(page, @"PostMessage\(\{ type: '([\w.-]+)'(?! \+)").ToList();
        foreach (var (name, prefix) in helpers.Skip(1))
            types.AddRange(Words(page, $@"\b{name}\('([\w.-]+)'(?! \+)")
                .Concat(Words(page, $@"\b{name}\(\w+\.dataset\.(\w+)").SelectMany(data => Words(page, $@"data-{data}=""([\w.-]+)""")))
                .Concat(Words(page, $@"\b{name}\(\$\('([\w-]+)'\)\.value").SelectMany(select =>
                    Words(Regex.Match(page, $@"<select id=""{select}"">[\s\S]*?</select>").Value, @"<option>([\w.-]+)")))
                .Concat(name == helpers[1].Name ? Words(page, @"\['[A-Z][^']*', '([\w.-]+)'") : [])
                .Select(type => prefix + type));
        return types.Distinct();
    }

    // A route hands on what starts with a prefix (StartsWith("p.") or text["p.".Length..]) to its own file, to the
    // methods called in its statement, or in the block its if opens, and to the classes its file makes. A type is
    // handled where it is compared whole (by case, is, or, == or an accept list's !=), or where the rest after a
    // route's prefix is compared, in the route's reach or a further route's there.
    static readonly (string File, string Prefix, string[] Scope)[] Routes =
        Shell.SelectMany(file => Regex.Matches(file.Value, @"(?:StartsWith\(|\[)""([\w.]+\.)""").Select(route => Route(file.Key, route))).ToArray();

    static (string, string, string[]) Route(string file, Match route)
    {
        string text = Shell[file];
        int start = text.LastIndexOfAny([';', '{', '}'], route.Index) + 1, end = text.IndexOf(';', route.Index), open = text.IndexOf('{', route.Index);
        if (open >= 0 && open < end)
            for (int depth = 0; (depth += text[open] == '{' ? 1 : text[open] == '}' ? -1 : 0) > 0; open++) end = open + 1;
        var called = Words(text[start..end], @"(\w+)\(").ToHashSet();
        var made = Words(text, @"new (\w+) \{").ToHashSet();
        return (file, route.Groups[1].Value, Shell.Keys.Where(other => other == file
            || called.Any(method => Regex.IsMatch(Shell[other], $@"(?:private|internal|public)[\w<>?\s]* {method}\("))
            || made.Any(type => Regex.IsMatch(Shell[other], $@"\bclass {type}\b"))).ToArray());
    }

    static bool Compared(IEnumerable<string> files, string value) =>
        files.Any(file => Regex.IsMatch(Shell[file], $@"(?:case |[=!]= |is \(?|is not \(|or )""{Regex.Escape(value)}"""));

    static bool Handled(string type) => Compared(Shell.Keys, type) || Routes.Any(route => type.StartsWith(route.Prefix)
        && Routes.Where(inner => route.Scope.Contains(inner.File) && type[route.Prefix.Length..].StartsWith(inner.Prefix))
            .Select(inner => inner.Scope).Append(route.Scope).Any(scope => Compared(scope, type[route.Prefix.Length..])));

    [Fact]
    public void EachTypeAPagePostsIsComparedByNameInTheBuiltShell()
    {
        foreach (string page in Pages)
        {
            string text = File.ReadAllText(page);
            var types = PostedTypes(text).ToArray();
            Assert.Equal(text.Contains("CefSharp.PostMessage"), types.Length > 0);
            foreach (string type in types)
                Assert.True(Handled(type), $"{Path.GetFileName(page)} posts {type}, which no built handler compares");
        }
    }

    [Fact]
    public void EachPageDefinesWhatTheShellCallsOnIt()
    {
        string[] pages = Pages.Select(File.ReadAllText).ToArray();
        // SendDashboardCommand(tab, "publishPreferences") fills in the function its script calls.
        var calls = Regex.Matches(AllShell, @"\b(lorrolix[A-Z]\w*)\??\.(\w+)\(").Select(call => (Object: call.Groups[1].Value, Function: call.Groups[2].Value))
            .Concat(Regex.Matches(AllShell, @"void (\w+)\([^)]*\)\s*\{[^}]*?\b(lorrolix[A-Z]\w*)\??\.\{\w+\}\(").SelectMany(helper =>
                Words(AllShell, $@"\b{helper.Groups[1].Value}\(\w+, ""(\w+)""").Select(function => (Object: helper.Groups[2].Value, Function: function))));
        foreach (var (name, function) in calls.Distinct())
        {
            string[] definitions = pages.Select(page => Regex.Match(page, $@"window\.{name} = \{{[\s\S]*?\n\}}(?: \}})?;").Value).Where(found => found.Length > 0).ToArray();
            Assert.True(definitions.Length > 0 && definitions.All(found => Regex.IsMatch(found, $@"\b{function}\([^)]*\) \{{")), $"a page lacks {name}.{function}");
        }
        // Elements the shell's scripts look up by id (unless the script makes them), and the sections it opens by name.
        foreach (string id in Words(AllShell, @"getElementById\('([\w-]+)'\)").Where(id => !AllShell.Contains($".id = '{id}'")))
            Assert.True(pages.Any(page => page.Contains($"id=\"{id}\"")), $"no page has #{id}");
        foreach (string section in Words(Regex.Match(AllShell, @"bool IsSettingsSection[\s\S]*?return").Value, @"case ""(\w+)"":"))
            Assert.Contains($"'{section}'", Regex.Match(pages.Single(page => page.Contains("<title>Settings</title>")), @"const names = \[[^\]]*\]").Value);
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
