using System.IO;

namespace Lorrolix.Shell;

/// <summary>
/// The research trail of ordinary tabs: one node per visited page, linked to the page it was
/// opened from and to the search that led there. Kept in research-trails.json for RetentionDays.
/// </summary>
internal sealed class ResearchTrailStore
{
    private const string FileName = "research-trails.json";
    private const int MaximumNodes = 5000;
    private const long MaximumBytes = 16 * 1024 * 1024;
    private readonly object gate = new();
    private List<TrailNode> nodes = [];
    private int retentionDays = 30;
    private int clearGeneration;
    private ISet<string>? knownQueries;
    private Exception? loadError;

    internal ResearchTrailStore()
    {
        try
        {
            if (ProfileJson.Read<Document>(FileName, MaximumBytes) is { Nodes: not null } saved)
            {
                nodes = [.. saved.Nodes];
                retentionDays = Math.Clamp(saved.RetentionDays, 1, 3650);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException) { loadError = exception; }
    }

    /// <summary>Clear moves this on; work captured under an older value records nothing.</summary>
    internal int ClearGeneration => Volatile.Read(ref clearGeneration);
    internal int RetentionDays { get { lock (gate) return retentionDays; } }
    internal string? SaveError { get; private set; }
    internal event Action? Changed;

    internal TrailNode? Record(PageNavigation navigation, int generation)
    {
        if (!TryAddress(navigation.Page.Address, out var address)) return null;
        return Change<TrailNode?>(generation, list =>
        {
            Drop(list, list.Where(node => node.At < DateTimeOffset.UtcNow.AddDays(-retentionDays)).ToArray());
            var parent = navigation.ParentNodeId is { } id && list.Any(node => node.Id == id) ? id : null;
            var node = new TrailNode(Guid.NewGuid().ToString("N"), parent, CleanTitle(navigation.Title, address), address,
                navigation.Kind, KnownQuery(navigation.SearchEntryId), navigation.At, navigation.Page.SessionId,
                navigation.ParentNodeId is not null && parent is null);
            list.Add(node);
            if (list.Count > MaximumNodes) Drop(list, list.Take(list.Count - MaximumNodes).ToArray());
            return node;
        });
    }

    /// <summary>A redirect rewrites the node it redirected, keeping its place in the trail.</summary>
    internal TrailNode? UpdateRedirect(string nodeId, PageNavigation navigation, int generation)
    {
        if (!TryAddress(navigation.Page.Address, out var address)) return null;
        return Change<TrailNode?>(generation, list =>
        {
            var index = list.FindIndex(node => node.Id == nodeId);
            if (index < 0) return null;
            return list[index] = list[index] with { Address = address, Title = CleanTitle(navigation.Title, address), At = navigation.At };
        });
    }

    internal TrailNode? Get(string id) { lock (gate) return nodes.FirstOrDefault(node => node.Id == id); }

    internal IReadOnlyList<TrailNode> List()
    {
        lock (gate)
        {
            var cutoff = DateTimeOffset.UtcNow.AddDays(-retentionDays);
            return nodes.Where(node => node.At >= cutoff).ToArray();
        }
    }

    /// <summary>The steps from the trail's root to the node, the node last.</summary>
    internal IReadOnlyList<TrailNode> GetBranch(string id)
    {
        lock (gate)
        {
            var branch = new List<TrailNode>();
            for (var node = nodes.FirstOrDefault(item => item.Id == id); node is not null && branch.Count <= MaximumNodes;
                 node = nodes.FirstOrDefault(item => item.Id == node.ParentNodeId))
                branch.Insert(0, node);
            return branch;
        }
    }

    internal void Delete(string id) => Change(ClearGeneration, list => Drop(list, list.Where(node => node.Id == id).ToArray()));

    internal void DeleteOlderThan(DateTimeOffset cutoff) => Change(ClearGeneration, list => Drop(list, list.Where(node => node.At < cutoff).ToArray()));

    internal void RemoveSession(string sessionId) => Change(ClearGeneration, list => Drop(list, list.Where(node => node.SessionId == sessionId).ToArray()));

    internal void SetRetention(int days)
    {
        if (days is < 1 or > 3650) throw new ArgumentOutOfRangeException(nameof(days), "Keep research trails for 1 to 3,650 days.");
        Change(ClearGeneration, list =>
        {
            lock (gate) retentionDays = days;
            Drop(list, list.Where(node => node.At < DateTimeOffset.UtcNow.AddDays(-days)).ToArray());
        });
    }

    /// <summary>An explicit clear also replaces a file that could not be read.</summary>
    internal void Clear()
    {
        lock (gate)
        {
            Interlocked.Increment(ref clearGeneration);
            loadError = null;
        }
        Change(ClearGeneration, list => list.Clear());
    }

    /// <summary>The search-history ids present at load; links to other ids are not recorded.</summary>
    internal void SetKnownQueryReferences(ISet<string> ids) { lock (gate) knownQueries = ids; }

    /// <summary>Drops, in the background, every link to a search no longer in the given set.</summary>
    internal void QueueQueryLinkRemoval(ISet<string> ids)
    {
        SetKnownQueryReferences(ids);
        _ = Task.Run(() =>
        {
            bool stale;
            lock (gate) stale = nodes.Any(node => node.SearchEntryId is { } query && !ids.Contains(query));
            if (stale) Change(ClearGeneration, list =>
            {
                for (var index = 0; index < list.Count; index++)
                    if (list[index].SearchEntryId is { } query && !ids.Contains(query)) list[index] = list[index] with { SearchEntryId = null };
            });
        });
    }

    /// <summary>Ordinary web pages only: http or https, a host, no sign-in details, at most 8,192
    /// characters. The normalized form drops the fragment.</summary>
    internal static bool TryAddress(string? address, out string normalized)
    {
        normalized = "";
        if (address is null || address.Length > 8192 || !Uri.TryCreate(address, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https") || uri.Host.Length == 0 || uri.UserInfo.Length > 0) return false;
        normalized = uri.GetLeftPart(UriPartial.Query);
        return true;
    }

    /// <summary>Control characters are removed and the title is cut to 512 characters; a blank
    /// title falls back to the host.</summary>
    internal static string CleanTitle(string? title, string address)
    {
        var clean = new string((title ?? "").Where(character => !char.IsControl(character)).ToArray()).Trim();
        if (clean.Length == 0) clean = Uri.TryCreate(address, UriKind.Absolute, out var uri) ? uri.Host : address;
        return clean.Length > 512 ? clean[..512] : clean;
    }

    private string? KnownQuery(string? id)
    {
        lock (gate) return id is not null && (knownQueries is null || knownQueries.Contains(id)) ? id : null;
    }

    /// <summary>Children of a removed node keep their place and are marked as missing an earlier step.</summary>
    private static void Drop(List<TrailNode> list, TrailNode[] removed)
    {
        var ids = removed.Select(node => node.Id).ToHashSet(StringComparer.Ordinal);
        list.RemoveAll(node => ids.Contains(node.Id));
        for (var index = 0; index < list.Count; index++)
            if (list[index].ParentNodeId is { } parent && ids.Contains(parent))
                list[index] = list[index] with { ParentNodeId = null, EarlierStepMissing = true };
    }

    private TResult Change<TResult>(int generation, Func<List<TrailNode>, TResult> change)
    {
        TResult result;
        lock (gate)
        {
            if (generation != ClearGeneration) return default!;
            var next = nodes.ToList();
            result = change(next);
            nodes = next;
            // A trail file that failed to load is kept until the trail is cleared.
            if (loadError is null)
            {
                try { ProfileJson.Write(FileName, new Document(retentionDays, next), MaximumBytes); SaveError = null; }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException) { SaveError = exception.Message; }
            }
            else SaveError = "Research trails could not be read, so they are not saved. " + loadError.Message;
        }
        Changed?.Invoke();
        return result;
    }

    private void Change(int generation, Action<List<TrailNode>> change) => Change(generation, list => { change(list); return true; });

    private sealed record Document(int RetentionDays, List<TrailNode> Nodes);
}
