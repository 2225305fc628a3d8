using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace DOCXCompare;

/// <summary>
/// Comparison done by Microsoft Word itself, through late-bound automation on an instance that
/// WarmWordEngine owns. Every call here runs on that engine's STA thread.
/// </summary>
public static class WordComparer
{
    // Word's own constants, by value, since no Office assembly is referenced.
    const int WdCompareDestinationNew = 2;
    const int WdGranularityCharLevel = 0, WdGranularityWordLevel = 1;
    internal const int WdDoNotSaveChanges = 0;
    const int WdFormatDocumentDefault = 16;
    const int WdExportFormatPdf = 17, WdExportOptimizeForPrint = 0, WdExportDocumentWithMarkup = 7;
    const int WdHeaderFooterPrimary = 1;
    const int WdActiveEndPageNumber = 3, WdVerticalPositionRelativeToPage = 6;
    const int WdCollapseStart = 1;
    const int WdPrintView = 3, WdInLineRevisions = 1;
    const int MsoTextEffect1 = 0, MsoFalse = 0, WdWrapBehind = 5, WdRelativeToMargin = 0;
    const float WdShapeCenter = -999995f;
    const int WdUndefined = 9999999;

    const string WatermarkText = "EVALUATION COPY";

    /// <summary>A WINWORD process this app started, told apart from a reused id by its start time.</summary>
    public sealed record WordProcessIdentity(int ProcessId, DateTime StartTimeUtc);

    public static CompareResult CompareCore(dynamic word, string originalPath, string revisedPath, string outputDir,
        ComparisonOptions options, bool licensed, string? label, MarkupStyle markup, Action<string>? progress)
    {
        if (!File.Exists(originalPath)) throw new FileNotFoundException($"The original document was not found: {originalPath}", originalPath);
        if (!File.Exists(revisedPath)) throw new FileNotFoundException($"The modified document was not found: {revisedPath}", revisedPath);
        Directory.CreateDirectory(outputDir);

        // Named after the two files, or after the original and the label ("Version 2") when given,
        // so each redline of a one-to-many run gets its own name.
        var name = $"{Path.GetFileNameWithoutExtension(originalPath)} vs {label ?? Path.GetFileNameWithoutExtension(revisedPath)}";
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        var redlinePath = Path.Combine(outputDir, name + " (redline).docx");
        var pdfPath = Path.ChangeExtension(redlinePath, ".pdf");

        string? scratch = null;
        dynamic? original = null, revised = null, redline = null;
        object?[]? savedMarkup = null;
        try
        {
            // Word reads no text from a page image, so a scanned PDF is compared through a
            // searchable copy.
            var originalInput = Searchable(originalPath, ref scratch, progress);
            var revisedInput = Searchable(revisedPath, ref scratch, progress);

            progress?.Invoke("Opening the documents…");
            original = Step("open the original document", () => Open(word, originalInput));
            revised = Step("open the modified document", () => Open(word, revisedInput));

            progress?.Invoke("Comparing…");
            redline = Step("compare the documents", () => word.CompareDocuments(
                OriginalDocument: original,
                RevisedDocument: revised,
                Destination: WdCompareDestinationNew,
                Granularity: options.CharacterLevel ? WdGranularityCharLevel : WdGranularityWordLevel,
                CompareFormatting: options.DetectFormatting,
                CompareCaseChanges: options.CompareCaseChanges,
                CompareWhitespace: options.CompareWhitespace,
                CompareTables: options.CompareTables,
                CompareHeaders: options.CompareHeadersFooters,
                CompareFootnotes: options.CompareFootnotes,
                CompareTextboxes: options.CompareTextboxes,
                CompareFields: options.CompareFields,
                CompareComments: options.CompareComments,
                CompareMoves: options.ShowMoves,
                IgnoreAllComparisonWarnings: true));

            if (!options.KeepComments)
                Step("remove the comments", () => { if ((int)redline!.Comments.Count > 0) redline.DeleteAllComments(); });

            // Inline markup keeps each page's geometry, so the positions read below are the
            // positions in the exported PDF; balloons would shrink the page.
            try
            {
                redline!.ActiveWindow.View.Type = WdPrintView;
                redline.ActiveWindow.View.MarkupMode = WdInLineRevisions;
            }
            catch { }

            if (!licensed)
            {
                progress?.Invoke("Adding the evaluation watermark…");
                Step("add the evaluation watermark", () => { AddWatermark(redline!); });
            }

            // Markup options are the user's own Word settings: changed for this export only.
            if (markup?.Customize == true) savedMarkup = ApplyMarkup(word, markup);

            progress?.Invoke("Listing the changes…");
            List<ChangeItem> changes = Step("read the changes", () => ReadChanges(redline!));

            progress?.Invoke("Saving the redline…");
            Step("save the redline", () => { redline!.SaveAs2(FileName: redlinePath, FileFormat: WdFormatDocumentDefault, AddToRecentFiles: false); });
            progress?.Invoke("Exporting the PDF…");
            Step("export the redline as PDF", () => { redline!.ExportAsFixedFormat(
                OutputFileName: pdfPath,
                ExportFormat: WdExportFormatPdf,
                OpenAfterExport: false,
                OptimizeFor: WdExportOptimizeForPrint,
                Item: WdExportDocumentWithMarkup); });

            progress?.Invoke($"Done: {changes.Count} change(s).");
            return new CompareResult(changes, redlinePath, pdfPath);
        }
        finally
        {
            if (savedMarkup is not null) RestoreMarkup(word, savedMarkup);
            Close(redline);
            Close(revised);
            Close(original);
            if (scratch is not null) try { Directory.Delete(scratch, true); } catch { }
        }
    }

    public static OneToManyResult CompareOneToManyCore(dynamic word, string originalPath, IReadOnlyList<string> modifiedPaths,
        string outputDir, ComparisonOptions options, bool licensed, Action<string>? progress, MarkupStyle markup)
    {
        var versions = new List<VersionResult>();
        for (int i = 0; i < modifiedPaths.Count; i++)
        {
            // Numbered as VersionsWindow numbers its rows.
            var label = $"Version {i + 1}";
            var prefix = $"{label} of {modifiedPaths.Count}: ";
            Action<string>? step = progress is null ? null : m => progress(prefix + m);
            CompareResult result = CompareCore(word, originalPath, modifiedPaths[i], outputDir, options, licensed, label, markup, step);
            versions.Add(new VersionResult(label, modifiedPaths[i], result));
        }
        return new OneToManyResult(originalPath, versions);
    }

    /// <summary>
    /// The list's name for a Word revision type (WdRevisionType); any kind the list does not
    /// group gets a plain name of its own.
    /// </summary>
    internal static string RevisionTypeName(int type) => type switch
    {
        1 => "Insert",
        2 => "Delete",
        14 or 15 => "Move",                  // moved from, moved to
        3 or 8 or 10 or 11 or 12 => "Format", // property, style, paragraph, table, section property
        16 => "Table insert",                // cell insertion
        17 => "Table delete",                // cell deletion
        4 => "Paragraph number",
        5 => "Field display",
        6 => "Reconciled",
        7 => "Conflict",
        9 => "Replace",
        13 => "Style definition",
        18 => "Cell merge",
        19 => "Cell split",
        20 => "Conflict insert",
        21 => "Conflict delete",
        _ => "Change",
    };

    // ------------------------------------------------------------------ Word processes

    /// <summary>Ids of the WINWORD processes running now.</summary>
    public static HashSet<int> SnapshotWordProcessIds()
    {
        var ids = new HashSet<int>();
        foreach (var p in Process.GetProcessesByName("WINWORD"))
            using (p) ids.Add(p.Id);
        return ids;
    }

    /// <summary>
    /// The WINWORD process that started since <paramref name="preexisting"/> was taken, or null when
    /// there is none or more than one (then it cannot be told which is this app's). An invisible
    /// Word has no window to ask, so the process list decides.
    /// </summary>
    public static WordProcessIdentity? IdentifyOwnedWordProcess(dynamic word, HashSet<int> preexisting)
    {
        WordProcessIdentity? found = null;
        foreach (var p in Process.GetProcessesByName("WINWORD"))
        {
            using (p)
            {
                if (preexisting.Contains(p.Id)) continue;
                if (found is not null) return null;
                try { found = new WordProcessIdentity(p.Id, p.StartTime.ToUniversalTime()); }
                catch { return null; }
            }
        }
        return found;
    }

    /// <summary>Kills the owned process, only while its id still belongs to WINWORD with that start time.</summary>
    public static void StopOwnedWordProcess(WordProcessIdentity? identity)
    {
        if (identity is null) return;
        try
        {
            using var p = Process.GetProcessById(identity.ProcessId);
            if (p.HasExited
                || !p.ProcessName.Equals("WINWORD", StringComparison.OrdinalIgnoreCase)
                || p.StartTime.ToUniversalTime() != identity.StartTimeUtc)
                return;
            p.Kill();
            p.WaitForExit(5000);
        }
        catch { }
    }

    /// <summary>Final release of a COM object; never throws.</summary>
    public static void ReleaseQuietly(object? comObject)
    {
        try
        {
            if (comObject is not null && Marshal.IsComObject(comObject))
                Marshal.FinalReleaseComObject(comObject);
        }
        catch { }
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>Runs one step in Word; a failure says which step, keeping Word's error inside.</summary>
    static T Step<T>(string what, Func<T> work)
    {
        try { return work(); }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            throw new InvalidOperationException($"Word could not {what}: {ex.Message}", ex);
        }
    }

    static void Step(string what, Action work) => Step<object?>(what, () => { work(); return null; });

    static dynamic Open(dynamic word, string path) => word.Documents.Open(
        FileName: path,
        ConfirmConversions: false,
        ReadOnly: true,
        AddToRecentFiles: false,
        Visible: false);

    static void Close(dynamic? doc)
    {
        if (doc is null) return;
        try { doc.Close(WdDoNotSaveChanges); } catch { }
        ReleaseQuietly(doc);
    }

    /// <summary>The path to compare: the file itself, or a searchable copy of a scanned PDF.</summary>
    static string Searchable(string path, ref string? scratch, Action<string>? progress)
    {
        if (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || !PdfOcr.LooksScanned(path)) return path;
        scratch ??= Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SIDETRACK", "ocr", Guid.NewGuid().ToString("N"))).FullName;
        // A folder per file keeps two scans with one name apart.
        var copy = Path.Combine(scratch, Guid.NewGuid().ToString("N"), Path.GetFileName(path));
        progress?.Invoke($"Reading the scanned PDF {Path.GetFileName(path)}…");
        PdfOcr.OcrToSearchablePdf(path, copy, progress);
        return copy;
    }

    /// <summary>
    /// A diagonal text shape in each section's own primary header.
    /// </summary>
    static void AddWatermark(dynamic doc)
    {
        int sections = doc.Sections.Count;
        for (int i = 1; i <= sections; i++)
        {
            dynamic header = doc.Sections.Item(i).Headers.Item(WdHeaderFooterPrimary);
            // A header linked to the previous section's already carries that section's mark.
            if (i > 1 && (bool)header.LinkToPrevious) continue;
            dynamic shape = header.Shapes.AddTextEffect(MsoTextEffect1, WatermarkText, "Calibri", 1, MsoFalse, MsoFalse, 0, 0, header.Range);
            shape.Name = $"EvaluationMarkObject{i}";
            shape.TextEffect.NormalizedHeight = false;
            shape.Line.Visible = false;
            shape.Fill.Visible = true;
            shape.Fill.Solid();
            shape.Fill.ForeColor.RGB = 0xC0C0C0;
            shape.Fill.Transparency = 0.5f;
            shape.Rotation = 315f;
            shape.LockAspectRatio = true;
            shape.Height = 100f;
            shape.Width = 500f;
            shape.WrapFormat.AllowOverlap = true;
            shape.WrapFormat.Type = WdWrapBehind;
            shape.RelativeHorizontalPosition = WdRelativeToMargin;
            shape.RelativeVerticalPosition = WdRelativeToMargin;
            shape.Left = WdShapeCenter;
            shape.Top = WdShapeCenter;
        }
    }

    /// <summary>Sets the markup options and returns the values they had.</summary>
    static object?[] ApplyMarkup(dynamic word, MarkupStyle m)
    {
        dynamic o = word.Options;
        var saved = new object?[] { o.InsertedTextColor, o.InsertedTextMark, o.DeletedTextColor, o.DeletedTextMark, o.RevisedLinesMark };
        try
        {
            o.InsertedTextColor = m.InsertColor;
            o.InsertedTextMark = m.InsertMark;
            o.DeletedTextColor = m.DeleteColor;
            o.DeletedTextMark = m.DeleteMark;
            o.RevisedLinesMark = m.ChangeBars;
        }
        catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            RestoreMarkup(word, saved);
            throw new InvalidOperationException($"Word did not accept the markup settings: {ex.Message}", ex);
        }
        return saved;
    }

    static void RestoreMarkup(dynamic word, object?[] saved)
    {
        try
        {
            dynamic o = word.Options;
            o.InsertedTextColor = saved[0];
            o.InsertedTextMark = saved[1];
            o.DeletedTextColor = saved[2];
            o.DeletedTextMark = saved[3];
            o.RevisedLinesMark = saved[4];
        }
        catch { }
    }

    static List<ChangeItem> ReadChanges(dynamic doc)
    {
        var items = new List<ChangeItem>();
        dynamic revisions = doc.Revisions;
        int count = revisions.Count;
        for (int i = 1; i <= count; i++)
        {
            dynamic rev = revisions.Item(i);
            try
            {
                string text = "", author = "";
                int page = 0;
                double top = 0, height = 0;
                try { text = (string)rev.Range.Text ?? ""; } catch { }
                try { author = (string)rev.Author ?? ""; } catch { }
                try
                {
                    // The start of the change, not its end, is where the preview points.
                    dynamic start = rev.Range.Duplicate;
                    start.Collapse(WdCollapseStart);
                    // The physical page, as the PDF counts it; the printed page number can restart.
                    page = Convert.ToInt32(start.Information(WdActiveEndPageNumber));
                    top = Convert.ToDouble(start.Information(WdVerticalPositionRelativeToPage));
                    double size = Convert.ToDouble(start.Font.Size);
                    height = size > 0 && size < WdUndefined ? size : 0;
                }
                catch { }
                items.Add(new ChangeItem(i, RevisionTypeName((int)rev.Type), text, Math.Max(0, page), author, Math.Max(0, top), height));
            }
            finally { ReleaseQuietly(rev); }
        }
        return items;
    }
}
