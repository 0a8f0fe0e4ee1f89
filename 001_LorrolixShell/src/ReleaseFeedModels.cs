/*
 * Immutable records that the release feed JSON binds to. Every property is JsonRequired, so a
 * missing field fails deserialization, and ReleaseFeedClient.Validate enforces the value bounds.
 */
using System;
using System.Text.Json.Serialization;

namespace Lorrolix.Shell;

/// <summary>
/// Versions are decimals, so they compare numerically.
/// </summary>
internal sealed record ReleaseFeedDocument(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] string Channel,
    [property: JsonRequired] decimal AppVersion,
    [property: JsonRequired] string DisplayName,
    [property: JsonRequired] DateTimeOffset PublishedUtc,
    [property: JsonRequired] string ReleaseNotes,
    [property: JsonRequired] ReleaseArtifact[] Artifacts);

internal sealed record ReleaseArtifact(
    [property: JsonRequired] string Os,
    [property: JsonRequired] string Architecture,
    [property: JsonRequired] string Kind,
    [property: JsonRequired] decimal Version,
    [property: JsonRequired] string Url,
    [property: JsonRequired] long ByteLength,
    [property: JsonRequired] string Sha256);
