/*
 * Shows a dialog that lists result files as checkboxes, all checked at first. When Email or Copy
 * is pressed, it passes the checked paths through Emailer.Stage. It then hands the staged files
 * either to Emailer.OpenInOutlook, with an HTML summary body, or to the clipboard as a file-drop
 * list. Both buttons start with Validate, and the email path falls back to the clipboard when no
 * message can be composed. DialogResult becomes true only after a successful hand-off; on failure
 * a message is shown and the window stays open for another try.
 */
using System.Collections.Specialized;
using System.Net;
using System.Windows;
using System.Windows.Controls;

using WpfClip    = System.Windows.Clipboard;

namespace DOCXCompare;

/// <summary>
/// Lets the user choose which result files to share and then either open a new Outlook
/// message with them attached or copy them to the clipboard for pasting elsewhere.
/// Files are only staged (zipped if requested) when Email/Copy is actually pressed.
/// </summary>
public partial class EmailWindow : Window
{
    private readonly string _zipName;
    private readonly string _subject;
    private readonly EmailSummary? _summary;
    /// <summary>
    /// Pairs each checkbox with the path it stands for, in the same order as the available list, so
    /// Selected returns paths in that order.
    /// </summary>
    private readonly List<(CheckBox Box, string Path)> _items = new();

    public EmailWindow(IReadOnlyList<(string Label, string Path)> available, string zipName,
        EmailSummary? summary = null)
    {
        InitializeComponent();
        _zipName  = zipName;
        _summary  = summary;
        // A blank zip name changes only the subject wording; _zipName keeps the value as given and
        // is what Stage receives.
        var docName = string.IsNullOrWhiteSpace(zipName) ? "the document" : zipName;
        _subject = "Redline — " + docName;

        foreach (var (label, path) in available)
        {
            var box = new CheckBox
            {
                Content    = label,
                IsChecked  = true,
                Margin     = new Thickness(0, 0, 0, 8),
            };
            AttachPanel.Children.Add(box);
            _items.Add((box, path));
        }

        // This only checks that the automation ProgID is registered; when it is missing, Email is
        // disabled and Copy is the remaining route.
        var outlook = Emailer.OutlookAvailable;
        EmailBtn.IsEnabled = outlook;
        HintText.Text = outlook
            ? "“Open in email” starts a new Outlook message with the selected files attached. " +
              "“Copy files” puts them on the clipboard to paste into any email."
            : "Outlook wasn't detected, so use “Copy files” and paste them into your email app.";
    }

    /// <summary>
    /// IsChecked is a nullable bool, so comparing with true excludes both unchecked and
    /// indeterminate boxes.
    /// </summary>
    private List<string> Selected() =>
        _items.Where(i => i.Box.IsChecked == true).Select(i => i.Path).ToList();

    /// <summary>Stage and validate the current selection; returns false when there's nothing to attach.</summary>
    private bool Validate(out List<string> staged)
    {
        // The out parameter must be assigned before the early return, so an empty list is set
        // first.
        staged = new List<string>();
        var selected = Selected();
        if (selected.Count == 0)
        {
            BrandedDialog.Show(this, "Select at least one file to share.", "Email",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // Stage drops blank and missing paths and removes case-insensitive duplicates, so this can
        // be empty even with boxes checked; the method then returns false without showing a
        // message.
        staged = Emailer.Stage(selected, ZipBox.IsChecked == true, _zipName);
        return staged.Count > 0;
    }

    private void OnEmail(object s, RoutedEventArgs e)
    {
        if (!Validate(out var staged)) return;

        // An empty address is passed through, and OpenInOutlook skips setting To for blank values.
        var toAddr   = ToBox.Text?.Trim() ?? "";
        var sendNow  = SendNowBox.IsChecked == true;

        // OpenInOutlook returns true after either sending or displaying the message; a failed send
        // still counts as success because it falls back to displaying.
        if (Emailer.OpenInOutlook(staged, _subject, BuildHtmlBody(), toAddr, sendNow, isHtml: true))
        {
            DialogResult = true;
            return;
        }

        // Couldn't drive Outlook — fall back to a clipboard the user can paste into anything.
        if (!CopyToClipboard(staged))
        {
            BrandedDialog.Show(this, "Couldn't open Outlook, and the clipboard is in use by another program. Try again.",
                "Email", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        BrandedDialog.Show(this,
            "Couldn't open Outlook. The files were copied to the clipboard — paste them into your email.",
            "Email", MessageBoxButton.OK, MessageBoxImage.Information);
        DialogResult = true;
    }

    private void OnCopy(object s, RoutedEventArgs e)
    {
        if (!Validate(out var staged)) return;

        if (!CopyToClipboard(staged))
        {
            BrandedDialog.Show(this, "Couldn't copy the files: the clipboard is in use by another program. Try again.",
                "Email", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        BrandedDialog.Show(this, "Files copied to the clipboard. Paste them into an email or folder.",
            "Email", MessageBoxButton.OK, MessageBoxImage.Information);
        DialogResult = true;
    }

    /// <summary>False when the clipboard could not be set, so the caller keeps the window open.</summary>
    private static bool CopyToClipboard(IEnumerable<string> paths)
    {
        var files = new StringCollection();
        files.AddRange(paths.ToArray());
        // Any exception from setting the clipboard is reported as false, which the callers show as
        // a busy-clipboard warning.
        try { WpfClip.SetFileDropList(files); return true; } catch { return false; /* clipboard busy */ }
    }

    // ---- email body -------------------------------------------------------

    /// <summary>
    /// Build a small HTML summary for the Outlook message: a comparison/changes line and a
    /// "quick facts" table comparing the two source documents (words, pages, editing time,
    /// last-saved time). Returned raw; Emailer sets it as the message HTMLBody.
    /// </summary>
    private string BuildHtmlBody()
    {
        var r = _summary;
        string stats = "";
        if (r is not null)
        {
            if (!string.IsNullOrWhiteSpace(r.Comparison))
                stats += "<div style=\"font-weight:600;margin:0 0 3px 0;\">" + WebUtility.HtmlEncode(r.Comparison) + "</div>";

            // For example, 1 gives "1 change" and 1234 gives "1,234 changes" under an en-US
            // culture; "N0" follows the current culture.
            var changeLine = r.Changes.ToString("N0") + (r.Changes == 1 ? " change" : " changes");
            // A value of "—" is treated the same as no edits text, so no separator is appended.
            if (!string.IsNullOrWhiteSpace(r.Edits) && r.Edits != "—")
                changeLine += " · " + WebUtility.HtmlEncode(r.Edits);
            stats += "<div style=\"color:#6B7280;margin:0 0 18px 0;\">" + changeLine + "</div>";
        }

        var o = r?.Original;
        var m = r?.Modified;
        var table = "";
        // With no summary, or with neither document present, the table element is still emitted,
        // just without rows.
        if (o is not null || m is not null)
        {
            table += HeaderRow();
            // The Document row is always written, showing "—" for a missing side; every later row
            // is dropped when both sides are empty.
            table += Row3("Document", Enc(o?.FileName), Enc(m?.FileName));
            table += OptRow3("Words", Num(o?.Words), Num(m?.Words));
            table += OptRow3("Pages", Num(o?.Pages), Num(m?.Pages));
            table += OptRow3("Editing time", Mins(o?.EditingMinutes), Mins(m?.EditingMinutes));
            table += OptRow3("Last saved", Dt(o?.LastSaved, true), Dt(m?.LastSaved, true));
            table += OptRow3("Modified by", Enc(o?.ModifiedBy), Enc(m?.ModifiedBy));
            table += OptRow3("Created", Dt(o?.Created, false), Dt(m?.Created, false));
            table += OptRow3("Author", Enc(o?.Author), Enc(m?.Author));
            table += OptRow3("Revision", Enc(o?.Revision), Enc(m?.Revision));
        }

        // The empty paragraphs add blank space above and below the summary.
        return
            "<div style=\"font-family:'Segoe UI',Arial,sans-serif;color:#1F2430;font-size:14px;\">" +
            "<p style=\"margin:0 0 22px 0;\">&nbsp;</p>" +
            stats +
            "<table role=\"presentation\" cellpadding=\"0\" cellspacing=\"0\" style=\"border-collapse:collapse;\">" +
            table +
            "</table>" +
            "<p style=\"margin:22px 0 0 0;\">&nbsp;</p>" +
            "</div>";
    }

    /// <summary>
    /// Whitespace-only text becomes null, so it counts as missing in Row3 and OptRow3.
    /// </summary>
    private static string? Enc(string? v) =>
        string.IsNullOrWhiteSpace(v) ? null : WebUtility.HtmlEncode(v);

    private static string? Num(int? n) => n is null ? null : n.Value.ToString("N0");

    /// <summary>
    /// For example, 135 gives "2h 15m" and 45 gives "45m"; null, zero or negative input gives null,
    /// so the row is omitted.
    /// </summary>
    private static string? Mins(int? n)
    {
        if (n is null || n.Value <= 0) return null;
        int h = n.Value / 60, m = n.Value % 60;
        return h > 0 ? h + "h " + m + "m" : m + "m";
    }

    /// <summary>
    /// Month names and the AM/PM marker come from the current culture; time controls whether the
    /// clock part is included.
    /// </summary>
    private static string? Dt(DateTime? d, bool time) =>
        d is null ? null : d.Value.ToString(time ? "MMM d, yyyy h:mm tt" : "MMM d, yyyy");

    private static string HeaderRow() =>
        "<tr><td></td>" +
        "<td style=\"padding:0 28px 8px 0;color:#6B7280;font-weight:600;border-bottom:1px solid #EAECEF;\">Original</td>" +
        "<td style=\"padding:0 0 8px 0;color:#6B7280;font-weight:600;border-bottom:1px solid #EAECEF;\">Modified</td></tr>";

    /// <summary>
    /// Only the label is encoded here, so callers must pass cell values that are already encoded or
    /// null, and null shows as an em dash.
    /// </summary>
    private static string Row3(string label, string? origHtml, string? modHtml) =>
        "<tr><td style=\"padding:7px 26px 7px 0;color:#6B7280;vertical-align:top;white-space:nowrap;\">" +
        WebUtility.HtmlEncode(label) + "</td>" +
        "<td style=\"padding:7px 28px 7px 0;color:#1F2430;vertical-align:top;\">" + (origHtml ?? "—") + "</td>" +
        "<td style=\"padding:7px 0;color:#1F2430;vertical-align:top;\">" + (modHtml ?? "—") + "</td></tr>";

    private static string OptRow3(string label, string? origHtml, string? modHtml) =>
        (origHtml is null && modHtml is null) ? "" : Row3(label, origHtml, modHtml);

    /// <summary>
    /// Setting DialogResult on a window shown as a dialog closes it, reporting false to the caller.
    /// </summary>
    private void OnCancel(object s, RoutedEventArgs e) => DialogResult = false;
}
