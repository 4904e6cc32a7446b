/*
 * Defines the launcher's display content (status, links, castle and bellatra leaders, news) as
 * JSON-bound records; the initializers supply values for keys missing from the payload.
 */
using System.Text.Json.Serialization;

namespace BrimeRex.Core;

public sealed record LauncherLinks(
    string Website = "",
    string Forum = "",
    string Registration = "",
    string Support = "",
    string Discord = "");

/// <summary>
/// When no name is given, Name keeps its placeholder text and Clan stays empty.
/// </summary>
public sealed record Leader(
    string Name = "A definir",
    string Clan = "");

public sealed record LauncherContent
{
    /// <summary>
    /// If the "status" key is absent, the value stays "auto".
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "auto";

    [JsonPropertyName("status_message")]
    public string StatusMessage { get; set; } = "";

    [JsonPropertyName("links")]
    public LauncherLinks Links { get; set; } = new();

    [JsonPropertyName("castle")]
    public Leader Castle { get; set; } = new();

    [JsonPropertyName("bellatra")]
    public Leader Bellatra { get; set; } = new();

    [JsonPropertyName("news")]
    public List<NewsEntry> News { get; set; } = [];
}
