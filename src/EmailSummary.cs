/*
 * Immutable records that pair a comparison's change count and edit text with metadata for both
 * documents.
 */
using System;

namespace DOCXCompare;

public sealed record EmailSummary(string Comparison, int Changes, string Edits, DocMeta Original, DocMeta Modified);
/// <summary>
/// Every field except FileName is nullable.
/// </summary>
public sealed record DocMeta(string FileName, int? Words, int? Pages, int? EditingMinutes, DateTime? LastSaved, string? ModifiedBy, DateTime? Created, string? Author, string? Revision);
