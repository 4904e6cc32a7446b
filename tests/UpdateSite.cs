using BrimeRex.Core;
using BrimeRex.Stubs;
using Microsoft.AspNetCore.Builder;

namespace BrimeRex.Tests;

/// <summary>A temporary client folder, and the update-server stand-in publishing and serving its site on 127.0.0.1.</summary>
public sealed class UpdateSite : IAsyncDisposable
{
    private WebApplication? server;

    public string Work { get; } = Directory.CreateTempSubdirectory("brimerex").FullName;
    public string Files => Path.Combine(Work, "files");
    public string Site => Path.Combine(Work, "site");
    public string Root => Path.Combine(Work, "client");

    public async Task PublishAsync(string version, string? content = null, params string[] seedOnly)
    {
        if (server is null)
        {
            // Port 0 lets the system pick a free port; the server starts once per site, and every
            // later publish reuses it.
            server = UpdateServer.Serve(Site, 0);
            await server.StartAsync();
        }
        // The client folder is also the launcher folder, so Launcher.json with the server address
        // and public key lands where Updater reads it.
        UpdateServer.Publish(new Publication(Files, "lanmefen", version, "game", "127.0.0.1", 7000, seedOnly, content), Site, server.Urls.First(), Root);
    }

    // Made from Launcher.json in the client folder, as MainWindow.CheckAsync makes it.
    public ClientUpdater Updater() => new(LauncherJson.Read<LauncherSettings>(Path.Combine(Root, "Launcher.json")));

    public async Task<UpdateResult> UpdateAsync(bool full = false)
    {
        using var updater = Updater();
        return await updater.UpdateAsync(Root, await updater.FeedAsync(), full);
    }

    public void Write(string relative, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Files, relative))!);
        File.WriteAllText(Path.Combine(Files, relative), text);
    }

    public string Read(string relative) => File.ReadAllText(Path.Combine(Root, relative));

    public async ValueTask DisposeAsync()
    {
        if (server is not null)
        {
            await server.DisposeAsync();
        }
        Directory.Delete(Work, true);
    }
}
