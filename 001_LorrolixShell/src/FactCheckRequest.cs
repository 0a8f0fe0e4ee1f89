namespace Lorrolix.Shell;

/// <summary>
/// Builds the address that hands a text selection to the fact-checking page.
/// </summary>
internal static class FactCheckRequest
{
    internal const int MaximumSelectionCharacters = 4000;

    /// <summary>
    /// The length is measured before whitespace is collapsed, so spaces count toward the 4,000.
    /// </summary>
    internal static bool IsEligible(string selection)
        => !string.IsNullOrWhiteSpace(selection)
            && selection.Length <= MaximumSelectionCharacters;

    /// <summary>
    /// Appends the selection, with whitespace runs collapsed to single spaces and
    /// escaped, as the page address's fragment.
    /// </summary>
    internal static string Address(string pageAddress, string selection)
    {
        if (!IsEligible(selection))
            throw new ArgumentException(
                "Select between 1 and 4,000 characters, then try Fact check this again.");

        // A null separator splits on any whitespace. Dropping empty entries collapses runs, so "a
        // \n\t b" becomes "a b".
        string normalized = string.Join(' ', selection.Split(default(char[]),
            StringSplitOptions.RemoveEmptyEntries));
        return pageAddress + "#" + Uri.EscapeDataString(normalized);
    }
}
