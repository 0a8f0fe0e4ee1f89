using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace Lorrolix.Shell;

internal sealed record HuntingChatTurn(string Role, string Text);

/// <summary>Title comes from the first question until the chat is Named (by the person or by the agent).</summary>
internal sealed record HuntingChat(string Id, string Title, DateTimeOffset Updated, HuntingChatTurn[] Turns, bool Named);

/// <summary>
/// The profile's AI Hunting chats, kept in one gzip-compressed JSON file, with the chat that is
/// open now listed first.
/// </summary>
internal sealed class HuntingChats
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    sealed record Saved(string? Active, List<HuntingChat> Chats);

    readonly string path;
    readonly object gate = new();
    string? active;
    readonly List<HuntingChat> chats = [];

    internal HuntingChats(string path)
    {
        this.path = path;
        if (!File.Exists(path)) return;
        using var input = new GZipStream(File.OpenRead(path), CompressionMode.Decompress);
        var saved = JsonSerializer.Deserialize<Saved>(input, Json);
        active = saved?.Active;
        chats.AddRange(saved?.Chats ?? []);
    }

    // The open chat first, then the most recently updated.
    internal HuntingChat[] List()
    {
        lock (gate) return chats.OrderByDescending(chat => chat.Id == active).ThenByDescending(chat => chat.Updated).ToArray();
    }

    internal HuntingChat? Find(string id)
    {
        lock (gate) return chats.FirstOrDefault(chat => chat.Id == id);
    }

    // Replaces the chat's turns, or starts the chat. An unnamed chat takes its title from its first question.
    internal HuntingChat Save(string id, HuntingChatTurn[] turns)
    {
        lock (gate)
        {
            var old = chats.FirstOrDefault(chat => chat.Id == id);
            var question = turns.FirstOrDefault(turn => turn.Role == "user")?.Text.Trim() ?? "";
            var title = old is { Named: true } ? old.Title : question.Length > 60 ? question[..60].TrimEnd() + "…" : question;
            var chat = new HuntingChat(id, title.Length > 0 ? title : "New chat", DateTimeOffset.UtcNow, turns, old?.Named ?? false);
            if (old is not null) chats.Remove(old);
            chats.Add(chat);
            Write();
            return chat;
        }
    }

    // A renamed chat keeps its name: saving it again no longer retitles it.
    internal void Rename(string id, string title)
    {
        lock (gate)
        {
            var index = chats.FindIndex(chat => chat.Id == id);
            if (index < 0 || title.Trim().Length == 0) return;
            chats[index] = chats[index] with { Title = title.Trim(), Named = true };
            Write();
        }
    }

    // Null means a new chat is open that has not been saved yet.
    internal void Activate(string? id)
    {
        lock (gate)
        {
            active = id;
            Write();
        }
    }

    internal void Delete(string id)
    {
        lock (gate)
        {
            chats.RemoveAll(chat => chat.Id == id);
            if (active == id) active = null;
            Write();
        }
    }

    // Clearing removes the file itself, not only its chats.
    internal void Clear()
    {
        lock (gate)
        {
            chats.Clear();
            active = null;
            File.Delete(path);
        }
    }

    void Write()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var output = new GZipStream(File.Create(temporary), CompressionLevel.Optimal))
        {
            JsonSerializer.Serialize(output, new Saved(active, chats), Json);
        }
        File.Move(temporary, path, true);
    }
}
