/*
 * Checks a signed update manifest and then the downloaded installer against it. ReadManifest
 * verifies an RSA-PSS SHA-256 signature over the raw payload before trusting any field, then
 * bounds every manifest value. VerifyHashAsync later compares the file's length and SHA-256 digest
 * with the manifest. Parsing faults are rethrown as InvalidDataException.
 */
using System.IO;
using System.Text.Json;
namespace Lorrolix.Shell;
internal sealed record AutomaticUpdateManifest(int Schema, string Channel, string Version, DateTimeOffset ExpiresUtc, string Url, long ByteLength, string Sha256);
internal static class AutomaticUpdateSecurity
{
 /// <summary>
 /// 2 GiB, that is 2,147,483,648 bytes.
 /// </summary>
 internal const long MaximumPackageBytes = 2L * 1024 * 1024 * 1024;
 internal static AutomaticUpdateManifest ReadManifest(byte[] bytes,string publicKey,Uri endpoint,string channel,Version current){if(bytes.Length>64*1024)throw new InvalidDataException("Update manifest exceeds its limit.");try{var envelope=JsonSerializer.Deserialize<Envelope>(bytes)??throw new InvalidDataException("Empty update manifest.");var payload=Convert.FromBase64String(envelope.Payload);using var rsa=System.Security.Cryptography.RSA.Create();rsa.ImportFromPem(publicKey);if(rsa.KeySize<3072||!rsa.VerifyData(payload,Convert.FromBase64String(envelope.Signature),System.Security.Cryptography.HashAlgorithmName.SHA256,System.Security.Cryptography.RSASignaturePadding.Pss))throw new System.Security.Cryptography.CryptographicException("The update publisher signature is invalid.");var manifest=JsonSerializer.Deserialize<AutomaticUpdateManifest>(payload)??throw new InvalidDataException("Empty signed update manifest.");RequireHttps(endpoint);if(manifest.Schema!=1||manifest.Channel!=channel||channel is not ("stable" or "preview" or "early")||manifest.Version is not {Length:>0}||manifest.Version.Split('.').Length!=3||!Version.TryParse(manifest.Version,out var v)||v<current||v.Revision>0||manifest.ExpiresUtc<=DateTimeOffset.UtcNow||manifest.ExpiresUtc>DateTimeOffset.UtcNow.AddDays(14)||manifest.ByteLength is<1or>MaximumPackageBytes||manifest.Sha256?.Length!=64||!manifest.Sha256.All(Uri.IsHexDigit)||!Uri.TryCreate(manifest.Url,UriKind.Absolute,out var u))throw new InvalidDataException("The signed release is expired, incompatible, or outside its bounds.");RequireHttps(u);if(u.GetLeftPart(UriPartial.Authority)!=endpoint.GetLeftPart(UriPartial.Authority)||!u.AbsolutePath.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The update installer must belong to the configured HTTPS origin.");return manifest;}catch(Exception e) when(e is FormatException or JsonException or NullReferenceException)
 {throw new InvalidDataException("Malformed signed update manifest.",e);}}
 /// <summary>
 /// Requires an absolute https address that is not loopback, has no user info or fragment, and is
 /// at most 2048 characters.
 /// </summary>
 internal static void RequireHttps(Uri uri){if(!uri.IsAbsoluteUri||uri.Scheme!="https"||uri.IsLoopback||!string.IsNullOrEmpty(uri.UserInfo)||!string.IsNullOrEmpty(uri.Fragment)||uri.AbsoluteUri.Length>2048)throw new InvalidDataException("Updates require a configured HTTPS address.");}
 /// <summary>
 /// The length is checked before hashing, so a wrong-sized file fails without being read.
 /// FixedTimeEquals compares the digest with the decoded hex, which may be in either case.
 /// </summary>
 internal static async Task VerifyHashAsync(string path,AutomaticUpdateManifest manifest,CancellationToken cancellation){await using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(stream.Length!=manifest.ByteLength)throw new System.Security.Cryptography.CryptographicException("Update installer length mismatch.");if(!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(await System.Security.Cryptography.SHA256.HashDataAsync(stream,cancellation).ConfigureAwait(false),Convert.FromHexString(manifest.Sha256)))throw new System.Security.Cryptography.CryptographicException("Update installer was changed or corrupted.");}
 /// <summary>
 /// Both members are base64 text, and the signature covers the decoded Payload bytes.
 /// </summary>
 private sealed record Envelope(string Payload,string Signature);
}
