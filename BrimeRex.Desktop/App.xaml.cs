using System.Windows;
using System.Windows.Media;
using BrimeRex.Core;

namespace BrimeRex.Desktop;

/// <summary>One news card — the parsed entry plus its picture, if one downloaded.</summary>
public sealed record NewsCard(NewsEntry Entry, ImageSource? Picture)
{
    /// <summary>
    /// Forwarded from Entry on every read, so display bindings can name Title, Summary and Label on
    /// the card itself.
    /// </summary>
    public string Title => Entry.Title;
    public string Summary => Entry.Summary;
    public string Label => Entry.Label;
}

/// <summary>
/// Application entry. Opens the main window at startup.
/// </summary>
public partial class App : Application
{
}
