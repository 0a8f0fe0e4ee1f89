/*
 * Keeps, per session id, one owner token and at most one committed page identity, with every
 * access under a single lock. Attach issues a fresh token and clears the page. Commit,
 * UpdateAddress and an owner-checked Invalidate do nothing unless the caller's token matches the
 * stored one, so a holder of a replaced token changes nothing. IsCurrent lets handle holders
 * confirm their page and navigation version are still the stored pair.
 */
namespace Lorrolix.Shell;

/// Serializes owner replacement and committed identity publication (M004). The
/// owner token prevents a completed call from an older MCP connection publishing
/// over a connection that has attached to a newer root.
internal sealed class PageDocumentCoordinator
{
    private readonly object gate = new();
    /// <summary>
    /// The navigation version sits beside the identity so IsCurrent rejects a handle from an
    /// earlier navigation of the same page.
    /// </summary>
    private readonly Dictionary<string, (PageIdentity Page, long NavigationVersion)> pages = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> owners = new(StringComparer.Ordinal);

    internal string Attach(string sessionId)
    {
        lock (gate)
        {
            var owner = Guid.NewGuid().ToString("N");
            // Overwriting the token makes later calls carrying the previous token return without
            // effect.
            owners[sessionId] = owner;
            pages.Remove(sessionId);
            return owner;
        }
    }

    internal PageIdentity? CurrentPage(string sessionId)
    {
        lock (gate)
            return pages.TryGetValue(sessionId, out var current) ? current.Page : null;
    }

    internal bool IsCurrent(PageIdentity page, long navigationVersion)
    {
        lock (gate)
            return pages.TryGetValue(page.SessionId, out var current)
                && current.Page == page
                && current.NavigationVersion == navigationVersion;
    }

    internal PageIdentity? Commit(string sessionId, string? address, long navigationVersion, string owner)
    {
        lock (gate)
        {
            // Ownership is checked before the address, so a stale caller cannot even clear the
            // page.
            if (!owners.TryGetValue(sessionId, out var currentOwner) || currentOwner != owner)
                return null;

            // An empty session id, a relative or unparsable address, or an about, data or
            // javascript scheme removes the stored page rather than keeping the previous one.
            if (string.IsNullOrEmpty(sessionId)
                || !Uri.TryCreate(address, UriKind.Absolute, out var uri)
                || uri.Scheme is "about" or "data" or "javascript")
            {
                pages.Remove(sessionId);
                return null;
            }

            // Each commit mints a new document id, so recommitting the same address still
            // invalidates older handles.
            var identity = new PageIdentity(sessionId, Guid.NewGuid().ToString("N"), address!) { HasDocument = true };
            pages[sessionId] = (identity, navigationVersion);
            return identity;
        }
    }

    /// Reconciles a committed address-bar URL into the exact page instance it
    /// labels. Same-document updates preserve document identity; other URL changes
    /// invalidate handles until a later main-frame commit produces a new identity.
    internal void UpdateAddress(string sessionId, string address, long navigationVersion, string owner)
    {
        lock (gate)
        {
            if (!owners.TryGetValue(sessionId, out var currentOwner) || currentOwner != owner
                || !pages.TryGetValue(sessionId, out var current))
                return;

            // Identity survives when the version matches or only the fragment changed: /a?q=1#x to
            // /a?q=1#y keeps it, while /a to /b removes it.
            if (Uri.TryCreate(current.Page.Address, UriKind.Absolute, out var previous)
                && Uri.TryCreate(address, UriKind.Absolute, out var updated)
                && (current.NavigationVersion == navigationVersion
                    || (previous.Fragment != updated.Fragment
                        && previous.GetComponents(UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host | UriComponents.Port | UriComponents.Path | UriComponents.Query, UriFormat.UriEscaped)
                           == updated.GetComponents(UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host | UriComponents.Port | UriComponents.Path | UriComponents.Query, UriFormat.UriEscaped))))
                pages[sessionId] = (current.Page with { Address = address }, navigationVersion);
            else
                pages.Remove(sessionId);
        }
    }

    internal void Invalidate(string sessionId, string? owner = null)
    {
        lock (gate)
        {
            // Without an owner, removal is unconditional; removing the owner makes every later
            // Commit fail until Attach.
            if (owner is not null && (!owners.TryGetValue(sessionId, out var currentOwner) || currentOwner != owner))
                return;
            pages.Remove(sessionId);
            owners.Remove(sessionId);
        }
    }
}
