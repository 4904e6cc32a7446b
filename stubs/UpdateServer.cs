// Stand-in for the game's update server, which cannot be had here. `publish` signs a client folder
// into a site folder (feed.json, manifests/, objects/) and writes the matching Launcher.json;
// `serve` serves that site folder over HTTP on loopback, Range requests included.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrimeRex.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace BrimeRex.Stubs;

/// <summary>What one publish puts on the site: the client files and the feed's content.</summary>
public sealed record Publication(
    string Files, string Release, string Version, string Executable, string Host, int Port,
    string[] SeedOnly, string? Content);

public static class UpdateServer
{
    // Core has no call that turns a document into text, so signing serializes with Core's naming rule itself.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task<int> Main(string[] args)
    {
        var options = new Dictionary<string, List<string>>();
        for (var index = 1; index + 1 < args.Length; index += 2)
        {
            options.TryAdd(args[index].TrimStart('-'), []);
            options[args[index].TrimStart('-')].Add(args[index + 1]);
        }
        string Option(string name, string? fallback = null) =>
            options.TryGetValue(name, out var values) ? values[0] : fallback ?? throw new ArgumentException("Missing --" + name);

        switch (args.FirstOrDefault())
        {
            case "publish":
                Publish(
                    new Publication(Option("files"), Option("release"), Option("version"), Option("executable"), Option("host"),
                        int.Parse(Option("port")), options.GetValueOrDefault("seed")?.ToArray() ?? [], Option("content", "")),
                    Option("site"), Option("endpoint", "http://localhost:8080/"), Option("launcher", ""));
                return 0;
            case "serve":
                await Serve(Option("site"), int.Parse(Option("port", "8080"))).RunAsync();
                return 0;
            default:
                Console.Error.WriteLine("usage: publish --files DIR --site DIR --release R --version V --executable PATH --host H --port N " +
                    "[--seed PATH]... [--content FILE] [--endpoint URL] [--launcher DIR] | serve --site DIR [--port N]");
                return 2;
        }
    }

    public static void Publish(Publication publication, string site, string endpoint, string launcher)
    {
        var objects = Directory.CreateDirectory(Path.Combine(site, "objects")).FullName;
        Directory.CreateDirectory(Path.Combine(site, "manifests"));
        using var key = Key(site);

        var files = new List<ClientFile>();
        foreach (var path in Directory.EnumerateFiles(publication.Files, "*", SearchOption.AllDirectories).Order())
        {
            var relative = Path.GetRelativePath(publication.Files, path).Replace(Path.DirectorySeparatorChar, '/');
            files.Add(new ClientFile(relative, new FileInfo(path).Length, Store(path, objects),
                publication.SeedOnly.Contains(relative, StringComparer.OrdinalIgnoreCase)));
        }

        // A news picture is named in the content file by its path and published under its hash.
        var content = string.IsNullOrEmpty(publication.Content)
            ? new LauncherContent()
            : LauncherJson.Read<LauncherContent>(publication.Content);
        content.News = content.News.Select(entry => entry.Image.Length == 0 ? entry
            : entry with { Image = Store(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(publication.Content!))!, entry.Image), objects) }).ToList();

        var manifest = Sign(new ClientManifest(1, publication.Release, publication.Version, publication.Executable,
            publication.Host, publication.Port, DateTimeOffset.UtcNow, files), key);
        var manifestSha256 = Convert.ToHexStringLower(SHA256.HashData(manifest));
        File.WriteAllBytes(Path.Combine(site, "manifests", manifestSha256 + ".json"), manifest);

        var feedPath = Path.Combine(site, "feed.json");
        var revision = File.Exists(feedPath)
            ? LauncherJson.Decode<LauncherFeed>(Encoding.UTF8.GetBytes(LauncherJson.Read<SignedDocument>(feedPath).Payload)).Revision + 1
            : 1;
        File.WriteAllBytes(feedPath, Sign(new LauncherFeed(1, revision, publication.Release, publication.Version, manifestSha256, content), key));

        if (launcher.Length > 0)
        {
            Directory.CreateDirectory(launcher);
            LauncherJson.Write(Path.Combine(launcher, "Launcher.json"), new LauncherSettings(endpoint, Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())));
        }
    }

    public static WebApplication Serve(string site, int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        // Objects have no extension, so unknown file types are served too; Range is answered by the middleware.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Directory.CreateDirectory(site).FullName),
            ServeUnknownFileTypes = true,
        });
        return app;
    }

    // The private key is made on the first publish and kept beside the site folder, never inside it.
    private static ECDsa Key(string site)
    {
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(site)) + ".key";
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(path))
        {
            key.ImportPkcs8PrivateKey(Convert.FromBase64String(File.ReadAllText(path)), out _);
        }
        else
        {
            File.WriteAllText(path, Convert.ToBase64String(key.ExportPkcs8PrivateKey()));
        }
        return key;
    }

    private static byte[] Sign<T>(T value, ECDsa key)
    {
        var payload = JsonSerializer.Serialize(value, Json);
        var signature = key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256);
        return JsonSerializer.SerializeToUtf8Bytes(new SignedDocument(payload, Convert.ToBase64String(signature)), Json);
    }

    private static string Store(string path, string objects)
    {
        var hash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
        File.Copy(path, Path.Combine(objects, hash), true);
        return hash;
    }
}
