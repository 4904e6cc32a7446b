/*
 * Pairs an installed client's revision and manifest with verified file records, keyed by string.
 */
namespace BrimeRex.Core;

public sealed record VerifiedFile(string Sha256, long Bytes, long Modified, long Created);

public sealed record InstalledClient(
    long Revision,
    ClientManifest Manifest,
    Dictionary<string, VerifiedFile> Verified);
