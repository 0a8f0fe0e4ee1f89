namespace Lorrolix.Shell;

/// <summary>"Copy clean link": a web address without the query parameters that only track the click.</summary>
internal static class CleanLink
{
    private static readonly HashSet<string> Tracking = new(StringComparer.OrdinalIgnoreCase)
    {
        "fbclid", "gclid", "gclsrc", "dclid", "gbraid", "wbraid", "msclkid", "yclid", "twclid", "ttclid",
        "igshid", "mc_cid", "mc_eid", "_hsenc", "_hsmi", "mkt_tok", "oly_anon_id", "oly_enc_id", "vero_id",
        "_ga", "_gl", "ref_src", "spm",
    };

    /// <summary>
    /// True only for an http or https address that had at least one tracking parameter (any utm_*
    /// and the known click ids). The other parameters keep their order and spelling, and the
    /// fragment stays.
    /// </summary>
    internal static bool TryClean(string? address, out string clean)
    {
        clean = "";
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.Query.Length < 2)
            return false;
        var parts = uri.Query[1..].Split('&', StringSplitOptions.RemoveEmptyEntries);
        var kept = parts.Where(part => !IsTracking(Uri.UnescapeDataString(part.Split('=')[0]))).ToArray();
        if (kept.Length == parts.Length) return false;
        clean = uri.GetLeftPart(UriPartial.Path) + (kept.Length > 0 ? "?" + string.Join('&', kept) : "") + uri.Fragment;
        return true;
    }

    private static bool IsTracking(string name) =>
        name.StartsWith("utm_", StringComparison.OrdinalIgnoreCase) || Tracking.Contains(name);
}
