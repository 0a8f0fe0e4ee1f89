namespace Lorrolix.Shell;

/// <summary>Online translation through Google Translate, opened in a tab after the user's consent.</summary>
internal static class TranslationRequest
{
    internal sealed record Language(string Code, string Name);

    /// <summary>The order is the order the consent window lists.</summary>
    internal static readonly Language[] Languages =
    [
        new("en", "English"), new("bs", "Bosnian"), new("de", "German"), new("es", "Spanish"), new("fr", "French"),
        new("it", "Italian"), new("pt", "Portuguese"), new("nl", "Dutch"), new("pl", "Polish"), new("hr", "Croatian"),
        new("sr", "Serbian"), new("tr", "Turkish"), new("uk", "Ukrainian"), new("ru", "Russian"), new("ar", "Arabic"),
        new("zh-CN", "Chinese (Simplified)"), new("ja", "Japanese"), new("ko", "Korean")
    ];

    /// <summary>
    /// A page Google can fetch: http or https, a public DNS name with a dot, and no sign-in
    /// details. Local names, addresses and this computer are refused.
    /// </summary>
    internal static bool IsPublicWebAddress(string? address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")
            || uri.UserInfo.Length > 0 || uri.HostNameType != UriHostNameType.Dns || uri.IsLoopback) return false;
        var host = uri.IdnHost.ToLowerInvariant().TrimEnd('.');
        return host.Contains('.') && !new[] { "localhost", "local", "internal", "lan", "home.arpa" }
            .Any(local => host == local || host.EndsWith("." + local, StringComparison.Ordinal));
    }

    /// <summary>The Translate address for a page, or for selected text when selection is set.</summary>
    internal static string Create(string sourceAddressOrText, string targetLanguage, bool selection)
    {
        if (!Languages.Any(language => language.Code == targetLanguage)) throw new ArgumentException("Choose a listed language.");
        if (selection) return "https://translate.google.com/?sl=auto&tl=" + targetLanguage + "&op=translate&text=" + Uri.EscapeDataString(sourceAddressOrText);
        if (!IsPublicWebAddress(sourceAddressOrText)) throw new ArgumentException("Only public web pages can be translated online.");
        return "https://translate.google.com/translate?sl=auto&tl=" + targetLanguage + "&u=" + Uri.EscapeDataString(sourceAddressOrText);
    }
}
