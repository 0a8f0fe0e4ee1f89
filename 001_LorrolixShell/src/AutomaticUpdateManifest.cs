/*
 * Holds one release's fields as read from a verified update manifest.
 */
namespace Lorrolix.Shell;

internal sealed record AutomaticUpdateManifest(int Schema,string Channel,string Version,DateTimeOffset ExpiresUtc,string Url,long ByteLength,string Sha256);
