using System.Globalization;

namespace Lorrolix.Shell;

/// <summary>Screens text typed or suggested for the address box before it can become a route.</summary>
internal static class NavigationSafety
{
    private static readonly string[] ScriptSchemes = ["javascript:", "vbscript:", "data:"];

    /// <summary>
    /// Refuses empty text, text over 2,048 characters, control characters, invisible formatting
    /// characters (such as right-to-left overrides that disguise an address) and script or data
    /// addresses, which would run in the current page instead of opening one.
    /// </summary>
    internal static bool IsSafeUriText(string? text) =>
        text is { Length: > 0 and <= 2048 }
        && !text.Any(character => char.IsControl(character) || CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.Format)
        && !ScriptSchemes.Any(scheme => text.TrimStart().StartsWith(scheme, StringComparison.OrdinalIgnoreCase));
}
