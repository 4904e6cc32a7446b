using System.Security.Cryptography;

namespace BrimeRex.Core;

/// <summary>Checks every address, name, hash and path from the server before the launcher trusts it.</summary>
public static class ClientPaths
{
    public static Uri Endpoint(string value)
    {
        var uri = Web(value, "Endereço do servidor de atualização inválido.");
        // Ends in a slash, so relative names such as feed.json stay below the endpoint's path.
        return uri.AbsoluteUri.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");
    }

    public static void Link(string url) => Web(url, "Link inválido: " + url);

    /// <summary>
    /// Allows only ASCII letters, digits, '.', '-' and '_', so no slash, backslash or space can
    /// appear in a release name.
    /// </summary>
    public static void Release(string release)
    {
        if (string.IsNullOrEmpty(release) || !release.All(character => char.IsAsciiLetterOrDigit(character) || character is '.' or '-' or '_'))
        {
            throw new InvalidDataException("Nome de publicação inválido.");
        }
    }

    /// <summary>
    /// Exactly 64 lowercase hex digits, the form DigestAsync returns; uppercase hex is refused.
    /// </summary>
    public static void Hash(string hash)
    {
        if (hash is null || hash.Length != 64 || !hash.All(character => char.IsAsciiDigit(character) || character is >= 'a' and <= 'f'))
        {
            throw new InvalidDataException("Hash SHA-256 inválido.");
        }
    }

    public static void Validate(LauncherContent content)
    {
        // An explicit JSON null replaces LauncherContent's defaults, and the window reads every one of these.
        if (content?.Status is null || content.StatusMessage is null || content.Links is null || content.News is null ||
            new[] { content.Links.Website, content.Links.Forum, content.Links.Registration, content.Links.Support, content.Links.Discord }.Contains(null) ||
            content.Castle?.Name is null || content.Castle.Clan is null || content.Bellatra?.Name is null || content.Bellatra.Clan is null)
        {
            throw new InvalidDataException("Conteúdo do launcher incompleto.");
        }
        foreach (var entry in content.News)
        {
            if (entry is null || new[] { entry.Id, entry.Title, entry.Summary, entry.Label, entry.Image, entry.Url }.Contains(null))
            {
                throw new InvalidDataException("Notícia incompleta no conteúdo do launcher.");
            }
            // An empty Image means the entry has no picture; any other value must be a hash.
            if (entry.Image.Length > 0)
            {
                Hash(entry.Image);
            }
        }
    }

    public static void Validate(ClientManifest manifest)
    {
        if (manifest.Files is null)
        {
            throw new InvalidDataException("Manifesto sem lista de arquivos.");
        }
        Relative(manifest.GameExecutable);
        // Case-insensitive, so Data/a.bin and data/A.bin count as one path and the second is
        // rejected.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            if (file is null)
            {
                throw new InvalidDataException("Manifesto com arquivo vazio.");
            }
            Relative(file.Path);
            Hash(file.Sha256);
            if (file.Bytes < 0 || !paths.Add(file.Path))
            {
                throw new InvalidDataException("Arquivo inválido ou repetido no manifesto: " + file.Path);
            }
        }
    }

    /// <summary>
    /// Resolves a manifest path to a full path under root, or throws if it would leave root.
    /// </summary>
    public static string Below(string root, string relative)
    {
        Relative(relative);
        // Trimmed, so a root given with a trailing separator yields the same prefix below.
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var full = Path.GetFullPath(Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator keeps a sibling such as C:\Client2 from passing as inside
        // C:\Client.
        if (!full.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Caminho fora da pasta do cliente: " + relative);
        }
        return full;
    }

    /// <summary>
    /// Throws for a symbolic link or other reparse point at path; a path that does not exist
    /// passes.
    /// </summary>
    public static void RejectLinks(string path)
    {
        var info = new FileInfo(path);
        // A link is refused even when its target is missing, so nothing is ever written through one.
        if (info.LinkTarget is not null || (File.Exists(path) || Directory.Exists(path)) && info.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new IOException("A pasta do cliente contém um link, que o launcher não segue: " + path);
        }
    }

    public static async Task<string> DigestAsync(string path, CancellationToken token)
    {
        // FileShare.Read lets others read the file while it is hashed, but not write it.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, token));
    }

    private static Uri Web(string value, string message) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri
            : throw new InvalidDataException(message);

    // Manifest paths are relative, use '/', and name no empty, '.' or '..' segment.
    private static void Relative(string path)
    {
        // Both separators are split, so a backslash cannot hide a '..' segment; 'a//b' and a
        // trailing '/' give an empty segment and fail too.
        if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path) ||
            path.Split('/', '\\').Any(segment => segment is "" or "." or ".."))
        {
            throw new InvalidDataException("Caminho inválido no manifesto: " + path);
        }
    }
}
