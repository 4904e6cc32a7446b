/*
 * Fetches a signed launcher feed and client manifest over HTTP, checks them against a public key
 * and SHA-256 hashes, and brings a local client directory into line with the manifest. UpdateAsync
 * scans the installed files and, for files other than .exe and .dll, reuses verification metadata
 * cached in installed.json. It downloads missing objects, named by hash, into .launcher/downloads,
 * resuming partial files with range requests. It then passes the files to write and remove to
 * ClientTransaction.Apply. All requests share one HttpClient with redirects disabled, and each
 * request sets its own 45-second deadlines.
 */
using System.Net;
using System.Net.Http.Headers;

namespace BrimeRex.Core;

public sealed class ClientUpdater : IDisposable
{
    private readonly HttpClient http;
    private readonly Uri endpoint;
    /// <summary>
    /// Falls back to the main endpoint when the settings value is null or empty.
    /// </summary>
    private readonly Uri statusEndpoint;
    private readonly string publicKey;

    public ClientUpdater(LauncherSettings settings)
    {
        endpoint = ClientPaths.Endpoint(settings.Endpoint);
        statusEndpoint = string.IsNullOrEmpty(settings.StatusEndpoint)
            ? endpoint
            : ClientPaths.Endpoint(settings.StatusEndpoint);
        publicKey = settings.PublicKey;
        // Redirects are off, so a 3xx answer fails EnsureSuccessStatusCode and requests never
        // leave the configured endpoints.
        http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            MaxConnectionsPerServer = 4,
            ConnectTimeout = TimeSpan.FromSeconds(15)
        })
        {
            // No overall client timeout, because large object downloads would exceed any fixed
            // limit; the 45-second token deadlines in ReadAsync and DownloadAsync bound each stage
            // instead.
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    public async Task<LauncherFeed> FeedAsync(CancellationToken token = default)
    {
        var signed = LauncherJson.Decode<SignedDocument>(await ReadAsync("feed.json", token));
        var feed = DocumentSignature.Verify<LauncherFeed>(signed, publicKey);
        // Only format 1 with a revision of at least 1 is accepted, and that is checked after the
        // signature has been verified.
        if (feed.Format != 1 || feed.Revision < 1)
        {
            throw new InvalidDataException("Formato do launcher incompatível.");
        }

        // The release, manifest hash and content go through the ClientPaths checks before the feed
        // is returned.
        ClientPaths.Release(feed.Release);
        ClientPaths.Hash(feed.ManifestSha256);
        ClientPaths.Validate(feed.Content);
        return feed;
    }

    public async Task<ServerPresence> PresenceAsync(CancellationToken token = default)
    {
        var presence = LauncherJson.Decode<ServerPresence>(await ReadAsync(statusEndpoint, "status.json", token));
        // A status whose age is negative or over 35 seconds is treated as stale. For example,
        // AgeSeconds 40 gives an offline presence that keeps the Checked value and reports 0.
        return presence.AgeSeconds is < 0 or > 35 ? new ServerPresence(false, "Status indisponível", presence.Checked, 0) : presence;
    }

    public async Task<byte[]> ImageAsync(string hash, CancellationToken token = default)
    {
        ClientPaths.Hash(hash);
        // News images are capped at 8 MiB and are accepted only if their SHA-256 equals the hash
        // they were requested by.
        var bytes = await ReadAsync("objects/" + hash, token, 8 * 1024 * 1024);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)) == hash
            ? bytes
            : throw new InvalidDataException("Imagem da notícia inválida.");
    }

    private Task<byte[]> ReadAsync(string path, CancellationToken token, int limit = 64 * 1024 * 1024) => ReadAsync(endpoint, path, token, limit);

    /// <summary>
    /// The 45-second deadline covers the whole request including the body. The limit is checked
    /// against Content-Length and again while streaming, since the header can be missing or
    /// understate the body.
    /// </summary>
    private async Task<byte[]> ReadAsync(Uri baseEndpoint, string path, CancellationToken token, int limit = 64 * 1024 * 1024)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(45));
        using var response = await http.GetAsync(new Uri(baseEndpoint, path), HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > limit)
        {
            throw new InvalidDataException("Resposta excedeu o limite permitido.");
        }

        await using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int count;
        while ((count = await input.ReadAsync(buffer, deadline.Token)) > 0)
        {
            // Checked before writing, so the buffer never grows past the limit.
            if (output.Length + count > limit)
            {
                throw new InvalidDataException("Resposta excedeu o limite permitido.");
            }
            output.Write(buffer, 0, count);
        }

        return output.ToArray();
    }

    public async Task<UpdateResult> UpdateAsync(string directory, LauncherFeed feed, bool fullCheck, IProgress<UpdateProgress>? progress = null, CancellationToken token = default)
    {
        var root = Path.GetFullPath(directory);
        ClientPaths.RejectLinks(root);
        Directory.CreateDirectory(root);
        var state = Path.Combine(root, ".launcher");
        ClientPaths.RejectLinks(state);
        Directory.CreateDirectory(state);
        // The lock file is opened with FileShare.None and held until the method returns, so a
        // second update of the same directory fails here. Recover runs only after the lock is
        // held.
        using var gate = new FileStream(Path.Combine(state, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        ClientTransaction.Recover(root);
        var installedPath = Path.Combine(state, "installed.json");
        var installed = File.Exists(installedPath) ? LauncherJson.Read<InstalledClient>(installedPath) : null;
        if (installed is not null)
        {
            ClientPaths.Validate(installed.Manifest);
        }

        // An equal revision is allowed, which lets a repair run reinstall the current publication;
        // only an older one is refused.
        if (installed is not null && feed.Revision < installed.Revision)
        {
            throw new InvalidDataException("O servidor apresentou uma publicação anterior à versão instalada.");
        }

        var raw = await ReadAsync($"manifests/{feed.ManifestSha256}.json", token);
        // The raw bytes are hashed before parsing, so the manifest must match the hash in the
        // signed feed and also carry its own valid signature.
        if (Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(raw)) != feed.ManifestSha256)
        {
            throw new InvalidDataException("Manifesto diferente da publicação assinada.");
        }
        var signed = LauncherJson.Decode<SignedDocument>(raw);
        var manifest = DocumentSignature.Verify<ClientManifest>(signed, publicKey);
        ClientPaths.Validate(manifest);
        // Checked before scanning and again after downloading, because the downloads can take long
        // enough for the game to be started in between.
        GameProcessGuard.RequireClosed(root, manifest.GameExecutable);
        if (manifest.Release != feed.Release || manifest.Version != feed.Version)
        {
            throw new InvalidDataException("A publicação e o manifesto não correspondem.");
        }

        var needed = new List<ClientFile>();
        var verified = new Dictionary<string, VerifiedFile>(StringComparer.OrdinalIgnoreCase);
        var scanned = 0;
        foreach (var file in manifest.Files)
        {
            token.ThrowIfCancellationRequested();
            var destination = ClientPaths.Below(root, file.Path);
            if (Directory.Exists(destination))
            {
                throw new IOException($"Existe uma pasta onde a atualização precisa gravar um arquivo: {file.Path}");
            }
            var existing = new FileInfo(destination);
            var exists = existing.Exists;
            var baseline = exists && existing.Length == file.Bytes;
            var critical = Path.GetExtension(file.Path).Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
                Path.GetExtension(file.Path).Equals(".dll", StringComparison.OrdinalIgnoreCase);
            // A cached entry skips rehashing only when no full check was requested and the file is
            // not .exe or .dll. The size must match, and the cached hash, size, write time and
            // creation time must all match the file on disk.
            var metadataTrusted = !fullCheck && !critical && baseline &&
                installed?.Verified.TryGetValue(file.Path, out var cached) == true &&
                cached.Sha256 == file.Sha256 && cached.Bytes == existing.Length &&
                cached.Modified == existing.LastWriteTimeUtc.Ticks && cached.Created == existing.CreationTimeUtc.Ticks;
            // Seed-only files are never hashed.
            if (baseline && !metadataTrusted && !file.SeedOnly)
            {
                baseline = await ClientPaths.DigestAsync(destination, token) == file.Sha256;
            }
            // A seed-only file that exists counts as present whatever its size or content, so user
            // changes to it are kept. It is also never recorded in verified.
            if (file.SeedOnly && exists)
            {
                baseline = true;
            }
            if (!baseline)
            {
                needed.Add(file);
            }
            else if (!file.SeedOnly)
            {
                verified[file.Path] = new VerifiedFile(file.Sha256, existing.Length, existing.LastWriteTimeUtc.Ticks, existing.CreationTimeUtc.Ticks);
            }

            progress?.Report(new UpdateProgress("Verificando arquivos", file.Path, ++scanned, manifest.Files.Count, 0, 0));
        }

        // Paths from the previous manifest that are not seed-only, are absent from the new one
        // (compared case-insensitively) and still exist on disk.
        var remove = installed?.Manifest.Files.Where(file => !file.SeedOnly && !manifest.Files.Any(current =>
            string.Equals(current.Path, file.Path, StringComparison.OrdinalIgnoreCase)) && File.Exists(ClientPaths.Below(root, file.Path))).Select(file => file.Path).ToList() ?? [];
        var objects = Path.Combine(state, "downloads");
        ClientPaths.RejectLinks(objects);
        Directory.CreateDirectory(objects);
        // Objects are stored by hash, so two paths with identical content are downloaded once.
        var unique = needed.DistinctBy(file => file.Sha256).ToList();
        // Returns zero for an already complete object, otherwise the size minus any .part already
        // on disk. For example, a 100 MB object with a 30 MB .part needs 70 MB.
        static long Missing(ClientFile file, string objects) => File.Exists(Path.Combine(objects, file.Sha256)) && new FileInfo(Path.Combine(objects, file.Sha256)).Length == file.Bytes
            ? 0
            : Math.Max(0, file.Bytes - (File.Exists(Path.Combine(objects, file.Sha256 + ".part")) ? new FileInfo(Path.Combine(objects, file.Sha256 + ".part")).Length : 0));
        var expected = unique.Sum(file => Missing(file, objects));
        var written = needed.Sum(file => file.Bytes);
        var removeBytes = needed
            .Select(file => ClientPaths.Below(root, file.Path))
            .Concat(remove.Select(path => ClientPaths.Below(root, path)))
            .Where(File.Exists)
            .Sum(path => new FileInfo(path).Length);
        // Sums the remaining download, the full size of every file to be written, the current size
        // of every file replaced or removed, and a 256 MiB margin. For example, 1 + 2 + 1.5 GiB
        // needs 4.75 GiB free.
        var requiredSpace = expected + written + removeBytes + 256 * 1024 * 1024L;
        if (new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace < requiredSpace)
        {
            throw new IOException($"Espaço insuficiente para atualizar com segurança. Libere {requiredSpace / 1_073_741_824.0:N1} GiB.");
        }
        var downloaded = 0L;
        var completed = 0;
        // Up to three of these run at once, so the shared counters are updated with Interlocked
        // and read with Volatile.
        async ValueTask DownloadFileAsync(ClientFile file, CancellationToken cancellation)
        {
            await DownloadAsync(file, objects, count =>
            {
                var total = Interlocked.Add(ref downloaded, count);
                progress?.Report(new UpdateProgress("Baixando atualização", file.Path, Volatile.Read(ref completed), unique.Count, total, expected));
            }, cancellation);
            progress?.Report(new UpdateProgress("Baixando atualização", file.Path, Interlocked.Increment(ref completed), unique.Count, Volatile.Read(ref downloaded), expected));
        }

        await Parallel.ForEachAsync(unique, new ParallelOptions { MaxDegreeOfParallelism = 3, CancellationToken = token }, DownloadFileAsync);
        token.ThrowIfCancellationRequested();
        GameProcessGuard.RequireClosed(root, manifest.GameExecutable);

        // Passed to Apply as a callback. It reads metadata from the files at their final paths, so
        // its values are correct only once those files are written. It then saves installed.json
        // with the feed revision.
        void MarkVerified()
        {
            foreach (var file in needed.Where(file => !file.SeedOnly))
            {
                var info = new FileInfo(ClientPaths.Below(root, file.Path));
                verified[file.Path] = new VerifiedFile(file.Sha256, info.Length, info.LastWriteTimeUtc.Ticks, info.CreationTimeUtc.Ticks);
            }
            LauncherJson.Write(installedPath, new InstalledClient(feed.Revision, manifest, verified));
        }

        progress?.Report(new UpdateProgress("Aplicando atualização", "", 0, needed.Count, 0, 0));
        ClientTransaction.Apply(root, needed, remove, objects, MarkVerified);
        // Clears every completed object and leftover .part once Apply has returned.
        foreach (var item in Directory.EnumerateFiles(objects))
        {
            File.Delete(item);
        }
        progress?.Report(new UpdateProgress("Cliente atualizado", "", manifest.Files.Count, manifest.Files.Count, 0, 0));
        // The downloaded count holds only bytes received in this run, not resumed bytes.
        return new UpdateResult(manifest, unique.Count, downloaded, remove.Count);
    }

    private async Task<long> DownloadAsync(ClientFile file, string directory, Action<int> progress, CancellationToken token)
    {
        var destination = Path.Combine(directory, file.Sha256);
        ClientPaths.RejectLinks(destination);
        // A complete object whose hash matches needs no request.
        if (File.Exists(destination) && new FileInfo(destination).Length == file.Bytes &&
            await ClientPaths.DigestAsync(destination, token) == file.Sha256)
        {
            return 0;
        }
        File.Delete(destination);
        var partial = destination + ".part";
        ClientPaths.RejectLinks(partial);
        // A partial file of full size or more cannot be resumed, because its range would start at
        // or past the end, so it is discarded.
        if (File.Exists(partial) && new FileInfo(partial).Length >= file.Bytes)
        {
            File.Delete(partial);
        }
        var initial = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(endpoint, "objects/" + file.Sha256));
        if (initial > 0)
        {
            request.Headers.Range = new RangeHeaderValue(initial, null);
        }

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(45));
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        response.EnsureSuccessStatusCode();
        // A server may ignore Range and answer 200 with the whole body; initial is then reset and
        // the .part is recreated. A 206 must start at the resume offset and report the published
        // total length.
        if (initial > 0 && response.StatusCode == HttpStatusCode.PartialContent)
        {
            var range = response.Content.Headers.ContentRange;
            if (range?.From != initial || range.Length != file.Bytes)
            {
                throw new InvalidDataException("Resposta de download parcial inválida.");
            }
        }
        else
        {
            initial = 0;
        }

        await using (var output = new FileStream(partial, initial == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
        {
            await using var input = await response.Content.ReadAsStreamAsync(token);
            var buffer = new byte[128 * 1024];
            var received = initial;
            while (true)
            {
                int count;
                // The deadline token covers only the wait for headers. Each body read gets its own
                // 45-second limit, so a stalled connection fails while a long but steady download
                // continues.
                using (var segment = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    segment.CancelAfter(TimeSpan.FromSeconds(45));
                    count = await input.ReadAsync(buffer, segment.Token);
                }
                if (count == 0)
                {
                    break;
                }
                received += count;
                if (received > file.Bytes)
                {
                    throw new InvalidDataException("Download maior que o tamanho publicado.");
                }
                await output.WriteAsync(buffer.AsMemory(0, count), token);
                progress(count);
            }
            // Flushes to disk before the file is hashed and moved.
            output.Flush(true);
        }

        // On a size or hash mismatch the partial file is deleted, so the next attempt starts from
        // zero.
        if (new FileInfo(partial).Length != file.Bytes || await ClientPaths.DigestAsync(partial, token) != file.Sha256)
        {
            File.Delete(partial);
            throw new InvalidDataException("O download falhou na verificação: " + file.Path);
        }

        File.Move(partial, destination, true);
        // Returns the bytes fetched by this call. For example, 100 bytes published with 30 resumed
        // gives 70.
        return file.Bytes - initial;
    }

    public void Dispose() => http.Dispose();
}
