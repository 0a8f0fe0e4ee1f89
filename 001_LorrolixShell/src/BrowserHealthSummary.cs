/*
 * Counts a window's performance tab rows as awake, sleeping or changing state for a one-line
 * summary; From classifies each row by its state text, and any row neither sleeping nor awake
 * counts as Transitioning.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorrolix.Shell;

internal sealed record BrowserHealthSummary(
    int Total,
    int Active,
    int Sleeping,
    int Transitioning)
{
    internal string Description =>
        $"This window: {Total} {(Total == 1 ? "tab" : "tabs")} · {Active} awake · {Sleeping} sleeping · {Transitioning} changing state";

    internal static BrowserHealthSummary From(IReadOnlyList<PerformanceTabRow> tabs)
    {
        var sleeping = tabs.Count(tab => State(tab) == "Sleeping");
        var active = tabs.Count(tab => State(tab) is "Ready" or "Loading" or "Starting");
        return new(tabs.Count, active, sleeping, tabs.Count - active - sleeping);
    }

    /// <summary>
    /// Strips the ten-character "Private · " prefix so private tabs count like normal ones, e.g.
    /// "Private · Sleeping" gives "Sleeping".
    /// </summary>
    private static string State(PerformanceTabRow tab)
        => tab.State.StartsWith("Private · ", StringComparison.Ordinal)
            ? tab.State[10..]
            : tab.State;
}
