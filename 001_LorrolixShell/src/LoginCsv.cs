/*
 * Loads a password CSV for preview. Read rejects files over 10 MiB and decodes them as UTF-8 that
 * throws on invalid bytes. Parse then finds the url, username and password columns in the header
 * by accepted aliases. It turns each later record into a Row and counts the ones it cannot use.
 * Records is the quote-aware tokenizer underneath.
 */
using System.IO;
using System.Text;

namespace Lorrolix.Shell;

/// <summary>Reads browser-exported password CSV strictly enough to preview before changing the vault.</summary>
internal static class LoginCsv
{
    internal sealed record Row(string Origin, string Username, string Password);

    internal static (List<Row> Rows, int Incomplete) Read(string path)
    {
        if (new FileInfo(path).Length > 10 * 1024 * 1024) throw new InvalidDataException("The password file is too large.");
        return Parse(File.ReadAllText(path, new UTF8Encoding(false, true)));
    }

    internal static (List<Row> Rows, int Incomplete) Parse(string text)
    {
        var cells = Records(text);
        if (cells.Count == 0) throw new InvalidDataException("The file is empty.");
        var header = cells[0].Select(cell => cell.Trim().ToLowerInvariant()).ToArray();
        // Returns the leftmost header cell that matches any alias, so the order of the alias list
        // does not matter.
        int Column(string[] names) => Array.FindIndex(header, cell => names.Contains(cell));
        var urlColumn = Column(["url", "origin", "login_uri", "website", "origin_url"]);
        var usernameColumn = Column(["username", "login", "login_username", "user", "email"]);
        var passwordColumn = Column(["password", "login_password"]);
        if (urlColumn < 0 || usernameColumn < 0 || passwordColumn < 0) throw new InvalidDataException("This is not a browser password export. It needs url, username and password columns.");
        var rows = new List<Row>();
        var incomplete = 0;
        foreach (var cell in cells.Skip(1))
        {
            // Rows too short to reach all three columns are skipped. They count as incomplete only
            // if some cell has text, so lines of bare commas are ignored silently.
            if (cell.Length <= Math.Max(urlColumn, Math.Max(usernameColumn, passwordColumn)))
            {
                if (cell.Any(value => value.Length > 0)) incomplete++;
                continue;
            }
            var origin = LoginVault.Origin(cell[urlColumn].Trim());
            var username = cell[usernameColumn].Trim();
            // The password is not trimmed, so leading and trailing spaces are kept as part of it.
            var password = cell[passwordColumn];
            // A null origin, a username outside 1 to 512 characters or holding control characters,
            // or a password outside 1 to 4096 characters or holding a NUL makes the row
            // incomplete.
            if (origin is null || username.Length is 0 or > 512 || password.Length is 0 or > 4096 || username.Any(char.IsControl) || password.Contains('\0')) { incomplete++; continue; }
            rows.Add(new Row(origin, username, password));
        }
        return (rows, incomplete);
    }

    static List<string[]> Records(string text)
    {
        var records = new List<string[]>();
        var cells = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (quoted)
            {
                // Inside quotes, a doubled quote gives one literal quote, and commas and line
                // breaks are kept as cell text.
                if (character != '"') cell.Append(character);
                else if (index + 1 < text.Length && text[index + 1] == '"') { cell.Append('"'); index++; }
                else quoted = false;
                continue;
            }
            // A quote can open anywhere in a cell, so a"b"c reads as abc.
            if (character == '"') { quoted = true; continue; }
            if (character == ',') { cells.Add(cell.ToString()); cell.Clear(); continue; }
            if (character is '\n' or '\r')
            {
                // CRLF counts as one line break instead of producing an empty record.
                if (character == '\r' && index + 1 < text.Length && text[index + 1] == '\n') index++;
                cells.Add(cell.ToString()); cell.Clear();
                // Lines made of a single empty cell are not recorded.
                if (cells.Count > 1 || cells[0].Length > 0) records.Add(cells.ToArray());
                cells.Clear();
                // The check runs after each added record, including the header, so the 5001st
                // record throws.
                if (records.Count > 5000) throw new InvalidDataException("The password file has too many rows.");
                continue;
            }
            cell.Append(character);
        }
        // Keeps a last record that has no trailing line break.
        if (cell.Length > 0 || cells.Count > 0) { cells.Add(cell.ToString()); records.Add(cells.ToArray()); }
        return records;
    }
}
