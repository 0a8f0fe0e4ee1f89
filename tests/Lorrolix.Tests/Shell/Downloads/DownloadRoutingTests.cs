/*
 * Tests DownloadRuleStore, which routes a download to a rule's folder by site origin, extension
 * and type, and names the file from the rule's template. The tests follow the same flow as the
 * app: the initiating page is captured, Replace installs the rule table at the store's current
 * Generation, and Resolve or DryRun picks a destination or a fallback message for the save dialog.
 * Template and rule validation, generated names and the cases where initiator captures are dropped
 * are checked as well.
 */
using System.IO;
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Downloads;

public class DownloadRoutingTests
{
    /// <summary>
    /// One temp folder serves every rule in the class, and the expected destinations below are
    /// built from it.
    /// </summary>
    private static readonly string Folder = Directory.CreateTempSubdirectory("routed-").FullName;

    /// <summary>
    /// The empty MimeType does not exclude application/pdf, as the dry run below shows.
    /// </summary>
    private static DownloadRule Rule(string origin, string extension = ".pdf", string template = "{name}", string? folder = null, bool enabled = true) =>
        new(Guid.NewGuid().ToString("N"), enabled, origin, extension, "", folder ?? Folder, template);

    private static DownloadCandidate Candidate(string? origin, string name = "notes.pdf", string? profile = "Ana", bool isPrivate = false) =>
        new(origin, "application/pdf", name, profile, isPrivate);

    [Fact]
    public void ARuleSendsASiteDownloadToItsFolderUntilItIsRemoved()
    {
        // Called in the order of the request handler (initiator), the rules dialog (Replace) and the download handler.
        var rules = new DownloadRuleStore();
        var rule = Rule("https://school.example", template: "{profile} {name}");
        // Replace takes the whole new table together with the Generation just read.
        rules.Replace([.. rules.List(), rule], rules.Generation);
        rules.ObserveInitiator(7, "https://cdn.example/f/1", "https://school.example/class/notes");
        // The capture made for f/1 is found through the earlier address passed third, even though
        // the download now comes from f/2, and it yields the school origin.
        var candidate = new DownloadCandidate(rules.TakeInitiator(7, "https://cdn.example/f/2", "https://cdn.example/f/1"),
            "application/pdf", "notes.pdf", ProfilePaths.CurrentDisplayName, false);
        var first = rules.Resolve(candidate);
        // Resolving the same candidate again puts " (1)" before the extension and reports that the
        // existing file was kept.
        var second = rules.Resolve(candidate);
        var name = ProfilePaths.CurrentDisplayName + " notes";
        Assert.Equal((Path.Combine(Folder, name + ".pdf"), Path.Combine(Folder, name + " (1).pdf")), (first.Path, second.Path));
        Assert.Contains("existing file kept", second.Message);
        rules.Replace(rules.List().Where(r => r.Id != rule.Id).ToArray(), rules.Generation);
        // With the rule removed, no path is given and the save dialog is asked for.
        Assert.Equal<(string?, string)>((null, "Choose location: no matching download rule."), (rules.Resolve(candidate).Path, rules.Resolve(candidate).Message));
    }

    [Fact]
    public void TheStoreRefusesBadRulesTemplatesAndDuplicateIds()
    {
        var rules = new DownloadRuleStore();
        // A valid template uses only known placeholders in balanced braces, has no path separator
        // and is not empty.
        Assert.Equal((true, false, false, false, false), (DownloadRuleStore.ValidTemplate("{date}-{name}{ext}"), DownloadRuleStore.ValidTemplate("{nam}"),
            DownloadRuleStore.ValidTemplate("{name}}"), DownloadRuleStore.ValidTemplate("a/{name}"), DownloadRuleStore.ValidTemplate("")));
        // An extension without its dot, a page instead of an origin and a relative folder.
        foreach (var bad in new[] { Rule("https://a.example", "pdf"), Rule("https://a.example/page"), Rule("https://a.example", folder: "downloads") })
            Assert.Throws<ArgumentException>(() => rules.Replace([bad], rules.Generation));
        var kept = Rule("https://dup.example");
        // Duplicate ids make the whole Replace fail, so not even the first copy is stored.
        Assert.Throws<InvalidOperationException>(() => rules.Replace([kept, kept], rules.Generation));
        Assert.DoesNotContain(rules.List(), r => r.Id == kept.Id);
    }

    [Fact]
    public void GeneratedNamesStayInsideTheFolderAndWithinTheirLimits()
    {
        string Name(string template, string suggested, string? profile = "Ana") =>
            Path.GetRelativePath(Folder, DownloadRuleStore.PreviewDestination(Rule("https://a.example", template: template), Candidate("https://a.example", suggested, profile)));
        // A profile of ../../etc/ becomes _.._etc_ and the name loses its ../../, so the result
        // stays directly in the folder.
        Assert.Equal("_.._etc_ notes.pdf", Name("{profile} {name}", "../../notes.pdf", "../../etc/"));
        // A base name that starts with the reserved device name CON gets a download- prefix.
        Assert.Equal("download-con.tar.pdf", Name("{name}", "con.tar.pdf"));
        // A 200-character name is cut so that the whole file name, extension included, is 144
        // characters.
        Assert.Equal(144, Name("{name}", new string('a', 200) + ".pdf").Length);
        // A .zip candidate does not match the .pdf rule, so no preview can be made.
        Assert.Throws<InvalidOperationException>(() => Name("{name}", "notes.zip"));
    }

    [Fact]
    public void RoutingFallsBackToTheSaveDialogWhenNoRuleCanBeTrusted()
    {
        var rules = new DownloadRuleStore();
        var linked = Path.Combine(Directory.CreateTempSubdirectory("linked-").FullName, "to-folder");
        Directory.CreateSymbolicLink(linked, Folder);
        // One rule's folder does not exist and the other is reached through a symbolic link; both
        // fall back to the dialog, each with its own message.
        rules.Replace([Rule("https://gone.example", folder: Path.Combine(Folder, "missing")), Rule("https://linked.example", folder: linked)], rules.Generation);
        Assert.Equal("Choose location: rule folder is unavailable.", rules.Resolve(Candidate("https://gone.example")).Message);
        Assert.StartsWith("Choose location: rule unavailable (Automatic routing does not follow linked folders", rules.Resolve(Candidate("https://linked.example")).Message);
        // A private download is never routed, even by a matching rule.
        Assert.Null(rules.Resolve(Candidate("https://linked.example", isPrivate: true)).Path);

        // A capture is taken once; file pages and over-long addresses are never captured.
        rules.ObserveInitiator(1, "https://cdn.example/a", "https://linked.example/");
        // Among captures for the same id, the one from a file: page and the one with an over-long
        // address are not stored, and the first capture is used up by its first take.
        rules.ObserveInitiator(1, "https://cdn.example/b", "file:///home/notes.html");
        rules.ObserveInitiator(1, "https://cdn.example/" + new string('c', 8200), "https://linked.example/");
        Assert.Equal("https://linked.example", rules.TakeInitiator(1, "https://cdn.example/a", ""));
        Assert.Equal<string?>([null, null, null], [rules.TakeInitiator(1, "https://cdn.example/a", ""),
            rules.TakeInitiator(1, "https://cdn.example/b", ""), rules.TakeInitiator(1, "https://cdn.example/" + new string('c', 8200), "")]);
    }

    [Fact]
    public void DryRunNamesTheFirstRuleMatchingSiteExtensionAndTypeOrWhyNoneRoutes()
    {
        // Rules are checked in order: the first is disabled, the second wants .zip and the third
        // text/plain, so the fourth, with its unknown {title} placeholder, matches first; DryRun
        // does not go through Replace, so such a rule can reach it.
        List<DownloadRule> table = [Rule("https://dry.example", enabled: false), Rule("https://dry.example", ".zip"),
            Rule("https://dry.example") with { MimeType = "text/plain" }, Rule("https://dry.example", template: "{title}"), Rule("https://dry.example")];
        var broken = DownloadRuleStore.DryRun(table, Candidate("https://dry.example"));
        // RuleNumber counts from 1, and a matching rule that cannot route gives no destination
        // instead of passing on to the next rule.
        Assert.Equal<(int?, string?)>((4, null), (broken.RuleNumber, broken.Destination));
        Assert.Contains("matches first but cannot route", broken.Message);
        // Removing the broken rule lets the last rule route to notes.pdf in Folder.
        table.RemoveAt(3);
        Assert.Equal(Path.Combine(Folder, "notes.pdf"), DownloadRuleStore.DryRun(table, Candidate("https://dry.example")).Destination);
        Assert.StartsWith("Private downloads", DownloadRuleStore.DryRun(table, Candidate("https://dry.example", isPrivate: true)).Message);
        // When no origin matches, no rule number is given.
        Assert.Null(DownloadRuleStore.DryRun(table, Candidate("https://other.example")).RuleNumber);
    }
}
