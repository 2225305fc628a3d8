using System.IO;
using System.Text.Json;

namespace DOCXCompare;

/// <summary>User preferences for comparison scope and markup appearance.</summary>
public sealed class AppSettings
{
    /// <summary>
    /// Off by default; passed unchanged to ComparisonOptions.DetectFormatting.
    /// </summary>
    public bool DetectFormatting { get; set; } = false;

    /// <summary>Track relocation as move-from/move-to instead of delete+insert.</summary>
    public bool ShowMoves { get; set; } = true;

    /// <summary>Ignore changes between "Hello" and "hello". Off by default: capitalizing
    /// the first word of a sentence or correcting <c>TEXAS</c> -> <c>Texas</c> is a real
    /// edit a reviewer expects to see. Turning it on is for comparing material whose
    /// capitalization is deliberately not normalized.</summary>
    public bool IgnoreCapitalization { get; set; } = false;

    /// <summary>
    /// Defaults to false; passed unchanged to ComparisonOptions.CharacterLevel.
    /// </summary>
    public bool CharacterLevel { get; set; }

    /// <summary>Track insertion and deletion of spaces.</summary>
    public bool ShowSpaceChanges { get; set; } = true;

    /// <summary>Compare tables (on by default; large tables take longer).</summary>
    public bool CompareTables { get; set; } = true;

    // ----- What else is examined. All on by default; turn one off when it is out
    // of scope. -----

    public bool CompareHeadersFooters { get; set; } = true;

    /// <summary>Body text is always examined; this covers the footnote and endnote bodies.</summary>
    public bool CompareFootnotes { get; set; } = true;

    /// <summary>Text inside text boxes and their tables.</summary>
    public bool CompareTextboxes { get; set; } = true;

    /// <summary>Field results — legal documents are full of these and they are easy to miss.</summary>
    public bool CompareFields { get; set; } = true;

    /// <summary>Keep existing comment text; off strips comments from the compared file.</summary>
    public bool CompareComments { get; set; } = true;

    /// <summary>Keep existing comments in Redline only (Source stays clean except for our redline).</summary>
    public bool KeepCommentsInRedline { get; set; } = false;

    /// <summary>Compare automatically once both documents are open — on by default.
    /// Turn it off to open the second file without a comparison starting.</summary>
    public bool AutoCompareOnTwoFiles { get; set; } = true;

    /// <summary>
    /// Replace Word's current view with the result as soon as it closes. Off, Word stays
    /// where it was and only the reveal window appears — switch it off to compare a
    /// batch of documents without the screen jumping to each one.
    /// </summary>
    public bool RevealAfterSave { get; set; } = true;

    /// <summary>Ask for a newer build when the app starts, rather than only on the About page's button.</summary>
    public bool CheckForUpdatesOnLaunch { get; set; } = true;

    // ----- Appearance of inserted text, deleted text, and the change bar -----

    public MarkupStyle Markup { get; set; } = new();

    /// <summary>Turns the settings into comparison options.</summary>
    public ComparisonOptions ToComparisonOptions() => new ComparisonOptions
    {
        DetectFormatting = DetectFormatting,
        ShowMoves = ShowMoves,
        CompareCaseChanges = !IgnoreCapitalization,
        CompareWhitespace = ShowSpaceChanges,
        CompareTables = CompareTables,
        CompareHeadersFooters = CompareHeadersFooters,
        CompareFootnotes = CompareFootnotes,
        CompareTextboxes = CompareTextboxes,
        CompareFields = CompareFields,
        CompareComments = CompareComments,
        CharacterLevel = CharacterLevel,
        KeepComments = KeepCommentsInRedline
    };
}

public sealed class MarkupStyle
{
    public bool Customize { get; set; } = false;

    /// <summary>
    /// Word's own values, passed to it unchanged: the colours are WdColorIndex (-1 by author), the
    /// marks WdInsertedTextMark and WdDeletedTextMark.
    /// </summary>
    public int InsertColor { get; set; } = 2;
    public int InsertMark { get; set; } = 4;

    public int DeleteColor { get; set; } = 6;
    public int DeleteMark { get; set; } = 1;

    /// <summary>0=None,1=Left,2=Right,3=OutsideOfMargin,4=InsideOfMargin.</summary>
    public int ChangeBars { get; set; } = 3;
}

/// <summary>Running totals shown on the home page.</summary>
public sealed class AppStats
{
    /// <summary>
    /// The count of analysed documents, persisted by StatsStore.
    /// </summary>
    public int DocumentsAnalyzed { get; set; }
}

public static class StatsStore
{
    /// <summary>
    /// A missing file, unreadable JSON or a literal null all give fresh stats with a count of zero.
    /// </summary>
    public static AppStats Load()
    {
        try
        {
            if (File.Exists(AppPaths.StatsFile))
                return JsonSerializer.Deserialize<AppStats>(File.ReadAllText(AppPaths.StatsFile), Json) ?? new();
        }
        catch { }
        return new();
    }

    /// <summary>
    /// Write failures are swallowed; the count on disk then stays at its previous value.
    /// </summary>
    public static void Save(AppStats stats)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.AppDataDir);
            // Written with default options but read case-insensitively, so property names match
            // either way.
            File.WriteAllText(AppPaths.StatsFile, JsonSerializer.Serialize(stats));
        }
        catch { }
    }

    /// <summary>Convenience: bump the analyzed counter by one, swallowing any I/O error.</summary>
    public static void IncrementAnalyzed() { var s = Load(); s.DocumentsAnalyzed += 1; Save(s); }

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
}

public static class SettingsStore
{
    /// <summary>
    /// Any read or parse failure falls back to default settings without reporting it.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            // Properties absent from the file keep their initializer defaults, so an older file
            // gains new options at their default values.
            if (File.Exists(AppPaths.SettingsFile))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile), Json) ?? new();
        }
        catch { }
        return new AppSettings();
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.AppDataDir);
            // The whole file is replaced on each save, indented so it stays readable by hand.
            File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(settings, Json));
        }
        catch { }
    }

    /// <summary>
    /// Case-insensitive reading lets hand-edited names such as showMoves still bind.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
}
