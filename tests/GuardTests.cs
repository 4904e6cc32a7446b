using System.Security.Cryptography;
using System.Text;
using BrimeRex.Core;

namespace BrimeRex.Tests;

public sealed class GuardTests
{
    [Fact]
    public async Task TamperedFeedOrManifestIsRefused()
    {
        await using var site = new UpdateSite();
        site.Write("game", "game");
        await site.PublishAsync("1.0");
        var feed = Path.Combine(site.Site, "feed.json");
        var published = File.ReadAllText(feed);

        // The version "1.0" appears only inside the signed payload text, never in the base64
        // signature, so this edit breaks the signature and the feed must be refused.
        File.WriteAllText(feed, published.Replace("1.0", "6.6"));
        await Assert.ThrowsAsync<InvalidDataException>(() => site.UpdateAsync());
        // The feed is restored first so the second failure can come only from the manifest.
        File.WriteAllText(feed, published);
        var manifest = Directory.GetFiles(Path.Combine(site.Site, "manifests")).Single();
        // One trailing space keeps the manifest valid JSON but changes its SHA-256, so it no
        // longer matches the hash the signed feed names.
        File.AppendAllText(manifest, " ");
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => site.UpdateAsync());
        Assert.Equal("Manifesto diferente da publicação assinada.", error.Message);
    }

    [Fact]
    public async Task LowerRevisionIsRefused()
    {
        await using var site = new UpdateSite();
        site.Write("game", "game");
        await site.PublishAsync("1.0");
        await site.PublishAsync("1.1");
        await site.UpdateAsync();
        File.Delete(Path.Combine(site.Site, "feed.json"));
        await site.PublishAsync("1.0");

        await Assert.ThrowsAsync<InvalidDataException>(() => site.UpdateAsync());
    }

    [Fact]
    public async Task PathsThatLeaveTheFolderOrGoThroughALinkAreRefused()
    {
        var file = new ClientFile("data/map.bin", 3, new string('a', 64));
        // These cover climbing out at once, climbing out after a descent, an absolute path and an
        // empty path.
        foreach (var path in new[] { "../map.bin", "data/../../map.bin", "/etc/map.bin", "" })
        {
            Assert.Throws<InvalidDataException>(() => ClientPaths.Validate(
                new ClientManifest(1, "r", "1", "game", "h", 1, DateTimeOffset.UnixEpoch, [file with { Path = path }])));
        }

        await using var site = new UpdateSite();
        site.Write("game", "game");
        site.Write("data/map.bin", "map");
        await site.PublishAsync("1.0");
        var outside = Directory.CreateDirectory(Path.Combine(site.Work, "outside")).FullName;
        // The client's own data folder becomes a link to a folder outside it, so the update must
        // fail without writing anything through the link.
        Directory.CreateSymbolicLink(Path.Combine(site.Root, "data"), outside);

        await Assert.ThrowsAsync<IOException>(() => site.UpdateAsync());
        Assert.Empty(Directory.GetFiles(outside));
    }

    [Fact]
    public async Task PartialDownloadIsResumed()
    {
        await using var site = new UpdateSite();
        var data = RandomNumberGenerator.GetBytes(300_000);
        Directory.CreateDirectory(site.Files);
        File.WriteAllBytes(Path.Combine(site.Files, "game"), data);
        await site.PublishAsync("1.0");
        var downloads = Directory.CreateDirectory(Path.Combine(site.Root, ".launcher", "downloads")).FullName;
        // The partial file is named by the full file's SHA-256 and holds the first 100,000 of
        // 300,000 bytes, so only the other 200,000 should be fetched.
        File.WriteAllBytes(Path.Combine(downloads, Convert.ToHexStringLower(SHA256.HashData(data)) + ".part"), data[..100_000]);

        var result = await site.UpdateAsync();

        Assert.Equal(200_000, result.DownloadedBytes);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(site.Root, "game")));
    }

    [Fact]
    public async Task InterruptedApplyIsRolledBackByTheNextUpdate()
    {
        await using var site = new UpdateSite();
        site.Write("game", "game");
        site.Write("old.txt", "old");
        await site.PublishAsync("1.0");
        await site.UpdateAsync();
        site.Write("game", "game 2");
        site.Write("new.txt", "new");
        await site.PublishAsync("2.0");
        // This local helper hides System.IO.File inside the test, which is why the file check
        // below is written in full.
        static ClientFile File(string path, string text) =>
            new(path, text.Length, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))));

        // An interruption after every file moved, before the journal was committed.
        Assert.Throws<IOException>(() => ClientTransaction.Apply(site.Root, [File("game", "game 2"), File("new.txt", "new")], ["old.txt"],
            Path.Combine(site.Site, "objects"), () => throw new IOException("interrompido")));
        Assert.Equal("game 2", site.Read("game"));
        ClientTransaction.Recover(site.Root);

        Assert.Equal("game", site.Read("game"));
        Assert.Equal("old", site.Read("old.txt"));
        Assert.False(System.IO.File.Exists(Path.Combine(site.Root, "new.txt")));
        // After the rollback, a normal update must still bring the client to 2.0.
        await site.UpdateAsync();
        Assert.Equal("game 2", site.Read("game"));
    }

    [Fact]
    public void LinkRefusesWhatIsNotHttp()
    {
        ClientPaths.Link("https://lanmefen.example/forum");
        // An https link passes, while a file, script, bare program name or ftp link is refused.
        foreach (var url in new[] { "file:///etc/passwd", "javascript:alert(1)", "calc.exe", "ftp://lanmefen.example/" })
        {
            Assert.Throws<InvalidDataException>(() => ClientPaths.Link(url));
        }
    }
}
