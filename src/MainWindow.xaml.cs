/*
 * Drives the main window: files arrive from the command line, file pickers, Word's open documents
 * or typed snippets, and they wait in _original and _modified until a comparison runs. Each
 * comparison goes through WarmWordEngine and then fills the change list, stores the result for
 * Email and loads the redline PDF into the preview. Cleaning, comment removal and sharing work
 * from the waiting original or from the last result. Every long job disables ButtonBar until it
 * ends, and failures go through Fail, which writes to the status line and shows a dialog.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Win32;
using Velopack;

using W = DocumentFormat.OpenXml.Wordprocessing;

namespace DOCXCompare;

/// <summary>
/// The main window: the two waiting files, the change list beside the PDF preview, and a button
/// for each job.
/// </summary>
public partial class MainWindow : Window
{
    private const string UpdateFeedUrl = "https://updates.sidetrack.app/";
    private const string DocumentFilter = "Word documents and PDFs (*.docx;*.doc;*.pdf)|*.docx;*.doc;*.pdf|All files (*.*)|*.*";
    private const string DocxFilter = "Word documents (*.docx)|*.docx";

    /// <summary>
    /// Bound once as the list's ItemsSource in the constructor; ShowRows refills this same
    /// collection instead of replacing it, so the binding keeps working.
    /// </summary>
    private readonly ObservableCollection<ChangeRow> _rows = new();
    private readonly PdfPreview _preview;
    private AppSettings _settings = new();
    /// <summary>
    /// Stays empty when the install record cannot be read or created, and OnLoaded then skips the
    /// licence refresh.
    /// </summary>
    private string _installId = "";

    // The waiting files: an original alone, or both once the modified one arrives.
    private string? _original;
    /// <summary>
    /// _modified is only set while _original is set; every path that fills them either assigns both
    /// or fills _original first.
    /// </summary>
    private string? _modified;

    // The last result, for Email: a two-file comparison or a one-to-many one.
    private (string Original, string Modified, CompareResult Result)? _lastPair;
    /// <summary>
    /// At most one of these holds a result: each comparison sets its own and clears the other, so
    /// Email always shares the latest job.
    /// </summary>
    private OneToManyResult? _lastMany;

    public MainWindow()
    {
        InitializeComponent();
        ChangeList.ItemsSource = _rows;
        _preview = new PdfPreview(PdfView);
    }

    // ------------------------------------------------------------------ start and close

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _settings = SettingsStore.Load();
        // A failing install store leaves _installId empty instead of stopping the window from
        // loading.
        try { _installId = InstallStore.GetOrCreate().InstallId; } catch { }
        ShowLicense();
        WarmWordEngine.WarmUp();
        // Brought up now so the first double-click does not wait for the viewer.
        var viewer = _preview.EnsureReadyAsync();

        // The licence line is redrawn only when the refresh reports success; otherwise the status
        // read at start stays on screen.
        if (_installId.Length > 0 && await LicenseClient.RefreshLicenseAsync(_installId)) ShowLicense();
        // Awaited here so that a viewer failure is swallowed and the update prompt never opens
        // before the preview has finished starting.
        try { await viewer; } catch { }
        if (_settings.CheckForUpdatesOnLaunch) await CheckForUpdatesAsync();
    }

    private void OnClosed(object? sender, EventArgs e) => WarmWordEngine.Shutdown();

    private async Task CheckForUpdatesAsync()
    {
        try
        {
            var updates = new UpdateManager(UpdateFeedUrl);
            // A copy run from a build folder was not installed and cannot update itself.
            if (!updates.IsInstalled) return;
            var update = await updates.CheckForUpdatesAsync();
            if (update is null) return;
            // Any answer other than Yes leaves the running version in place.
            if (BrandedDialog.Show(this,
                    $"Version {update.TargetFullRelease.Version} is available. Download it and restart now?",
                    "Update", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            await updates.DownloadUpdatesAsync(update);
            // The Word engine is shut down first so it is not left running while the application
            // restarts into the new version.
            WarmWordEngine.Shutdown();
            updates.ApplyUpdatesAndRestart(update);
        }
        catch { }
    }

    private void ShowLicense()
    {
        var s = LicenseStore.GetStatus();
        // There are three states: a trial shows its end date, a licence shows its plan and reason
        // plus an end date when it has one, and anything else shows the evaluation reason and the
        // watermark warning.
        LicenseText.Text = s.IsTrial
            ? $"Free trial until {s.ExpiresUtc?.ToLocalTime():d}"
            : s.IsLicensed
                ? $"{s.Plan}: {s.Reason}" + (s.ExpiresUtc is { } until ? $", until {until.ToLocalTime():d}" : "")
                : $"Evaluation: {s.Reason}. Redlines carry a watermark.";
    }

    // ------------------------------------------------------------------ files

    /// <summary>Files from the command line, the Explorer verb and later launches.</summary>
    public void RunFiles(List<string> files)
    {
        // Paths that no longer exist are dropped first, so an empty or stale list does nothing.
        var existing = files.Where(File.Exists).ToList();
        if (existing.Count == 0) return;
        // Three or more files skip the waiting pair; the first becomes the original and the rest
        // become versions in the versions dialog.
        if (existing.Count >= 3)
        {
            _ = CompareVersionsAsync(existing[0], existing.Skip(1));
            return;
        }

        // Each file either starts a new pair or completes a waiting one. Example: with nothing
        // waiting, [a, b] gives original a and modified b; with a and b already waiting, a new c
        // restarts the pair as original c with no modified.
        foreach (var file in existing)
        {
            if (_original is null || _modified is not null) { _original = file; _modified = null; }
            else _modified = file;
        }
        ShowBadge();
        ProgressText.Text = _modified is null
            ? $"Original: {Path.GetFileName(_original)}. Add the modified document."
            : $"Ready: {Path.GetFileName(_original)} vs {Path.GetFileName(_modified)}";
        // Runs without being awaited; CompareAsync reports its own failures through Fail.
        if (_modified is not null && _settings.AutoCompareOnTwoFiles) _ = CompareAsync(_original!, _modified);
    }

    /// <summary>Risk, tracked changes and comments of the waiting .docx files.</summary>
    private void ShowBadge()
    {
        var lines = new List<string>();
        foreach (var file in new[] { _original, _modified })
        {
            // Only .docx files are scanned; a waiting PDF or .doc adds no line.
            if (file is null || !file.EndsWith(".docx", StringComparison.OrdinalIgnoreCase)) continue;
            // A file that fails to scan adds a "could not be read" line instead of stopping the
            // badge for the other file.
            try
            {
                var s = DocxCleaner.ScanStatus(file);
                lines.Add($"{Path.GetFileName(file)}: {s.Metadata.Risk} metadata risk"
                          + (s.HasTrackedChanges ? ", tracked changes" : "")
                          + (s.HasComments ? ", comments" : ""));
            }
            catch { lines.Add($"{Path.GetFileName(file)}: could not be read"); }
        }
        BadgeText.Text = string.Join("\n", lines);
    }

    // ------------------------------------------------------------------ comparing

    private async void OnCompare(object sender, RoutedEventArgs e)
    {
        // When either file is missing, both are picked again; cancelling either picker leaves the
        // waiting files as they were.
        if (_original is null || _modified is null)
        {
            var original = PickFile("Choose the original document");
            if (original is null) return;
            var modified = PickFile("Choose the modified document");
            if (modified is null) return;
            (_original, _modified) = (original, modified);
            ShowBadge();
        }
        await CompareAsync(_original, _modified);
    }

    private async Task CompareAsync(string original, string modified)
    {
        // Disabled so a second job cannot start on the shared state while this one runs; finally
        // re-enables it even after a failure.
        ButtonBar.IsEnabled = false;
        try
        {
            // The redline is written to the modified file's folder, and the licence flag is read
            // fresh for every run.
            var result = await WarmWordEngine.CompareAsync(original, modified,
                Path.GetDirectoryName(Path.GetFullPath(modified))!, _settings.ToComparisonOptions(),
                LicenseStore.GetStatus().IsLicensed, Progress(), _settings.Markup);
            (_lastPair, _lastMany) = ((original, modified, result), null);
            // A two-file comparison has no version label, so every row gets an empty one.
            ShowRows(result.Changes.Select(c => new ChangeRow(c, "", result.PdfPath, result.RedlinePath)));
            await ShowResultAsync(result);
        }
        catch (Exception ex) { Fail("Compare", ex); }
        finally { ButtonBar.IsEnabled = true; }
    }

    /// <summary>
    /// Opens the versions dialog filled with whatever is waiting; with nothing waiting it starts
    /// from an empty original and no versions.
    /// </summary>
    private void OnCompareVersions(object sender, RoutedEventArgs e) =>
        _ = CompareVersionsAsync(_original ?? "", _modified is null ? [] : [_modified]);

    private async Task CompareVersionsAsync(string original, IEnumerable<string> versions)
    {
        var dlg = new VersionsWindow(original, versions) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        ButtonBar.IsEnabled = false;
        try
        {
            // Output goes to the folder of the first chosen version.
            var many = await WarmWordEngine.CompareOneToManyAsync(dlg.Original, dlg.Modified,
                Path.GetDirectoryName(Path.GetFullPath(dlg.Modified[0]))!, _settings.ToComparisonOptions(),
                LicenseStore.GetStatus().IsLicensed, Progress(), _settings.Markup);
            (_lastPair, _lastMany) = (null, many);
            // Rows from all versions are flattened into one list, each keeping its version's label
            // and its own PDF, so selecting a row previews the matching redline.
            ShowRows(many.Versions.SelectMany(v =>
                v.Result.Changes.Select(c => new ChangeRow(c, v.Label, v.Result.PdfPath, v.Result.RedlinePath))));
            // The preview opens on the first version's redline.
            await ShowResultAsync(many.Versions[0].Result);
        }
        catch (Exception ex) { Fail("Compare versions", ex); }
        finally { ButtonBar.IsEnabled = true; }
    }

    private async void OnCompareOpenDocs(object sender, RoutedEventArgs e)
    {
        var docs = OpenWordDocs.Enumerate();
        // Fewer than two open documents cannot form a pair, so the dialog is not shown.
        if (docs.Count < 2)
        {
            BrandedDialog.Show(this, "Open at least two saved documents in Word, then try again.",
                "Compare open documents", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new OpenDocsWindow(docs) { Owner = this };
        if (dlg.ShowDialog() != true) return;

        // Word's unsaved edits are saved first, since the comparison reads the files on disk.
        foreach (var doc in new[] { dlg.Original!, dlg.Modified! })
        {
            // Documents that are already saved are skipped; the first one Word fails to save stops
            // the job before any comparison starts.
            if (doc.Saved || OpenWordDocs.Save(doc.FullName)) continue;
            BrandedDialog.Show(this, $"Word could not save {doc.Name}. Save it in Word, then try again.",
                "Compare open documents", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        (_original, _modified) = (dlg.Original!.FullName, dlg.Modified!.FullName);
        ShowBadge();
        await CompareAsync(_original, _modified);
    }

    private async void OnSelectiveCompare(object sender, RoutedEventArgs e)
    {
        var dlg = new SelectiveWindow { Owner = this };
        if (dlg.ShowDialog() != true) return;
        string original, modified;
        try
        {
            // Each run gets a new folder, so earlier snippets are never overwritten; because
            // CompareAsync writes next to the modified file, the redline lands in this folder too.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SIDETRACK", "selective",
                Guid.NewGuid().ToString("N"))).FullName;
            original = WriteSnippet(Path.Combine(dir, "Original.docx"), dlg.OriginalSnippet);
            modified = WriteSnippet(Path.Combine(dir, "Modified.docx"), dlg.ModifiedSnippet);
        }
        catch (Exception ex) { Fail("Selective compare", ex); return; }
        await CompareAsync(original, modified);
    }

    /// <summary>A .docx holding the snippet, a paragraph per line.</summary>
    private static string WriteSnippet(string path, string text)
    {
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var body = new W.Body();
        // Windows line ends are folded to "\n" first so no stray "\r" stays in the text. Example:
        // "a\r\nb" gives two paragraphs, "a" and "b"; empty text gives one empty paragraph.
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
            body.Append(new W.Paragraph(new W.Run(new W.Text(line) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve })));
        doc.AddMainDocumentPart().Document = new W.Document(body);
        return path;
    }

    /// <summary>
    /// The engine may report from another thread, so each message is posted to the window's
    /// dispatcher before it touches ProgressText.
    /// </summary>
    private Action<string> Progress() => message => Dispatcher.InvokeAsync(() => { ProgressText.Text = message; });

    private void ShowRows(IEnumerable<ChangeRow> rows)
    {
        _rows.Clear();
        foreach (var row in rows) _rows.Add(row);
        // Reapplied so that newly added rows follow the current state of the hide box.
        ApplyHideAccepted();
    }

    private async Task ShowResultAsync(CompareResult result)
    {
        // Counted once per shown result, including each one-to-many run.
        StatsStore.IncrementAnalyzed();
        // Opens the Word redline in its default program only when the setting asks for it.
        if (_settings.RevealAfterSave) Open(result.RedlinePath);
        // The preview is reset before the new PDF loads, so a failed load does not leave the
        // previous redline on screen.
        _preview.Reset();
        try { await _preview.ShowAsync(result.PdfPath); } catch { }
    }

    // ------------------------------------------------------------------ the list

    private void OnRowSelected(object sender, SelectionChangedEventArgs e) => ShowRow();

    private void OnRowDoubleClick(object sender, MouseButtonEventArgs e) => ShowRow();

    private async void ShowRow()
    {
        if (ChangeList.SelectedItem is not ChangeRow row) return;
        // Jumps to the row's own page and position in its source PDF; viewer errors are ignored,
        // so the selection still changes.
        try { await _preview.ShowAsync(row.SourcePdfPath, row.Page, row.TopPts, row.HeightPts); } catch { }
    }

    private void OnHideAcceptedChanged(object sender, RoutedEventArgs e) => ApplyHideAccepted();

    /// <summary>
    /// Rechecking on each accepted click hides a row as soon as it is marked, while the hide box is
    /// checked.
    /// </summary>
    private void OnAcceptedClick(object sender, RoutedEventArgs e) => ApplyHideAccepted();

    private void ApplyHideAccepted()
    {
        var hide = HideAcceptedBox.IsChecked == true;
        // A row is hidden only when the box is checked and the row is accepted; unchecking shows
        // every row again.
        foreach (var row in _rows) row.IsVisible = !(hide && row.IsAccepted);
    }

    // ------------------------------------------------------------------ cleaning

    private void OnCleanMetadata(object sender, RoutedEventArgs e)
    {
        var source = LoadedDocxOrPick("Choose a Word document to clean");
        if (source is null) return;
        try
        {
            // The full report: Clean also removes the comments and AI attribution it lists.
            var report = DocxCleaner.Inspect(source);
            var findings = report.Items.Select(i => i.AutomationName)
                .Concat(report.AiSignatures.Select(s => "AI signature: " + s)).ToList();
            // Comments are added to the findings as a count, with "comment" made plural for
            // anything other than one.
            if (report.CommentCount > 0) findings.Add($"{report.CommentCount} comment{(report.CommentCount == 1 ? "" : "s")}");
            // With nothing to remove, no copy is offered.
            if (findings.Count == 0)
            {
                BrandedDialog.Show(this, $"{Path.GetFileName(source)} carries no metadata to remove.",
                    "Clean metadata", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (BrandedDialog.Show(this,
                    "A copy will be saved without:\n\n" + string.Join("\n", findings),
                    "Clean metadata", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;
            // The save dialog suggests "<name> (clean).docx" beside the source; the source file
            // itself is never the target of this call.
            var dest = PickSave(source, " (clean)");
            if (dest is null) return;
            DocxCleaner.Clean(source, dest);
            BrandedDialog.Show(this, $"Saved the clean copy as {Path.GetFileName(dest)}.",
                "Clean metadata", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { Fail("Clean metadata", ex); }
    }

    private void OnRemoveComments(object sender, RoutedEventArgs e)
    {
        var source = LoadedDocxOrPick("Choose a Word document");
        if (source is null) return;
        // The destination is chosen before anything is read, so a cancelled save touches nothing.
        var dest = PickSave(source, " (no comments)");
        if (dest is null) return;
        try
        {
            var removed = DocxCleaner.RemoveComments(source, dest);
            BrandedDialog.Show(this,
                $"Removed {removed} comment{(removed == 1 ? "" : "s")} and saved {Path.GetFileName(dest)}.",
                "Remove comments", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { Fail("Remove comments", ex); }
    }

    /// <summary>The loaded original when it is a .docx, else one the user picks.</summary>
    private string? LoadedDocxOrPick(string title) =>
        _original is { } o && o.EndsWith(".docx", StringComparison.OrdinalIgnoreCase) && File.Exists(o)
            ? o
            : PickFile(title, DocxFilter);

    // ------------------------------------------------------------------ sharing and settings

    private void OnEmail(object sender, RoutedEventArgs e)
    {
        var files = new List<(string Label, string Path)>();
        string zipName;
        EmailSummary? summary = null;
        // A pair shares its Word and PDF redlines plus a summary built from both files'
        // properties; a one-to-many run shares two redlines per version and no summary. The
        // archive name comes from the modified file in a pair, or from the original in a
        // one-to-many run.
        if (_lastPair is { } pair)
        {
            files.Add(("Redline (Word)", pair.Result.RedlinePath));
            files.Add(("Redline (PDF)", pair.Result.PdfPath));
            zipName = Path.GetFileNameWithoutExtension(pair.Modified);
            summary = new EmailSummary(
                $"{Path.GetFileName(pair.Original)} vs {Path.GetFileName(pair.Modified)}",
                pair.Result.Changes.Count, EditsLine(pair.Result.Changes),
                DocMetaReader.Read(pair.Original), DocMetaReader.Read(pair.Modified));
        }
        else if (_lastMany is { } many)
        {
            foreach (var v in many.Versions)
            {
                files.Add(($"{v.Label} redline (Word)", v.Result.RedlinePath));
                files.Add(($"{v.Label} redline (PDF)", v.Result.PdfPath));
            }
            zipName = Path.GetFileNameWithoutExtension(many.OriginalPath);
        }
        else
        {
            BrandedDialog.Show(this, "Compare documents first; the redline is what gets shared.",
                "Email", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        new EmailWindow(files, zipName, summary) { Owner = this }.ShowDialog();
    }

    /// <summary>The edits by kind, such as "3 insertions, 2 deletions"; "—" when there are none.</summary>
    private static string EditsLine(IEnumerable<ChangeItem> changes)
    {
        // Changes are grouped by type in order of first appearance. Example: Insert, Delete,
        // Insert gives "2 insertions, 1 deletion"; an unlisted type such as "Replace" becomes
        // "replace change".
        var parts = changes.GroupBy(c => c.Type).Select(g =>
        {
            var noun = g.Key switch
            {
                "Insert" => "insertion",
                "Delete" => "deletion",
                "Move" => "move",
                "Format" => "formatting change",
                var other => other.ToLowerInvariant() + " change",
            };
            return $"{g.Count()} {noun}{(g.Count() == 1 ? "" : "s")}";
        }).ToList();
        return parts.Count == 0 ? "—" : string.Join(", ", parts);
    }

    private async void OnSettings(object sender, RoutedEventArgs e)
    {
        var dlg = new SettingsWindow(_settings, _installId) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            _settings = dlg.Result;
            SettingsStore.Save(_settings);
        }
        // The licence is refreshed whenever the dialog reports a possible change, even if its
        // settings were cancelled.
        if (dlg.LicenseMayHaveChanged)
        {
            await LicenseClient.RefreshLicenseAsync(_installId);
            ShowLicense();
        }
    }

    // ------------------------------------------------------------------ dialogs

    private string? PickFile(string title, string filter = DocumentFilter)
    {
        // CheckFileExists keeps the dialog from returning a path that does not exist.
        var dlg = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true };
        return dlg.ShowDialog(this) == true ? dlg.FileName : null;
    }

    private string? PickSave(string source, string suffix)
    {
        // OverwritePrompt makes the user confirm replacing an existing file of the suggested name.
        var dlg = new SaveFileDialog
        {
            Title = "Save the copy as",
            Filter = DocxFilter,
            FileName = Path.GetFileNameWithoutExtension(source) + suffix + ".docx",
            InitialDirectory = Path.GetDirectoryName(Path.GetFullPath(source)),
            OverwritePrompt = true,
        };
        return dlg.ShowDialog(this) == true ? dlg.FileName : null;
    }

    private static void Open(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch { /* no program for .docx */ }
    }

    private void Fail(string job, Exception ex)
    {
        // The status line is left showing the failed job after the dialog closes.
        ProgressText.Text = $"{job} failed.";
        BrandedDialog.Show(this, ex.Message, job, MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
