/*
 * Declares the data for a navigation trail: page navigations, trail nodes that point to their
 * parent by node id, and the mutable state in TrailNavigationState. That state covers the current
 * node, a navigation intent and a pending navigation.
 */
using System;
using System.Collections.Generic;

namespace Lorrolix.Shell;

internal sealed record PageNavigation(PageIdentity Page, string Title, string? ParentNodeId, string Kind, string? SearchEntryId, DateTimeOffset At);
internal sealed record TrailNode(string Id, string? ParentNodeId, string Title, string Address, string Kind, string? SearchEntryId, DateTimeOffset At, string SessionId, bool EarlierStepMissing = false);

internal sealed class TrailNavigationState
{
    internal readonly object Gate = new();
    /// <summary>
    /// IntentKind starts as "direct" and CurrentNodeId starts as null.
    /// </summary>
    internal string? IntentKind = "direct", CurrentNodeId;
    internal long CurrentNavigationVersion;
    internal string? IntentParent, IntentSearch;
    internal bool HasIntent;
    internal int IntentGeneration;
    /// <summary>
    /// HistoryNodes maps an int key to a node id, and that id may be null.
    /// </summary>
    internal readonly Dictionary<int, string?> HistoryNodes = new();
    internal TrailPendingNavigation? Pending;
}

internal sealed record TrailPendingNavigation(long Version, int ClearGeneration, string? ParentNodeId, string Kind, string? SearchEntryId, bool Excluded);
