using System.Text.RegularExpressions;
using Xunit;

namespace Lorrolix.Tests.Shell.Pages;

// research.html posts its prefix + type through send(type) and its row buttons. Each type must be named in
// the shell sources the build compiles: not in a file LorrolixShell.csproj removes, not in an #if block.
public class ResearchPageTests
{
    [Fact]
    public void EachTypeTheResearchPagePostsHasAHandlerInTheBuiltShell()
    {
        string page = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Pages", "research.html"));
        string prefix = Regex.Match(page, @"PostMessage\(\{ type: '([\w.]+)' \+ type").Groups[1].Value;
        string[] types = Regex.Matches(page, @"(?:send\(|\['[^']+', )'([\w-]+)'").Select(m => prefix + m.Groups[1].Value).Distinct().ToArray();
        Assert.Contains("lorrolix.research.get", types);
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Lorrolix.slnx"))) root = Path.GetDirectoryName(root)!;
        string shell = Path.Combine(root, "001_LorrolixShell");
        var removed = Regex.Matches(File.ReadAllText(Path.Combine(shell, "LorrolixShell.csproj")), "<Compile Remove=\"([^\"]+)\"")
            .Select(m => Path.GetFullPath(Path.Combine(shell, m.Groups[1].Value))).ToHashSet();
        string built = string.Concat(Directory.GetFiles(Path.Combine(shell, "src"), "*.cs", SearchOption.AllDirectories)
            .Where(file => !removed.Contains(Path.GetFullPath(file)))
            .Select(file => Regex.Replace(File.ReadAllText(file), @"^\s*#if\b.*?^\s*#endif", "", RegexOptions.Singleline | RegexOptions.Multiline)));
        foreach (string type in types)
            Assert.True(built.Contains('"' + type + '"'), $"no built handler for {type}");
    }
}
