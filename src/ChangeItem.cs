namespace DOCXCompare;

/// <summary>
/// One tracked change of a redline. Page is 1-based in the exported PDF (0 when unknown); TopPts
/// is the change's distance from the top of that page and HeightPts the height of its first line,
/// both in points.
/// </summary>
public sealed record ChangeItem(int Index, string Type, string Text, int Page, string Author, double TopPts, double HeightPts);
