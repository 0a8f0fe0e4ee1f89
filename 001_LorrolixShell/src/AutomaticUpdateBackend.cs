/*
 * Checks a release manifest for the chosen channel, downloads the installer it names into the
 * updates directory, and hands that installer to a hash-checked PowerShell helper script.
 * CheckAsync must succeed first, because it sets the staged manifest that the later steps need.
 * DownloadAsync then streams the installer, limits its size, checks its hash and runs the helper
 * in verify-only mode. PrepareRestartAsync repeats those checks just before Restart launches the
 * helper for real. The staged manifest, the staged path and the verified helper text are shared
 * between these calls, and a new check or a channel change clears the staged values.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Lorrolix.Shell;

internal sealed class AutomaticUpdateBackend : IAutomaticUpdateBackend
{
    private readonly AutomaticUpdateConfiguration? configuration;
    private readonly Version current;
    private readonly string installDirectory,profileArgument,root,helper;
    private readonly HttpClient client;
    private AutomaticUpdateManifest? staged;private string? stagedPath,verifiedHelperScript;
    internal AutomaticUpdateBackend(AutomaticUpdateConfiguration? configuration,Version current,string installDirectory,string profileArgument)
    {
        // Redirects, cookies and credentials are all off, so each request reaches only the exact
        // URI given; connecting may take 10 seconds, a whole request 20 minutes.
        client=new(new SocketsHttpHandler{AllowAutoRedirect=false,UseCookies=false,Credentials=null,AutomaticDecompression=DecompressionMethods.None,ConnectTimeout=TimeSpan.FromSeconds(10)}){Timeout=TimeSpan.FromMinutes(20)};
        this.configuration=configuration;
        // An unset Build (-1) becomes 0, so a current version of 1.2 is held as 1.2.0 and compares
        // equal to a manifest version "1.2.0" in CheckAsync.
        this.current=new(current.Major,current.Minor,Math.Max(0,current.Build));
        this.installDirectory=Path.GetFullPath(installDirectory);
        this.profileArgument=profileArgument;
        root=AppEdition.UpdatesDirectory;
        helper=Path.Combine(installDirectory,"Update","update-helper.ps1");
        Preferences=ReadPreferences();
    }
    internal AutomaticUpdatePreferences Preferences{get;private set;}
    public bool Configured=>configuration is not null;

    private AutomaticUpdatePreferences ReadPreferences()
    {
        try
        {
            string p=Path.Combine(root,"preferences.json");
            // A missing file throws FileNotFoundException (an IOException) here; that case, files
            // over 4096 bytes and unreadable JSON all give the stable channel with automatic
            // updates on.
            if(new FileInfo(p).Length>4096)return new("stable",true);
            AutomaticUpdatePreferences? result=System.Text.Json.JsonSerializer.Deserialize<AutomaticUpdatePreferences>(File.ReadAllText(p));
            // A JSON null or any channel other than stable or preview also gives the default.
            return result is not null&&result.Channel is "stable" or "preview"?result:new("stable",true);
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException){return new("stable",true);}
    }

    internal void SavePreferences(string channel,bool automatic)
    {
        if(channel is not ("stable" or "preview"))throw new ArgumentException("Unknown update channel.");
        // Checked before the directory is created, so a link anywhere above it is refused.
        AssertNoLinks(root);
        Directory.CreateDirectory(root);
        AutomaticUpdatePreferences preferences=new(channel,automatic);
        // Write first, then replace the previous file in one move.
        string temporary=Path.Combine(root,Guid.NewGuid().ToString("N")+".tmp");
        File.WriteAllText(temporary,System.Text.Json.JsonSerializer.Serialize(preferences));
        File.Move(temporary,Path.Combine(root,"preferences.json"),overwrite:true);
        bool changed=Preferences.Channel!=preferences.Channel;
        Preferences=preferences;
        // The staged release came from the old channel's endpoint, so it is dropped and CheckAsync
        // must run again.
        if(changed){staged=null;stagedPath=null;}
    }

    /// <summary>
    /// The null-forgiving operator is reached only after callers have checked configuration.
    /// </summary>
    private Uri Endpoint=>Preferences.Channel=="preview"?configuration!.Preview:configuration!.Stable;
    public async Task<bool> CheckAsync(CancellationToken cancellation)
    {
        // Cleared before any early return, so a failed or unconfigured check leaves nothing
        // staged.
        staged=null;
        stagedPath=null;
        if(configuration is null)return false;
        RequireInstalledLocation();
        // The manifest body is capped at 64 KiB.
        byte[] body=await FetchAsync(Endpoint,65536,cancellation).ConfigureAwait(false);
        staged=AutomaticUpdateSecurity.ReadManifest(body,configuration.ManifestPublicKeyPem,Endpoint,Preferences.Channel,current);
        // A manifest naming the installed version means no update; e.g. "1.2.0" against a current
        // 1.2 returns false and stages nothing.
        if(Version.Parse(staged.Version)==current){staged=null;return false;}
        return true;
    }
    public async Task DownloadAsync(CancellationToken cancellation)
    {
        using CancellationTokenSource deadline=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // Adds a 20-minute cap on top of the caller's token.
        deadline.CancelAfter(TimeSpan.FromMinutes(20));
        cancellation=deadline.Token;
        AutomaticUpdateManifest manifest=staged??throw new InvalidOperationException("No verified release selected.");
        AssertNoLinks(root);
        Directory.CreateDirectory(root);
        // A random name, opened with CreateNew below, so an existing file is never reused or
        // overwritten.
        string path=Path.Combine(root,Guid.NewGuid().ToString("N")+".exe");
        try
        {
            using HttpResponseMessage response=await client.GetAsync(new Uri(manifest.Url),HttpCompletionOption.ResponseHeadersRead,cancellation).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // Content-Length is checked when sent; when absent, the loop below enforces the limit.
            if(response.Content.Headers.ContentLength is long length&&length!=manifest.ByteLength)throw new InvalidDataException("Unexpected installer size.");
            await using Stream input=await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
            await using FileStream output=new(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);
            byte[] buffer=new byte[81920];long total=0;int read;
            while((read=await input.ReadAsync(buffer,cancellation).ConfigureAwait(false))>0)
            {
                // E.g. with ByteLength 1000, a server sending 1001 bytes fails on the chunk that
                // crosses 1000; a shorter body is not rejected here.
                if((total+=read)>manifest.ByteLength)throw new InvalidDataException("Update exceeded its declared size.");
                await output.WriteAsync(buffer.AsMemory(0,read),cancellation).ConfigureAwait(false);
            }
            await AutomaticUpdateSecurity.VerifyHashAsync(path,manifest,cancellation).ConfigureAwait(false);
            await VerifyHelperAndInstallerAsync(path,manifest,cancellation).ConfigureAwait(false);
            // Set only after the hash and publisher checks pass.
            stagedPath=path;
        }
        catch{try{File.Delete(path);}catch(IOException){}throw;}
    }
    private async Task<byte[]> FetchAsync(Uri uri,int maximum,CancellationToken cancellation)
    {
        using CancellationTokenSource deadline=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // Fetches get a 20-second cap on top of the caller's token.
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        cancellation=deadline.Token;
        // HTTPS is required before any request is sent.
        AutomaticUpdateSecurity.RequireHttps(uri);
        using HttpResponseMessage response=await client.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,cancellation).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A missing Content-Length compares as false, so only the loop limits such a body.
        if(response.Content.Headers.ContentLength>maximum)throw new InvalidDataException("Update manifest too large.");
        await using Stream input=await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        using MemoryStream output=new();byte[] buffer=new byte[8192];int read;
        while((read=await input.ReadAsync(buffer,cancellation).ConfigureAwait(false))>0)
        {
            // The cap counts the bytes actually received, in checked arithmetic.
            if(checked(output.Length+read)>maximum)throw new InvalidDataException("Update manifest too large.");
            output.Write(buffer,0,read);
        }
        return output.ToArray();
    }
    public async Task PrepareRestartAsync(CancellationToken cancellation)
    {
        RequireInstalledLocation();
        // The staged manifest must also not have passed its expiry time.
        if(staged is null||stagedPath is null||staged.ExpiresUtc<=DateTimeOffset.UtcNow)throw new InvalidOperationException("Check for a fresh update before restarting.");
        // The verified installer may sit idle after its prompt. Re-check it and
        // the exact helper immediately before process start so a local swap cannot
        // proceed between the download boundary and handoff.
        await AutomaticUpdateSecurity.VerifyHashAsync(stagedPath,staged,cancellation).ConfigureAwait(false);
        await VerifyHelperAndInstallerAsync(stagedPath,staged,cancellation).ConfigureAwait(false);
    }
    private async Task VerifyHelperAndInstallerAsync(string path,AutomaticUpdateManifest manifest,CancellationToken cancellation)
    {
        // Both trusted hashes must be 64-character hex SHA-256 strings before anything runs.
        if(configuration is null||configuration.HelperSha256.Length!=64||configuration.PublisherCertificateSha256.Length!=64)throw new InvalidDataException("Production update trust is incomplete.");
        AssertNoLinks(helper);AssertNoLinks(path);
        // Hash the bytes read from disk; only these verified bytes are executed
        // later, so the file on disk is not read again.
        byte[] bytes=await File.ReadAllBytesAsync(helper,cancellation).ConfigureAwait(false);
        // FixedTimeEquals compares the digests; FromHexString throws on non-hex text.
        if(!CryptographicOperations.FixedTimeEquals(SHA256.HashData(bytes),Convert.FromHexString(configuration.HelperSha256)))throw new CryptographicException("The update helper is not trusted.");
        // Remove a possible UTF-8 BOM from the verified Unicode text before
        // encoding it deterministically as UTF-16 for the child process.
        verifiedHelperScript=Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        using Process signature=Process.Start(HelperProcess(path,manifest,true))??throw new IOException("Could not verify installer publisher.");
        using CancellationTokenRegistration cancel=cancellation.Register(()=>{try{signature.Kill();}catch(InvalidOperationException){}});
        // If the token fires, the registration above kills the child process.
        await signature.WaitForExitAsync(cancellation).ConfigureAwait(false);
        // Any nonzero exit code from the verify-only run rejects the installer.
        if(signature.ExitCode!=0)throw new CryptographicException("Windows did not trust the expected installer publisher.");
    }
    private ProcessStartInfo HelperProcess(string path,AutomaticUpdateManifest manifest,bool verifyOnly)
    {
        // PowerShell single-quoted literal with embedded quotes doubled: O'Neil becomes 'O''Neil'.
        static string Literal(string value)=>"'"+value.Replace("'","''",StringComparison.Ordinal)+"'";
        // A fixed path under the system folder to Windows PowerShell.
        ProcessStartInfo start=new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe")){UseShellExecute=false,CreateNoWindow=true};
        // VerifyHelperAndInstallerAsync must have run first to fill this text.
        if(verifiedHelperScript is null)throw new CryptographicException("The update helper has not been verified.");
        // In-memory executable text cannot race a locally replaced file. A call
        // operator form safely allows a quoted script body to reference variables.
        string command="& {\n"+verifiedHelperScript+"\n} -Installer "+Literal(path)+" -Sha256 "+Literal(manifest.Sha256)+" -PublisherSha256 "+Literal(configuration!.PublisherCertificateSha256)+" -InstallDirectory "+Literal(installDirectory)+" -ParentId "+Environment.ProcessId+" -ExpectedVersion "+Literal(manifest.Version);
        if(verifyOnly)command+=" -VerifyOnly";
        if(!string.IsNullOrEmpty(profileArgument))command+=" -ProfileArgument "+Literal(profileArgument);
        // EncodedCommand takes Base64 of UTF-16LE text, so the script and its arguments pass
        // through no command-line quoting; each switch is its own ArgumentList entry.
        foreach(string argument in new[]{"-NoLogo","-NoProfile","-NonInteractive","-ExecutionPolicy","Bypass","-EncodedCommand",Convert.ToBase64String(Encoding.Unicode.GetBytes(command))})start.ArgumentList.Add(argument);
        return start;
    }
    public void Restart()
    {
        // No checks run here; PrepareRestartAsync is expected to have just run them.
        if(staged is null||stagedPath is null)throw new InvalidOperationException("No prepared update.");
        using Process process=Process.Start(HelperProcess(stagedPath,staged,false))??throw new IOException("Could not start the update helper.");
    }
    private void RequireInstalledLocation()
    {
        string managed=AppEdition.InstallDirectory;
        // Comparison trims a trailing separator and ignores case; install-state.ini must also
        // exist.
        if(!string.Equals(Path.TrimEndingDirectorySeparator(installDirectory),managed,StringComparison.OrdinalIgnoreCase)||!File.Exists(Path.Combine(installDirectory,"install-state.ini")))
            throw new InvalidOperationException("Automatic installation requires the managed per-user Lorrolix installation. Development and portable copies cannot install updates.");
        AssertNoLinks(installDirectory);
    }
    private static void AssertNoLinks(string path)
    {
        // Walks from the full path up to the drive root, testing each existing component; missing
        // ones are skipped, so a directory not yet created passes.
        for(string? cursor=Path.GetFullPath(path);cursor is not null;cursor=Path.GetDirectoryName(cursor))
        {
            try{if((File.GetAttributes(cursor)&FileAttributes.ReparsePoint)!=0)throw new IOException("Update paths cannot use links.");}
            catch(FileNotFoundException){}catch(DirectoryNotFoundException){}
        }
    }
    /// <summary>
    /// Releases the shared HttpClient.
    /// </summary>
    public void Dispose()=>client.Dispose();
}
