namespace DOCXCompare;

/// <summary>
/// What a comparison examines; each member goes to the Word compare argument of the same meaning.
/// The defaults are AppSettings' defaults.
/// </summary>
public sealed class ComparisonOptions
{
    public bool DetectFormatting { get; set; }
    public bool ShowMoves { get; set; } = true;
    public bool CompareCaseChanges { get; set; } = true;
    public bool CompareWhitespace { get; set; } = true;
    public bool CompareTables { get; set; } = true;
    public bool CompareHeadersFooters { get; set; } = true;
    public bool CompareFootnotes { get; set; } = true;
    public bool CompareTextboxes { get; set; } = true;
    public bool CompareFields { get; set; } = true;
    public bool CompareComments { get; set; } = true;

    /// <summary>Character-level granularity instead of whole words.</summary>
    public bool CharacterLevel { get; set; }

    /// <summary>Off: the redline's comments are removed.</summary>
    public bool KeepComments { get; set; }
}
