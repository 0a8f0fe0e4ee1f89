using QRCoder;

namespace Lorrolix.Shell;

/// <summary>
/// What would be shared: the exact address, or why it cannot be. A link that may carry a sign-in
/// token or signed access needs the user's confirmation first.
/// </summary>
internal sealed record PhoneHandoffPreview(string Destination, bool RequiresConfirmation, string? Error)
{
    internal bool CanCopy => Error is null;
}

/// <summary>Shares a web page to a phone as a QR code made on this computer.</summary>
internal static class PhoneHandoffService
{
    private static readonly string[] SensitiveWords =
        ["token", "code", "auth", "key", "sig", "signature", "session", "secret", "password", "ticket", "credential", "otp", "jwt"];

    internal static PhoneHandoffPreview Preview(string? address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.Host.Length == 0)
            return new(address ?? "", false, "Only web pages (http or https) can be shared to a phone.");
        if (uri.UserInfo.Length > 0)
            return new(address!, false, "This address contains a user name or password, so it is not shared.");
        var destination = uri.AbsoluteUri;
        if (destination.Length > 2000)
            return new(destination, false, "This address is too long for a QR code. Copy it another way.");
        // Parameter names in the query or fragment such as "token" or "X-Amz-Signature" mark signed
        // access.
        var parameters = (uri.Query.TrimStart('?') + "&" + uri.Fragment.TrimStart('#')).Split('&', ';')
            .Select(part => Uri.UnescapeDataString(part.Split('=')[0]).ToLowerInvariant());
        var sensitive = parameters.Any(part => SensitiveWords.Any(word => part.Contains(word, StringComparison.Ordinal)));
        return new(destination, sensitive, null);
    }

    /// <summary>A PNG with 4 pixels per module and no quiet zone; the dialog draws the margin.</summary>
    internal static byte[] GeneratePng(PhoneHandoffPreview preview, bool confirmed)
    {
        if (preview.Error is not null) throw new InvalidOperationException(preview.Error);
        if (preview.RequiresConfirmation && !confirmed) throw new InvalidOperationException("Confirm sharing this link first.");
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(preview.Destination, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(4, false);
    }
}
