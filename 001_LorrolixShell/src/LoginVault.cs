using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lorrolix.Shell;

/// <summary>A saved login without its password.</summary>
internal sealed record LoginSummary(string Id, string Origin, string Username);

/// <summary>
/// Saved website logins of the profile, in logins.json. Each password is sealed for the current
/// Windows user (DPAPI) and only unsealed by ReadPassword. Logins come from the editor, from the
/// page capture scripts, or from a browser's password CSV export.
/// </summary>
internal sealed class LoginVault
{
    private const string FileName = "logins.json";
    private const int MaximumLogins = 5000;
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Lorrolix.LoginVault.v1");
    private readonly object gate = new();
    private List<Saved> logins = [];

    internal LoginVault()
    {
        try { logins = [.. ProfileJson.Read<Saved[]>(FileName, 16 * 1024 * 1024) ?? []]; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            LoadError = "Saved logins could not be read. The file was left unchanged. " + exception.Message;
        }
    }

    internal string? LoadError { get; private set; }
    internal IReadOnlyList<LoginSummary> Summaries
    {
        get { lock (gate) return logins.Select(login => new LoginSummary(login.Id, login.Origin, login.Username)).ToArray(); }
    }
    internal event Action? Changed;

    /// <summary>The https origin a login belongs to, or null for any other address.</summary>
    internal static string? Origin(string? address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
        && uri.Host.Length > 0 && uri.UserInfo.Length == 0 ? uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant() : null;

    /// <summary>A login for the same origin and username is replaced.</summary>
    internal void Save(string site, string username, string password)
    {
        var origin = Check(site, username, password);
        Change(list => Put(list, origin, username, password));
    }

    internal string ReadPassword(string id)
    {
        Saved login;
        lock (gate) login = logins.FirstOrDefault(item => item.Id == id) ?? throw new ArgumentException("This saved login no longer exists.");
        var plain = ProtectedData.Unprotect(Convert.FromBase64String(login.Password), Entropy, DataProtectionScope.CurrentUser);
        try { return Encoding.UTF8.GetString(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    internal void Remove(string id) => Change(list => list.RemoveAll(item => item.Id == id));

    /// <summary>Removes every login, replacing a file that could not be read.</summary>
    internal void Clear()
    {
        lock (gate) LoadError = null;
        Change(list => list.Clear());
    }

    /// <summary>
    /// Saves every complete row of a browser password export in one write. Rows for a login
    /// already saved replace it. Returns how many were saved and how many rows were incomplete.
    /// </summary>
    internal (int Saved, int Incomplete) Import(string csvPath)
    {
        var (rows, incomplete) = LoginCsv.Read(csvPath);
        Change(list => { foreach (var row in rows) Put(list, row.Origin, row.Username, row.Password); });
        return (rows.Count, incomplete);
    }

    private static string Check(string site, string username, string password)
    {
        var origin = Origin(site.Trim()) ?? throw new ArgumentException("Enter the https address of the website.");
        if (username.Length > 512 || username.Any(char.IsControl)) throw new ArgumentException("The username is too long or contains control characters.");
        if (password.Length is 0 or > 4096 || password.Contains('\0')) throw new ArgumentException("Enter a password of up to 4,096 characters.");
        return origin;
    }

    private void Put(List<Saved> list, string origin, string username, string password)
    {
        var index = list.FindIndex(item => item.Origin == origin && item.Username == username);
        var plain = Encoding.UTF8.GetBytes(password);
        try
        {
            var saved = new Saved(index < 0 ? Guid.NewGuid().ToString("N") : list[index].Id, origin, username, Convert.ToBase64String(ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser)));
            if (index < 0) list.Add(saved);
            else list[index] = saved;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
        if (list.Count > MaximumLogins) throw new InvalidOperationException("Lorrolix keeps up to 5,000 logins.");
    }

    private void Change(Action<List<Saved>> change)
    {
        lock (gate)
        {
            if (LoadError is not null) throw new InvalidOperationException(LoadError);
            var next = logins.ToList();
            change(next);
            ProfileJson.Write(FileName, next, 16 * 1024 * 1024);
            logins = next;
        }
        Changed?.Invoke();
    }

    private sealed record Saved(string Id, string Origin, string Username, string Password);
}
