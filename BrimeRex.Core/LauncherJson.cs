using System.Text.Json;

namespace BrimeRex.Core;

/// <summary>One set of JSON options for every document the launcher reads or writes.</summary>
public static class LauncherJson
{
    // Properties without an explicit JsonPropertyName are camelCase; reading ignores case.
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static T Read<T>(string path) => Decode<T>(File.ReadAllBytes(path));

    public static void Write<T>(string path, T value)
    {
        // Written beside the target and moved over it, so a crash never leaves half a document.
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(value, Options));
        File.Move(temporary, path, true);
    }

    public static T Decode<T>(byte[] bytes) =>
        JsonSerializer.Deserialize<T>(bytes, Options) ?? throw new InvalidDataException("Documento vazio.");
}
