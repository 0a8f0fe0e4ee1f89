/*
 * Keeps a set of cards in one file, encrypted with AES-GCM under a random 32 byte master key,
 * which is in turn wrapped under the key of each unlock way. The whole file is then sealed with
 * DPAPI for the current Windows user. Callers derive a way's key with KeyFromText or
 * KeyFromSignature from that way's salt, then call Open to get an OpenVault that holds the master
 * key; SaveCards, AddWay and RemoveWay need that OpenVault passed back. Each file-touching
 * operation holds the gate lock, reads the file afresh, and rewrites or deletes it as a whole when
 * anything changes, so only the path is kept between calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lorrolix.Shell;

/// <summary>
/// The card vault: envelope encryption with more than one way in.
///
/// One random 32 byte master key opens the cards. That key is wrapped once with
/// every way in, and every unwrap checks its tag.
///
/// Text ways stretch with PBKDF2 over 600000 rounds. Hello has no secret to
/// stretch: it hands back a signature, and that signature is what the wrapping
/// key is derived from.
/// </summary>
internal sealed class CardVault
{
    /// <summary>
    /// Passed as the DPAPI optional entropy in both Read and Write, so unsealing needs the same
    /// bytes as sealing.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Lorrolix.CardVault.v1");

    internal const string Password = "password";
    internal const string Words = "words";
    internal const string Computer = "computer";
    internal const string Hello = "hello";

    /// <summary>
    /// PBKDF2 round count used by KeyFromText; changing it gives different keys, so existing text
    /// ways would no longer unwrap.
    /// </summary>
    private const int Iterations = 600000;
    private const int MaximumCards = 40;
    private const int MaximumWays = 8;
    private readonly string path;
    /// <summary>
    /// Guards every read-modify-write of the file, so two calls on one instance cannot interleave
    /// and lose an update.
    /// </summary>
    private readonly object gate = new();

    /// <summary>Raised after the file changes.</summary>
    internal event Action? Changed;

    public CardVault( string path )
    {
        this.path = path;
    }

    internal bool Exists => File.Exists( this.path );

    /// <summary>
    /// Works without any key: the card count and authenticator flag sit in the file's plain summary
    /// fields, and the UnlockWay copies leave out salts, nonces and wrapped keys. A missing file
    /// yields zero cards and no ways.
    /// </summary>
    internal ( int Cards, bool Authenticator, UnlockWay[] Ways ) Look()
    {
        lock( this.gate )
        {
            var file = this.Exists ? this.Read() : null;

            return file is null
                ? ( 0, false, Array.Empty<UnlockWay>() )
                : ( file.Cards, file.Authenticator, file.Ways
                    .Select( way => new UnlockWay( way.Id, way.Kind, way.Title, way.Added ) )
                    .ToArray() );
        }
    }

    /// <summary>The wrapping salt of one way, so the caller can derive its key.</summary>
    internal byte[] SaltOf( string wayId )
    {
        lock( this.gate )
        {
            return Way( this.Read(), wayId ).Salt;
        }
    }

    internal static byte[] NewSalt()
    {
        return RandomNumberGenerator.GetBytes( 32 );
    }

    /// <summary>
    /// NFC normalization makes text typed with composed and decomposed accents give the same bytes
    /// and so the same key. The 32 byte output fits the AES-256 key that AesGcm needs.
    /// </summary>
    internal static byte[] KeyFromText( string text, byte[] salt )
    {
        var bytes = Encoding.UTF8.GetBytes( text.Normalize( NormalizationForm.FormC ) );

        try
        {
            return Rfc2898DeriveBytes.Pbkdf2( bytes, salt, Iterations,
                HashAlgorithmName.SHA512, 32 );
        }
        finally
        {
            // Clears the UTF-8 copy of the secret, even when derivation throws.
            CryptographicOperations.ZeroMemory( bytes );
        }
    }

    /// <summary>
    /// HKDF with SHA-256 turns the signature into a 32 byte key, using the way's salt and a fixed
    /// info label.
    /// </summary>
    internal static byte[] KeyFromSignature( byte[] signature, byte[] salt )
    {
        return HKDF.DeriveKey( HashAlgorithmName.SHA256, signature, 32, salt,
            "Lorrolix.CardVault.Hello"u8.ToArray() );
    }

    /// <summary>How long a throttled open has to wait yet, if it does at all.</summary>
    internal TimeSpan? Wait()
    {
        lock( this.gate )
        {
            if( !this.Exists )
            {
                return null;
            }

            // RetryAfter is default (the year-one minimum) when not throttled, so the difference
            // is negative and null is returned.
            var wait = this.Read().RetryAfter - DateTimeOffset.UtcNow;

            return wait > TimeSpan.Zero ? wait : null;
        }
    }

    /// <summary>
    /// Unwrap the master key with one way and open the cards.
    /// </summary>
    /// <param name="wayId">The way being used.</param>
    /// <param name="key">The way's key. Zeroed here, whatever happens.</param>
    internal OpenVault? Open( string wayId, byte[] key )
    {
        lock( this.gate )
        {
            try
            {
                var file = this.Read();

                // Refuses before any decryption is tried, so wrong guesses during the wait neither
                // count nor get checked.
                if( file.RetryAfter > DateTimeOffset.UtcNow )
                {
                    throw new InvalidOperationException( "Too many wrong tries. Wait a moment." );
                }

                var way = Way( file, wayId );
                var master = new byte[32];

                try
                {
                    using var aes = new AesGcm( key, 16 );
                    // A wrong key fails the GCM tag check and throws CryptographicException
                    // instead of producing a bad master key.
                    aes.Decrypt( way.Nonce, way.Key, way.Tag, master, About( file.VaultId, way.Id ) );
                }
                catch( CryptographicException )
                {
                    // Counts the failure in the file. For example, Failures 4 plus this one gives
                    // 5, which writes Failures 0 and RetryAfter now plus 30 seconds; at 2 it
                    // writes 3 with no wait.
                    var failures = file.Failures + 1;

                    this.Write( file with
                    {
                        Failures = failures >= 5 ? 0 : failures,
                        RetryAfter = failures < 5
                            ? default
                            : DateTimeOffset.UtcNow.AddSeconds( 30 )
                    } );

                    // Say nothing about which way failed or why.
                    return null;
                }

                // Runs outside the catch above, so a body that does not decrypt or parse throws
                // instead of counting as a wrong try.
                var cards = OpenBody( file, master );

                // Clears the counter only when needed, to avoid a rewrite on every clean open.
                if( file.Failures != 0 || file.RetryAfter != default )
                {
                    this.Write( file with { Failures = 0, RetryAfter = default } );
                }

                return new OpenVault( this, master, cards.Cards, cards.Authenticator, cards.LastStep );
            }
            finally
            {
                // Zeroes the caller's key on every path, including throttling, an unknown way and
                // failure.
                CryptographicOperations.ZeroMemory( key );
            }
        }
    }

    internal OpenVault Create( string kind, string title, byte[] salt, byte[] key )
    {
        lock( this.gate )
        {
            if( this.Exists )
            {
                throw new InvalidOperationException( "There already is a vault." );
            }

            // The master key goes to the returned OpenVault and is not zeroed here.
            var master = RandomNumberGenerator.GetBytes( 32 );
            var vaultId = Guid.NewGuid().ToString( "N" );

            try
            {
                // Creates a first way and an empty body; Save enforces the card limit and fires
                // Changed.
                this.Save( vaultId, master, new[] { Wrap( vaultId, master, kind, title, salt, key ) },
                    new Inside( Array.Empty<SavedCard>(), null, 0 ) );
            }
            finally
            {
                CryptographicOperations.ZeroMemory( key );
            }

            return new OpenVault( this, master, Array.Empty<SavedCard>(), null, 0 );
        }
    }

    /// <summary>Remove the file.</summary>
    internal void Destroy()
    {
        lock( this.gate )
        {
            if( this.Exists )
            {
                File.Delete( this.path );
            }
        }

        // Fires outside the lock, and even when there was no file.
        this.Changed?.Invoke();
    }

    internal void SaveCards( OpenVault open )
    {
        lock( this.gate )
        {
            var file = this.Read();

            // Keeps the vault id and ways from the file and re-encrypts the body. Because Save
            // writes Failures 0 and RetryAfter default, saving also ends any throttle.
            this.Save( file.VaultId, open.Key, file.Ways,
                new Inside( open.Cards.ToArray(), open.Authenticator, open.LastStep ) );
        }
    }

    /// <summary>Add a way in. Only while unlocked, since it needs the master key.</summary>
    internal void AddWay( OpenVault open, string kind, string title, byte[] salt, byte[] key )
    {
        lock( this.gate )
        {
            try
            {
                var file = this.Read();

                // Proves the caller really has the master key.
                OpenBody( file, open.Key );

                // The limit is checked after the key proof, so a bad OpenVault throws
                // CryptographicException first.
                if( file.Ways.Length >= MaximumWays )
                {
                    throw new InvalidOperationException(
                        "A vault can have up to " + MaximumWays + " ways in." );
                }

                var ways = file.Ways.Concat( new[] { Wrap( file.VaultId, open.Key, kind, title, salt, key ) } )
                    .ToArray();

                this.Write( file with { Ways = ways } );
            }
            finally
            {
                CryptographicOperations.ZeroMemory( key );
            }
        }

        this.Changed?.Invoke();
    }

    internal void RemoveWay( OpenVault open, string wayId )
    {
        lock( this.gate )
        {
            var file = this.Read();

            // Same proof as in AddWay. An id that matches no way leaves the list unchanged but
            // still rewrites the file.
            OpenBody( file, open.Key );

            // Checks the count before filtering, so with two ways either one can go, and the last
            // remaining way cannot be removed.
            if( file.Ways.Length <= 1 )
            {
                throw new InvalidOperationException(
                    "This is the only way in. Add another one first." );
            }

            this.Write( file with { Ways = file.Ways.Where( way => way.Id != wayId ).ToArray() } );
        }

        this.Changed?.Invoke();
    }

    private static Wrapped Wrap( string vaultId, byte[] master, string kind, string title,
        byte[] salt, byte[] key )
    {
        var id = Guid.NewGuid().ToString( "N" );
        // A fresh random 12 byte nonce per wrap keeps nonces distinct even when the same way key
        // wraps again.
        var nonce = RandomNumberGenerator.GetBytes( 12 );
        var wrapped = new byte[32];
        var tag = new byte[16];

        using var aes = new AesGcm( key, 16 );

        // The associated data ties this wrap to the vault id and to this way's new id; it has to
        // be rebuilt identically in Open.
        aes.Encrypt( nonce, master, wrapped, tag, About( vaultId, id ) );

        // Titles are cut to their first 60 chars.
        return new Wrapped( id, kind, title.Length > 60 ? title[..60] : title,
            DateTimeOffset.UtcNow, salt, nonce, wrapped, tag );
    }

    /// <summary>
    /// Bind every unwrap and the cards to this file and to this way. Cutting and
    /// pasting a wrapped master key elsewhere therefore does not decrypt.
    /// </summary>
    private static byte[] About( string vaultId, string part )
    {
        // Parts are either a way id, which is 32 hex digits, or "body", so the two kinds of
        // associated data never coincide.
        return Encoding.UTF8.GetBytes( "Lorrolix.CardVault.v1|" + vaultId + "|" + part );
    }

    /// <summary>
    /// Throws ArgumentException when no way has this id, for example after it was removed
    /// elsewhere.
    /// </summary>
    private static Wrapped Way( File_ file, string id )
    {
        return file.Ways.FirstOrDefault( way => way.Id == id )
               ?? throw new ArgumentException( "That way in no longer exists." );
    }

    private static Inside OpenBody( File_ file, byte[] master )
    {
        // GCM ciphertext is as long as the plaintext, so the buffer matches the body length.
        var bytes = new byte[file.Body.Length];

        try
        {
            using var aes = new AesGcm( master, 16 );

            aes.Decrypt( file.Nonce, file.Body, file.Tag, bytes, About( file.VaultId, "body" ) );

            return JsonSerializer.Deserialize<Inside>( bytes )
                   ?? throw new InvalidDataException( "The card vault is damaged." );
        }
        finally
        {
            // Wipes the decrypted JSON once it has been parsed.
            CryptographicOperations.ZeroMemory( bytes );
        }
    }

    /// <summary>Re-wrap the body with a fresh nonce. The master key stays.</summary>
    private void Save( string vaultId, byte[] master, Wrapped[] ways, Inside inside )
    {
        // Checked before anything is encrypted or written, so too many cards leave the file
        // untouched.
        if( inside.Cards.Length > MaximumCards )
        {
            throw new InvalidOperationException( "The vault holds up to " + MaximumCards + " cards." );
        }

        var json = JsonSerializer.SerializeToUtf8Bytes( inside );
        var nonce = RandomNumberGenerator.GetBytes( 12 );
        var body = new byte[json.Length];
        var tag = new byte[16];

        try
        {
            using var aes = new AesGcm( master, 16 );

            aes.Encrypt( nonce, json, body, tag, About( vaultId, "body" ) );
        }
        finally
        {
            CryptographicOperations.ZeroMemory( json );
        }

        // The card count and authenticator flag are copied out in plain form so Look can report
        // them while the vault is locked; the failure state is reset.
        this.Write( new File_( 1, vaultId, inside.Cards.Length, inside.Authenticator is not null,
            ways, nonce, body, tag, 0, default ) );

        this.Changed?.Invoke();
    }

    private File_ Read()
    {
        // Caps the size at 1 MiB before reading anything into memory.
        if( new FileInfo( this.path ).Length > 1024 * 1024 )
        {
            throw new InvalidDataException( "The card vault is too large." );
        }

        var sealedBytes = File.ReadAllBytes( this.path );
        // Throws CryptographicException if the data was sealed for another user or with other
        // entropy.
        var bytes = ProtectedData.Unprotect( sealedBytes, Entropy, DataProtectionScope.CurrentUser );
        var file = JsonSerializer.Deserialize<File_>( bytes );

        // Accepts only version 1 with ways and a body present; anything else counts as damaged.
        return file is not null && file.Version == 1 && file.Ways is not null && file.Body is not null
            ? file
            : throw new InvalidDataException( "The card vault is damaged." );
    }

    private void Write( File_ file )
    {
        Directory.CreateDirectory( Path.GetDirectoryName( this.path )! );

        var temporary = this.path + "." + Guid.NewGuid().ToString( "N" ) + ".tmp";

        try
        {
            // CreateNew with a random name never opens an existing file, and Flush(true) pushes
            // the bytes to disk before the move.
            using( var stream = new FileStream( temporary, FileMode.CreateNew, FileAccess.Write,
                       FileShare.None ) )
            {
                var json = JsonSerializer.SerializeToUtf8Bytes( file );

                stream.Write( ProtectedData.Protect( json, Entropy, DataProtectionScope.CurrentUser ) );
                stream.Flush( true );
            }

            // Replaces the vault in one move, so readers see either the old or the new file, never
            // half of one.
            File.Move( temporary, this.path, true );
        }
        finally
        {
            // Only remains if something failed before the move; it is removed so stray temp files
            // do not pile up.
            if( File.Exists( temporary ) )
            {
                File.Delete( temporary );
            }
        }
    }

    /// <summary>One way in, with the master key wrapped under it.</summary>
    private sealed record Wrapped(
        string Id,
        string Kind,
        string Title,
        DateTimeOffset Added,
        byte[] Salt,
        byte[] Nonce,
        byte[] Key,
        byte[] Tag );

    /// <summary>
    /// The whole sealed file: a plain summary, the wrapped master keys, the encrypted body with its
    /// nonce and tag, and the throttle state.
    /// </summary>
    private sealed record File_(
        int Version,
        string VaultId,
        int Cards,
        bool Authenticator,
        Wrapped[] Ways,
        byte[] Nonce,
        byte[] Body,
        byte[] Tag,
        int Failures,
        DateTimeOffset RetryAfter );

    /// <summary>What is inside, once the vault is open.</summary>
    private sealed record Inside( SavedCard[] Cards, byte[]? Authenticator, long LastStep );
}
