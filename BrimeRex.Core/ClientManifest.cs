/*
 * Immutable records describing a client release (a manifest listing files with byte sizes and
 * SHA-256 strings), a payload paired with a signature string, and news entries.
 */
namespace BrimeRex.Core;

/// <summary>
/// SeedOnly defaults to false, so three-argument constructions produce non-seed-only files.
/// </summary>
public sealed record ClientFile(string Path, long Bytes, string Sha256, bool SeedOnly = false);

public sealed record ClientManifest(
    int Format,
    string Release,
    string Version,
    string GameExecutable,
    string GameHost,
    int GamePort,
    DateTimeOffset Created,
    List<ClientFile> Files);

public sealed record SignedDocument(string Payload, string Signature);

public sealed record NewsEntry(
    string Id, string Title, string Summary, string Label,
    string Image, string Url, DateTimeOffset Published);
