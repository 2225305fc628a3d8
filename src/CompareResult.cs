using System.Collections.Generic;

namespace DOCXCompare;

/// <summary>One comparison: its changes, the redline .docx and the PDF exported from it.</summary>
public sealed record CompareResult(IReadOnlyList<ChangeItem> Changes, string RedlinePath, string PdfPath);

/// <summary>One original compared with several versions, in the order they were given.</summary>
public sealed record OneToManyResult(string OriginalPath, IReadOnlyList<VersionResult> Versions);

/// <summary>One version of a one-to-many comparison: its label ("Version 2"), its file and its result.</summary>
public sealed record VersionResult(string Label, string ModifiedPath, CompareResult Result);
