using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Lorrolix.Shell;
using Xunit;

namespace Lorrolix.Tests.Shell.Hunting;

/// <summary>The agent's choices live in Preferences.json, so these run with the other tests that write it.</summary>
[Collection("profile files")]
public class HuntingTests
{
    static string Folder() => Directory.CreateTempSubdirectory("hunting-").FullName;

    [Fact]
    public void ChatsAreSavedRenamedAndCleared()
    {
        var path = Path.Combine(Folder(), "ai-hunting-chats.bin");
        var chats = new HuntingChats(path);
        chats.Save("a", [new("user", "How is fire made with a bow drill?"), new("assistant", "With friction.")]);
        chats.Save("b", [new("user", "Flint?")]);
        chats.Activate("a");
        Assert.Equal(["a", "b"], chats.List().Select(chat => chat.Id));
        chats.Rename("a", "Fire");
        chats.Save("a", [new("user", "Again?")]);
        var reread = new HuntingChats(path);
        Assert.Equal(("Fire", true, "Again?"), (reread.Find("a")!.Title, reread.Find("a")!.Named, reread.Find("a")!.Turns[0].Text));
        Assert.Equal("Flint?", reread.Find("b")!.Title);
        reread.Clear();
        Assert.Empty(reread.List());
        Assert.Empty(new HuntingChats(path).List());
    }

    [Fact]
    public void RemovedAgentKeepsTheHighestSetLevelNotAboveItsOwn()
    {
        var sets = new Dictionary<string, IReadOnlyDictionary<string, string>>
        {
            ["work"] = new Dictionary<string, string> { ["a"] = "trust", ["gone"] = "delegate" },
            ["home"] = new Dictionary<string, string> { ["b"] = "assist" },
        };
        Assert.Equal("assist", AiHuntingPermissions.HighestNotAbove("delegate", ["a", "b"], new Dictionary<string, string>(), sets));
        Assert.Equal("trust", AiHuntingPermissions.HighestNotAbove("trust", [], new Dictionary<string, string> { ["a"] = "1" }, sets));
        Assert.Equal("navigate", AiHuntingPermissions.HighestNotAbove("custom", ["a", "b"], new Dictionary<string, string>(), sets));
    }

    [Fact]
    public async Task AskStreamsTheChosenAgentsAnswerWithThePageAndReportsItsError()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add(address);
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                if (context.Request.HttpMethod == "GET")
                {
                    await context.Response.OutputStream.WriteAsync("{\"data\":[{\"id\":\"local-model\"}]}"u8.ToArray());
                    context.Response.Close();
                    continue;
                }
                using var body = JsonDocument.Parse(context.Request.InputStream);
                var model = body.RootElement.GetProperty("model").GetString()!;
                var said = body.RootElement.GetProperty("messages").EnumerateArray().Last().GetProperty("content").GetString()!;
                string Chunk(string text) => "data: " + JsonSerializer.Serialize(new { choices = new[] { new { delta = new { content = text } } } }) + "\n\n";
                var reply = model == "refuse" ? JsonSerializer.Serialize(new { error = new { message = "no key for " + model } }) : Chunk(model) + Chunk(said) + "data: [DONE]\n\n";
                context.Response.StatusCode = model == "refuse" ? 401 : 200;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
                context.Response.Close();
            }
        });
        var path = Path.Combine(Folder(), "ai-hunting.json");
        var settings = new SettingsStore();
        await new AiHunting(path, settings).SetAddressAsync("local", address, CancellationToken.None);
        await new AiHunting(path, settings).ConnectCustomAsync(address, "secret", "echo", CancellationToken.None);
        var hunting = new AiHunting(path, settings);
        Assert.Equal("local", hunting.Default);
        // The panel's "default" order; an ask that names no agent goes to that one.
        settings.Update("aiHuntingDefault", "custom");

        var pieces = new List<string>();
        await foreach (var piece in hunting.AskAsync("", [new HuntingTurn("user", "hello")], "Fire", "sticks", CancellationToken.None, "Be brief."))
            pieces.Add(piece);
        Assert.Equal(2, pieces.Count);
        Assert.Equal("echo", pieces[0]);
        Assert.StartsWith("<page title=\"Fire\">\nsticks", pieces[1]);
        Assert.EndsWith("hello", pieces[1]);

        var failure = await Assert.ThrowsAsync<AiHuntingException>(async () =>
        {
            await foreach (var _ in hunting.AskAsync("custom", [new HuntingTurn("user", "hi")], model: "refuse")) { }
        });
        Assert.Equal("no key for refuse", failure.Detail);
        Assert.Contains("401", failure.Message);
        File.Delete(ProfilePaths.FilePath("Preferences.json"));
    }

    [Fact]
    public async Task TheDefaultPermissionSetAndRemoveOrdersChangeWhatTheAgentUses()
    {
        var settings = new SettingsStore();
        var hunting = new AiHunting(Path.Combine(Folder(), "ai-hunting.json"), settings);
        await hunting.ConnectCustomAsync("http://127.0.0.1:9/v1", "", "c", CancellationToken.None);
        hunting.SetDefault("local", "m");
        hunting.SetUsed("local", true);
        Assert.Equal(("local", "navigate"), (hunting.Default, hunting.Level));

        // Each order writes the preference as ReceiveHuntingMessage does; "permission" changes only a known action.
        settings.Update("aiHuntingDefault", "custom");
        Assert.True(settings.Current.AiHuntingPermissions.ContainsKey("submit"));
        settings.Update("aiHuntingPermissions", new Dictionary<string, string>(settings.Current.AiHuntingPermissions) { ["submit"] = "allow" });
        Assert.Equal(("custom", "custom", "allow"), (hunting.Default, hunting.Level, hunting.Permissions["submit"]));

        // A set saved at the custom level brings those permissions back.
        hunting.SaveSet("mine");
        hunting.SetLevel("trust");
        hunting.UseSet("mine");
        Assert.Equal(("custom", "allow", "never"), (hunting.Level, hunting.Permissions["submit"], hunting.Permissions["type"]));

        settings.Update("aiHuntingSets", new Dictionary<string, IReadOnlyDictionary<string, string>>(settings.Current.AiHuntingSets) { ["work"] = new Dictionary<string, string> { ["local"] = "assist" } });
        hunting.UseSet("work");
        Assert.Equal(("local", "assist"), (hunting.Default, hunting.Level));

        settings.Update("aiHuntingProviders", settings.Current.AiHuntingProviders.Where(provider => provider != "local").ToArray());
        Assert.Equal("custom", hunting.Default);
        File.Delete(ProfilePaths.FilePath("Preferences.json"));
    }
}
