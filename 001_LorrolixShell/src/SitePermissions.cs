/*
 * Keeps per-site permission decisions and builds the prompt that asks for them. SiteDataClearScope
 * pins an origin to a renderer context, private scope and navigation count so later work can check
 * it still applies. SitePermissionStore holds rules keyed by top origin, requesting origin and
 * capability, written to a bounded profile store for normal browsing or to in-memory lists for a
 * private scope, all mutations serialised on one lock. PermissionArt supplies the icons, words and
 * button sizing that PermissionAskWindow uses, and the window's Answer is read after it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Lorrolix.Shell;

/// <summary>
/// Identity of one site-data clear: a canonical origin plus the context object, private scope and
/// navigation number it was taken under.
/// </summary>
internal sealed record SiteDataClearScope(
    string Origin,
    object Context,
    string PrivateScope,
    long Navigation)
{
    // supplied values make the renderer's window and same-document history the
    // identity, even with two live scopes at one origin.
    internal static SiteDataClearScope Capture(string? address, object context, string? privateScope, long navigation)
    {
        // Only absolute http or https addresses with a recognised, non-empty host and no user info
        // give a scope; anything else returns null.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var u) ||
            u.Scheme is not ("http" or "https") ||
            u.HostNameType == UriHostNameType.Unknown ||
            string.IsNullOrEmpty(u.Host) ||
            !string.IsNullOrEmpty(u.UserInfo))
        {
            return null;
        }
        var canonical = new UriBuilder(
                u.Scheme,
                u.IdnHost,
                u.IsDefaultPort ? -1 : u.Port)
            .Uri;

        return new(canonical.GetLeftPart(UriPartial.Authority), context, privateScope, navigation);
    }
    /// <summary>
    /// The context must be the same object, not an equal one; the cheap checks come first, and an
    /// address that no longer parses gives null, which never equals Origin.
    /// </summary>
    internal bool IsCurrent(string address, object context, string privateScope, long navigation) =>
        ReferenceEquals(Context, context) &&
        PrivateScope == privateScope &&
        Navigation == navigation &&
        Capture(address, context, privateScope, navigation)?.Origin == Origin;
}

internal sealed record SitePermissionRule(
    string TopOrigin,
    string RequestingOrigin,
    SitePermission Capability,
    PermissionDecision Decision)
{
    /// <summary>The Permissions-Policy header the top site sent with the request, when one was kept.</summary>
    public string? PermissionsPolicyHeader { get; init; }
}

/// <summary>
/// The lambda accepts a rule only if both origins are already in the form Origin() produces and
/// both enum values are defined.
/// </summary>
internal sealed class SitePermissionStore
{
    // normal grants go to the bounded profile store, which revalidates every rule;
    // a private scope is kept in memory only.
    private readonly BoundedProfileStore<SitePermissionRule> normal = new(
        "site-permissions.json", 5000, 2097152,
        r => Origin(r.TopOrigin) == r.TopOrigin && Origin(r.RequestingOrigin) == r.RequestingOrigin &&
             Enum.IsDefined(r.Capability) && Enum.IsDefined(r.Decision));
    /// <summary>
    /// Guards privateRules and each read-modify-write of either store, so two Set calls cannot each
    /// drop the other's change.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<string, List<SitePermissionRule>> privateRules = new();
    /// <summary>
    /// Bumped on every Set and Reset and read atomically, so callers can tell that rules changed
    /// without taking the lock.
    /// </summary>
    private long revision;
    internal long Revision => Interlocked.Read(ref revision);
    /// <summary>
    /// Unlike SiteDataClearScope.Capture this keeps the host as Uri reports it and does not check
    /// its type; non-http(s) schemes or user info give null.
    /// </summary>
    internal static string? Origin(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) && string.IsNullOrEmpty(u.UserInfo)
            ? u.GetLeftPart(UriPartial.Authority)
            : null;
    /// <summary>
    /// A null scope means normal browsing; an unknown private scope gives an empty array rather
    /// than null, and private lists are returned as copies.
    /// </summary>
    internal SitePermissionRule[] List(string scope)
    {
        if (scope is null) return normal.Read();
        lock (gate) return privateRules.GetValueOrDefault(scope)?.ToArray() ?? [];
    }
    internal PermissionDecision Get(string top, string request, SitePermission capability, string scope) =>
        List(scope).LastOrDefault(r => r.TopOrigin == top && r.RequestingOrigin == request && r.Capability == capability)?.Decision ?? PermissionDecision.Ask;
    internal void Set(string top, string request, SitePermission capability, PermissionDecision decision, string scope)
    {
        lock (gate)
        {
            // The generation is taken before the rules are read, so Write receives the generation
            // the new list was built from.
            var generation = normal.Generation;
            // Any earlier rule for the same top, requester and capability is dropped first, so at
            // most one remains; setting Ask just removes it.
            var list = List(scope).Where(r => r.TopOrigin != top || r.RequestingOrigin != request || r.Capability != capability).ToList();
            if (decision != PermissionDecision.Ask) list.Add(new(top, request, capability, decision));
            if (scope is null) normal.Write(list, generation);
            else
            {
                // A private scope over 5000 rules throws before anything is stored, leaving the
                // old list and Revision unchanged.
                if (list.Count > 5000) throw new InvalidOperationException("Private permission limit reached.");
                privateRules[scope] = list;
            }
            Interlocked.Increment(ref revision);
        }
    }
    internal void Reset(string origin, string scope)
    {
        lock (gate)
        {
            var generation = normal.Generation;
            var list = List(scope).Where(r => r.TopOrigin != origin && r.RequestingOrigin != origin).ToList();
            if (scope is null) normal.Write(list, generation);
            else privateRules[scope] = list;
            Interlocked.Increment(ref revision);
        }
    }
    internal void ForgetPrivate(string scope) { lock (gate) privateRules.Remove(scope); }
    /// <summary>
    /// Keeps the Permissions-Policy header a site's page last sent on that site's rules; an empty
    /// header clears it. A site without rules keeps nothing.
    /// </summary>
    internal void RecordPolicy(string address, string header, string scope)
    {
        // An empty header is stored as null, which clears the kept header; an address that is not
        // http(s) gives a null top that no stored rule's origin equals.
        string? top = Origin(address), policy = string.IsNullOrEmpty(header) ? null : header;
        lock (gate)
        {
            var generation = normal.Generation;
            var rules = List(scope);
            // Nothing is written unless one of the site's rules keeps another header.
            if (rules.All(r => r.TopOrigin != top || r.PermissionsPolicyHeader == policy)) return;
            // Every rule of that top site gets the same header; Revision is not bumped because no
            // decision changes.
            var list = rules.Select(r => r.TopOrigin == top ? r with { PermissionsPolicyHeader = policy } : r).ToList();
            if (scope is null) normal.Write(list, generation);
            else privateRules[scope] = list;
        }
    }
}
internal static class PermissionArt
{
    /// <summary>
    /// Path markup strings for Geometry.Parse; any capability not named falls to the bell shape
    /// used for notifications.
    /// </summary>
    internal static string Glyph(SitePermission permission) => permission switch
    {
        SitePermission.Camera => "M3,7 L15,7 L15,17 L3,17 Z M15,10.5 L21,7.5 L21,16.5 L15,13.5",
        SitePermission.Microphone => "M12,3 C10.3,3 9,4.3 9,6 L9,12 C9,13.7 10.3,15 12,15 C13.7,15 15,13.7 15,12 L15,6 C15,4.3 13.7,3 12,3 Z M5.5,11 C5.5,15 8.4,18 12,18 C15.6,18 18.5,15 18.5,11 M12,18 L12,21",
        SitePermission.Location => "M12,21 C12,21 5,14.5 5,9 A7,7 0 0 1 19,9 C19,14.5 12,21 12,21 Z M12,6.8 A2.2,2.2 0 1 1 12,11.2 A2.2,2.2 0 1 1 12,6.8",
        _ => "M6,16 L6,10.5 A6,6 0 0 1 18,10.5 L18,16 L19.5,18 L4.5,18 Z M10,20.5 L14,20.5",
    };
    /// <summary>
    /// Lower-case phrase spliced into the prompt sentence, where Name gives a title-case label.
    /// </summary>
    internal static string Words(SitePermission permission) => permission switch
    {
        SitePermission.Camera => "your camera",
        SitePermission.Microphone => "your microphone",
        SitePermission.Location => "your location",
        _ => "notifications",
    };
    internal static string Name(SitePermission permission) => permission switch
    {
        SitePermission.Camera => "Camera",
        SitePermission.Microphone => "Microphone",
        SitePermission.Location => "Location",
        _ => "Notifications",
    };
    /// <summary>
    /// Draws the glyph as a rounded stroke scaled uniformly into a size-by-size square.
    /// </summary>
    internal static System.Windows.Shapes.Path Icon(string data, double size = 18)
    {
        var p = new Path { Data = Geometry.Parse(data), Stroke = LorrolixStyledWindow.Ink,
            StrokeThickness = 1.6, Width = size, Height = size, Stretch = Stretch.Uniform,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round };
        return p;
    }
    /// <summary>
    /// Stacks a rounded, faintly filled square behind the content and centres the content over it.
    /// </summary>
    internal static Grid Badge(FrameworkElement content, double size)
    {
        var grid = new Grid { Width = size, Height = size };
        grid.Children.Add(new Border { CornerRadius = new CornerRadius(12), Background = LorrolixStyledWindow.Frozen("#14FFFFFF"), BorderBrush = LorrolixStyledWindow.Frozen("#2EFFFFFF"), BorderThickness = new Thickness(1) });
        content.HorizontalAlignment = HorizontalAlignment.Center; content.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(content);
        return grid;
    }
    internal static string Host(string origin)
    {
        string h = Uri.TryCreate(origin, UriKind.Absolute, out var u) ? u.IdnHost : origin;
        return h.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? h[4..] : h;
    }
    /// <summary>
    /// Changes the button in place and returns it so calls can be chained.
    /// </summary>
    internal static Button Small(Button button)
    {
        button.Height = 32; button.MinWidth = 76; button.FontSize = 12.5;
        button.Padding = new Thickness(14, 0, 14, 0);
        return button;
    }
}

internal sealed class PermissionAskWindow : LorrolixStyledWindow
{
    internal bool Retired { get; private set; }
    /// <summary>
    /// Defaults to BlockOnce, so closing the window any way other than a button counts as blocking
    /// this time.
    /// </summary>
    internal PermissionPromptAnswer Answer { get; private set; } = PermissionPromptAnswer.BlockOnce;
    internal PermissionAskWindow(Window owner, string top, string requester, SitePermission[] permissions)
        : base(owner, "Website permission", 540, 380, "bhimbetka-hunt.jpg")
    {
        SetVeil(1);
        // Retired lets owners tell a closed prompt from one still showing.
        Closed += (_, _) => Retired = true;
        var stack = new Grid { Margin = new Thickness(40, 8, 36, 28) };
        stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var card = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // the ask answers for every permission in this one request
        var badges = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 18) };
        // Duplicate capabilities in one request get a single badge.
        foreach (var p in permissions.Distinct())
        {
            var badge = PermissionArt.Badge(PermissionArt.Icon(PermissionArt.Glyph(p), 22), 52);
            badge.Margin = new Thickness(0, 0, 10, 0);
            badges.Children.Add(badge);
        }
        card.Children.Add(badges);
        var words = permissions.Distinct().Select(PermissionArt.Words).ToArray();
        // Joins the phrases as English: three give "your camera, your microphone and your
        // location".
        var list = words.Length switch
        {
            1 => words[0],
            2 => words[0] + " and " + words[1],
            _ => string.Join(", ", words[..^1]) + " and " + words[^1],
        };
        card.Children.Add(Heading(
            PermissionArt.Host(top) + " wants to use " + list, 22));
        // The "Asked by" line appears only when the requester's origin differs from the top
        // site's, compared without case.
        var note = Body((string.Equals(SitePermissionStore.Origin(requester), SitePermissionStore.Origin(top),
                StringComparison.OrdinalIgnoreCase) ? ""
            : "Asked by " + PermissionArt.Host(requester) + ", a part of this page. ")
            + "Allow and Block answer only this time. Windows' own privacy settings still apply.", Muted, 13);
        note.Margin = new Thickness(0, 10, 0, 0);
        card.Children.Add(note);
        stack.Children.Add(card);
        var row = new DockPanel { LastChildFill = false };
        // The only choice that is not one-time: it answers NeverAllow for this site.
        var never = Link("Never on this site", () => { Answer = PermissionPromptAnswer.NeverAllow; Close(); });
        never.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(never, Dock.Left);
        row.Children.Add(never);
        var allow = Primary("Allow", () => { Answer = PermissionPromptAnswer.AllowOnce; Close(); });
        var block = Secondary("Block", () => { Answer = PermissionPromptAnswer.BlockOnce; Close(); });
        // IsCancel makes Escape press Block; Allow is docked right first, so Block sits to its
        // left.
        block.IsCancel = true; block.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(allow, Dock.Right); DockPanel.SetDock(block, Dock.Right);
        row.Children.Add(allow); row.Children.Add(block);
        Grid.SetRow(row, 1);
        stack.Children.Add(row);
        Show(stack, true);
        Stagger(card, 80, 60);
        NativeToolAccessibility.Attach(this, stack);
        // Focus starts on Block, so pressing Enter or Space without choosing does not allow
        // access.
        Loaded += (_, _) => block.Focus();
    }
}
