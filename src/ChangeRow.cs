using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DOCXCompare;

/// <summary>One row of the change list, with the properties the list binds to.</summary>
public sealed class ChangeRow : INotifyPropertyChanged
{
    public int Index { get; }
    public string Type { get; }
    public string Text { get; }
    public int Page { get; }
    public string Author { get; }
    public double TopPts { get; }
    public double HeightPts { get; }
    public string SourceLabel { get; }
    public string SourcePdfPath { get; }

    /// <summary>The source document's own redline DOCX, if one was supplied.</summary>
    public string SourceRedlineDocx { get; }
    public Visibility SourceVisible =>
        string.IsNullOrEmpty(SourceLabel) ? Visibility.Collapsed : Visibility.Visible;

    bool _isAccepted;
    public bool IsAccepted
    {
        get => _isAccepted;
        // Returning early on an unchanged value avoids raising redundant change notifications to
        // bindings.
        set { if (_isAccepted == value) return; _isAccepted = value; PropertyChanged?.Invoke(this, new(nameof(IsAccepted))); }
    }

    /// <summary>Whether the row is still shown in the list.</summary>
    bool _isVisible = true;
    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (_isVisible == value) return;
            _isVisible = value;
            PropertyChanged?.Invoke(this, new(nameof(IsVisible)));
            // RowVisibility is derived from _isVisible, so both must be raised; otherwise the
            // collapse binding stays stale.
            PropertyChanged?.Invoke(this, new(nameof(RowVisibility)));
        }
    }

    /// <summary>Hidden rows collapse out of the list.</summary>
    public Visibility RowVisibility => _isVisible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Page 0 or below means no known page, and the label is left empty.
    /// </summary>
    public string PageLabel => Page > 0 ? $"p.{Page}" : "";

    /// <summary>Full announcement for screen readers: type, text, where.</summary>
    public string AutomationName =>
        (string.IsNullOrEmpty(SourceLabel) ? "" : $"{SourceLabel}, ")
        + $"{Type}: {Text}" + (Page > 0 ? $", page {Page}" : "");

    /// <summary>Full text and location, for the row that the column can no longer show whole.</summary>
    public string Tooltip =>
        (string.IsNullOrWhiteSpace(Author) ? Type : $"{Type} · {Author}")
        + (Page > 0 ? $" · page {Page}" : "")
        + (string.IsNullOrWhiteSpace(Text) ? "" : "\n" + Text);

    public Brush TypeBrush { get; }

    // Frozen, shared brushes: one SolidColorBrush per type instead of one per row.
    static readonly Brush InsertBrush = Frozen("#1565C0");
    static readonly Brush DeleteBrush = Frozen("#C62828");
    static readonly Brush MoveBrush = Frozen("#2E7D32");
    static readonly Brush FormatBrush = Frozen("#5F6670");
    static readonly Brush OtherBrush = Frozen("#495057");

    public ChangeRow(ChangeItem c, string sourceLabel = "", string sourcePdfPath = "", string sourceRedlineDocx = "")
    {
        Index = c.Index; Type = c.Type;
        // Blank change text is replaced, so Text is never empty in the list or in AutomationName.
        Text = string.IsNullOrWhiteSpace(c.Text) ? "(no text)" : c.Text;
        Page = c.Page; Author = c.Author; TopPts = c.TopPts; HeightPts = c.HeightPts;
        // Nulls are normalised to "" because SourceVisible and AutomationName test with
        // IsNullOrEmpty and splice the label in.
        SourceLabel = sourceLabel ?? ""; SourcePdfPath = sourcePdfPath ?? "";
        SourceRedlineDocx = sourceRedlineDocx ?? "";
        TypeBrush = BrushFor(c.Type);
    }

    /// <summary>
    /// The match is exact and case-sensitive; any other type string gets OtherBrush.
    /// </summary>
    static Brush BrushFor(string type) => type switch
    {
        "Insert" or "Table insert" => InsertBrush,
        "Delete" or "Table delete" => DeleteBrush,
        "Move" => MoveBrush,
        // Format/property change: a muted gray, so it reads as secondary to an insert/delete.
        "Format" => FormatBrush,
        _ => OtherBrush,
    };

    static Brush Frozen(string hex)
    {
        var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        // Freezing lets one static brush be shared by every row and read from any thread.
        b.Freeze();
        return b;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
