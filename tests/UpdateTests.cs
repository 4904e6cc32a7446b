using System.Diagnostics;
using BrimeRex.Core;

namespace BrimeRex.Tests;

public sealed class UpdateTests
{
    [Fact]
    public async Task StartInstallsEveryFileAndRecordsTheRelease()
    {
        await using var site = new UpdateSite();
        site.Write("game", "game");
        site.Write("data/map.bin", "map");
        await site.PublishAsync("1.0");

        var result = await site.UpdateAsync();

        Assert.Equal("1.0", result.Manifest.Version);
        Assert.Equal("map", site.Read("data/map.bin"));
        var installed = LauncherJson.Read<InstalledClient>(Path.Combine(site.Root, ".launcher", "installed.json"));
        // Verified files are keyed by relative path with forward slashes, including files in
        // subfolders.
        Assert.Equal(["data/map.bin", "game"], installed.Verified.Keys.Order());
    }

    [Fact]
    public async Task NextReleaseReplacesChangedFilesRemovesDroppedOnesAndKeepsSeedFiles()
    {
        await using var site = new UpdateSite();
        site.Write("game", "game");
        site.Write("data/map.bin", "map");
        site.Write("old.txt", "old");
        site.Write("config.ini", "defaults");
        // config.ini is published as seed-only in both releases.
        await site.PublishAsync("1.0", null, "config.ini");
        await site.UpdateAsync();
        // The user's edit to a seed-only file must survive a release that ships new defaults.
        File.WriteAllText(Path.Combine(site.Root, "config.ini"), "user");
        File.Delete(Path.Combine(site.Files, "old.txt"));
        site.Write("data/map.bin", "map 2");
        site.Write("config.ini", "new defaults");
        await site.PublishAsync("2.0", null, "config.ini");

        var result = await site.UpdateAsync();

        Assert.Equal("map 2", site.Read("data/map.bin"));
        Assert.False(File.Exists(Path.Combine(site.Root, "old.txt")));
        Assert.Equal("user", site.Read("config.ini"));
        // Only old.txt counts as removed; the changed map and the kept config.ini do not.
        Assert.Equal(1, result.RemovedFiles);
    }

    [Fact]
    public async Task RepairFindsDamageThatTheNormalCheckTrusts()
    {
        await using var site = new UpdateSite();
        site.Write("game", "game");
        site.Write("data/map.bin", "map");
        await site.PublishAsync("1.0");
        await site.UpdateAsync();
        var path = Path.Combine(site.Root, "data/map.bin");
        var modified = File.GetLastWriteTimeUtc(path);
        File.WriteAllText(path, "bad");
        // "bad" and "map" are both 3 bytes, and the write time is put back, so only a full check
        // that hashes the content can see the change.
        File.SetLastWriteTimeUtc(path, modified);

        await site.UpdateAsync();
        Assert.Equal("bad", site.Read("data/map.bin"));
        await site.UpdateAsync(full: true);
        Assert.Equal("map", site.Read("data/map.bin"));
    }

    [Fact]
    public async Task StatusIsReadAndAStaleOneIsUnavailable()
    {
        await using var site = new UpdateSite();
        site.Write("game", "game");
        await site.PublishAsync("1.0");
        using var updater = site.Updater();
        var status = Path.Combine(site.Site, "status.json");

        File.WriteAllText(status, """{"online": true, "message": "Servidor online", "checked": "2026-12-13T10:00:00Z", "ageSeconds": 5}""");
        // A status 5 seconds old is taken as given.
        Assert.Equal(new ServerPresence(true, "Servidor online", DateTimeOffset.Parse("2026-12-13T10:00:00Z"), 5), await updater.PresenceAsync());
        File.WriteAllText(status, """{"online": true, "message": "Servidor online", "checked": "2026-12-13T10:00:00Z", "ageSeconds": 36}""");
        // At 36 seconds the same status is reported offline as unavailable, so the cutoff lies
        // above 5 and no higher than 36.
        var stale = await updater.PresenceAsync();
        Assert.False(stale.Online);
        Assert.Equal("Status indisponível", stale.Message);
    }

    [Fact]
    public async Task NewsPictureComesBackByItsHashAndOtherBytesAreRefused()
    {
        await using var site = new UpdateSite();
        site.Write("game", "game");
        File.WriteAllBytes(Path.Combine(site.Work, "picture.png"), [1, 2, 3]);
        File.WriteAllText(Path.Combine(site.Work, "content.json"), """
            {"status_message": "Bem-vindo", "news": [{"id": "1", "title": "Patch", "summary": "Novidades", "label": "PATCH",
              "image": "picture.png", "url": "", "published": "2026-12-01T00:00:00Z"}]}
            """);
        await site.PublishAsync("1.0", Path.Combine(site.Work, "content.json"));
        using var updater = site.Updater();
        // The feed carries the picture's hash in place of the name picture.png.
        var hash = (await updater.FeedAsync()).Content.News[0].Image;

        Assert.Equal([1, 2, 3], await updater.ImageAsync(hash));
        // Other bytes stored under the same hash must be refused rather than shown.
        File.WriteAllBytes(Path.Combine(site.Site, "objects", hash), [9]);
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.ImageAsync(hash));
    }

    [Fact]
    public async Task RunningGameStopsTheUpdateAndGivesBackItsExitCode()
    {
        await using var site = new UpdateSite();
        Directory.CreateDirectory(site.Files);
        Directory.CreateDirectory(site.Root);
        // A copy of the shell named as the game's executable, so the process carries the client's path.
        File.Copy("/bin/sh", Path.Combine(site.Files, "game"));
        // The client folder gets the same executable, so the game can start before any update has
        // run.
        File.Copy("/bin/sh", Path.Combine(site.Root, "game"));
        await site.PublishAsync("1.0");

        // While the game runs from the client folder, the update must stop with this message.
        using var game = GameLaunchProcess.Start(new ProcessStartInfo(ClientPaths.Below(site.Root, "game"), ["-c", "sleep 5; exit 3"]));
        var error = await Assert.ThrowsAsync<IOException>(() => site.UpdateAsync());
        Assert.Equal("Feche o jogo para verificar e atualizar o cliente.", error.Message);
        await game.WaitForExitAsync(CancellationToken.None);
        // Once the game exits, its exit code 3 comes back through the launch process.
        Assert.Equal(3, game.ExitCode);
        // With the game closed, the same update now succeeds.
        await site.UpdateAsync();
    }
}
