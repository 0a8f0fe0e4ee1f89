namespace Lorrolix.Shell;

/// <summary>What an HTTP sign-in request asks for.</summary>
internal enum HttpAuthenticationRequestKind
{
    /// <summary>A web site or proxy asks for a username and password.</summary>
    Authentication,
    /// <summary>Something that is not a web site (a file, an extension) asks; the person only allows or refuses.</summary>
    Permission,
}

/// <summary>The state of the store that keeps credentials for signed-in downloads.</summary>
internal enum SigninCredentialStoreHealth { Healthy, Missing, Unsafe }

/// <summary>A sign-in the person made recently, by origin.</summary>
internal sealed record SiteSignIn(string Origin, string Username, DateTimeOffset At);

/// <summary>Builds what the HTTP sign-in dialog shows for a request.</summary>
internal static class HttpAuthenticationRequest
{
    /// <summary>What the dialog shows: who asks, for which site, and the hints around the password.</summary>
    internal sealed record Presentation(string Host, bool IsProxy, bool IsAutomatic, string DisplaySite, string PasswordHint, string? SuggestedUsername)
    {
        internal bool HasSuggestedUsername => !string.IsNullOrEmpty(SuggestedUsername);
    }

    internal static HttpAuthenticationRequestKind ClassifyRequest(string? partitionKey, string originUrl, bool isProxy) =>
        isProxy || IsWeb(originUrl) ? HttpAuthenticationRequestKind.Authentication : HttpAuthenticationRequestKind.Permission;

    /// <summary>Saved sign-ins are kept by web host, so only a web origin can match one.</summary>
    internal static bool MatchesSavedHost(string originUrl) => IsWeb(originUrl);

    /// <summary>
    /// A site or proxy asking to sign in. realm and scheme are the server's own words, shown when
    /// given. A download retried with the credentials counts as automatic.
    /// </summary>
    internal static Presentation Present(string host, bool isProxy, string? realm, string? scheme, SiteSignIn? signIn, string? downloadName, string passwordHint)
    {
        var site = (isProxy ? "The proxy " : "") + host + (string.IsNullOrEmpty(realm) ? "" : " (" + realm + ")")
            + (downloadName is null ? "" : " for the download " + downloadName) + (string.IsNullOrEmpty(scheme) ? "" : " · " + scheme);
        return new(host, isProxy, downloadName is not null, site, passwordHint, signIn?.Username);
    }

    internal static Presentation PresentPermission(string originUrl, SiteSignIn? signIn)
    {
        var host = Uri.TryCreate(originUrl, UriKind.Absolute, out var uri) && uri.Host.Length > 0 ? uri.Host : originUrl;
        return new(host, false, false, host, "This asks for access, not for a password.", signIn?.Username);
    }

    internal static string BuildPasswordHint(string state, string? site) => state switch
    {
        "Offer" => "Lorrolix can save this password for " + site + ".",
        "Autofill" => "Saved passwords for " + site + " are filled in for you.",
        "Matches" => "A saved password matches " + site + ".",
        _ => "Password saving is off.",
    };

    internal static string BuildRememberHint(string state, string? site) =>
        state == "Matches" ? "Update the saved password for " + site : "Remember this sign-in for " + site;

    private static bool IsWeb(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" && uri.Host.Length > 0;
}

internal static class SiteSignInRequestParser
{
    /// <summary>The latest recent sign-in for the same origin (scheme, host and port) as originUrl.</summary>
    internal static SiteSignIn? FindMatchingHistorySignIn(IEnumerable<SiteSignIn> recent, string originUrl) =>
        Uri.TryCreate(originUrl, UriKind.Absolute, out var uri)
            ? recent.Where(signIn => string.Equals(signIn.Origin, uri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
                .MaxBy(signIn => signIn.At)
            : null;
}

internal static class SavedPasswordSiteDisplay
{
    /// <summary>
    /// How password saving stands for the page: "Off", "Offer" (it can be saved), "Autofill" or
    /// "Matches" (a saved one fills in on request), with the site as the person knows it.
    /// </summary>
    internal static (string State, string? Site) Describe(bool autofill, bool manualAutofill, bool canSave, bool savePage, string originUrl)
    {
        string? site = Uri.TryCreate(originUrl, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" ? PermissionArt.Host(uri.GetLeftPart(UriPartial.Authority)) : null;
        var state = site is null || !canSave || !savePage ? "Off" : autofill ? "Autofill" : manualAutofill ? "Matches" : "Offer";
        return (state, site);
    }
}

internal static class LorrolixPasswordVault
{
    /// <summary>Overwrites the characters of a secret string in place once it has been used, so no copy of it lingers.</summary>
    internal static unsafe void ClearField(string? value)
    {
        if (string.IsNullOrEmpty(value) || string.IsInterned(value) is not null) return;
        fixed (char* characters = value) new Span<char>(characters, value.Length).Clear();
    }
}
