using System.Text.RegularExpressions;
using Xunit;

namespace Lorrolix.Tests.Shell.Window;

// The programs' .cs and .xaml files are read as text. Every key asked for by name, in code (FindResource,
// TryFindResource, Resources["…"], SetResourceReference) or in XAML ({StaticResource …}, {DynamicResource …}),
// must be an x:Key of that program or be set in its code: ["…"] = …, or the palette names the shell sets in a loop.
// System keys ({x:Static SystemColors…}) and keys held in variables are not names, so they are not checked.
public class ResourceKeysTests
{
    [Fact]
    public void EachKeyAskedForIsDefinedInItsProgram()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Lorrolix.slnx"))) root = Path.GetDirectoryName(root)!;
        var missing = new List<string>();
        foreach (string program in new[] { "001_LorrolixShell", "002_Lorrolix", "003_QuaraVik" })
        {
            string text = string.Join("\n", Directory.GetFiles(Path.Combine(root, program), "*", SearchOption.AllDirectories)
                .Where(file => file.EndsWith(".cs") || file.EndsWith(".xaml"))
                .Where(file => !Path.GetRelativePath(root, file).Split(Path.DirectorySeparatorChar).Intersect(["bin", "obj"]).Any())
                .Select(File.ReadAllText));
            var defined = Keys(text, @"x:Key=""\w+""|\[""\w+""\] =|string\[\] names =[^;]*");
            missing.AddRange(Keys(text, @"(?:FindResource\(|Resources\[)""\w+""|SetResourceReference\([^;]*|\{(?:Static|Dynamic)Resource \w+\}")
                .Except(defined).Select(key => program + ": " + key));
        }
        Assert.Empty(missing);
    }

    static HashSet<string> Keys(string text, string pattern) => Regex.Matches(text, pattern)
        .SelectMany(match => Regex.Matches(match.Value, @"""(\w+)""|Resource (\w+)\}"))
        .Select(key => key.Groups[1].Value + key.Groups[2].Value).ToHashSet();
}
