/*
 * Describes the launcher feed document, which nests LauncherContent, alongside plain positional
 * records for server presence and launcher settings.
 */
using System.Text.Json.Serialization;

namespace BrimeRex.Core;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, so deserialization
/// matches these snake_case keys to the constructor parameters.
/// </summary>
public sealed record LauncherFeed(
    [property: JsonPropertyName("format")] int Format,
    [property: JsonPropertyName("revision")] long Revision,
    [property: JsonPropertyName("release")] string Release,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("manifest_sha256")] string ManifestSha256,
    [property: JsonPropertyName("content")] LauncherContent Content);

public sealed record ServerPresence(
    bool Online,
    string Message,
    DateTimeOffset Checked,
    int AgeSeconds = 0);

public sealed record LauncherSettings(
    string Endpoint,
    string PublicKey,
    string StatusEndpoint = "");
