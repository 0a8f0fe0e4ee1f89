/*
 * Immutable record of a cached release-feed check; System.Text.Json deserialization fails if any
 * of its four properties is missing.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorrolix.Shell
{
    internal sealed record ReleaseFeedCache(
        [property: JsonRequired] int SchemaVersion,
        [property: JsonRequired] string Endpoint,
        [property: JsonRequired] DateTimeOffset CheckedUtc,
        [property: JsonRequired] ReleaseFeedDocument Release);
}
