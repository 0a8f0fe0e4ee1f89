using System.Security.Cryptography;
using System.Text.Json;

namespace Lorrolix.Shell;

// Hash-addressed local covers used by shortcut outlines. Files resolve only beneath the Mod asset
// store and have a hard schema/count/byte ceiling; a missing or altered cover reverts to a square.
internal sealed record ShortcutAsset(string Id, string Kind, int Width, int Height, double Duration, long Bytes, string CoverFile, string? ClipFile = null);
