using System.IO;
using System.IO.Compression;

namespace DOCXCompare;

/// <summary>
/// Shared helpers for emailing result files. Attachments are mailed straight from their
/// existing paths (no copy into ~/Documents); when the zip option is enabled they're
/// packaged into one zip in a private temp folder first. Nothing is written until the
/// files are actually staged.
/// </summary>
public static class Emailer
{
    /// <summary>
    /// Resolve the files to attach: drop blanks and missing paths, dedupe, and — when
    /// <paramref name="zip"/> is set — zip them all into one archive. Returns the final
    /// paths to attach (the zip alone when zipping, otherwise the distinct existing files).
    /// Any staging folder is created lazily, only after there's at least one file to ship.
    /// </summary>
    public static List<string> Stage(IEnumerable<string> files, bool zip, string zipName)
    {
        // Blank and missing paths are dropped silently, and paths differing only by case count as
        // one file, so the result can be shorter than the input or empty.
        var existing = files
            .Where(f => !string.IsNullOrWhiteSpace(f) && File.Exists(f))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With zipping off, or nothing left to ship, no folder is created and the filtered list is
        // returned as is.
        if (!zip || existing.Count == 0)
            return existing;

        // Each call gets a fresh GUID folder, so two zips with the same name never overwrite each
        // other.
        var dir = Path.Combine(Path.GetTempPath(), "SIDETRACK", "email", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);

        // Appends ".zip" only when it is missing in any case, so "Report" becomes "Report.zip" and
        // "Report.ZIP" stays as it is.
        var zipPath = Path.Combine(dir, zipName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
            ? zipName : zipName + ".zip");

        using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in existing)
            {
                // Keep original filenames, disambiguating any collision (identical name, e.g.
                // two exports from the same source document).
                var entry = Path.GetFileName(f);
                // This loops because a generated name can itself be taken: two "a.docx" become
                // "a.docx" and "a (2).docx", and a third becomes "a (3).docx".
                for (int n = 2; !used.Add(entry); n++)
                    entry = $"{Path.GetFileNameWithoutExtension(f)} ({n}){Path.GetExtension(f)}";
                archive.CreateEntryFromFile(f, entry);
            }
        }

        return new List<string> { zipPath };
    }

    /// <summary>True when classic Outlook is installed and reachable via automation.</summary>
    public static bool OutlookAvailable =>
        Type.GetTypeFromProgID("Outlook.Application") is not null;

    /// <summary>
    /// Compose (and optionally send) a message in the user's existing Outlook profile, with
    /// the given files as attachments. This uses Outlook's installed accounts/signature.
    /// <paramref name="send"/> sends straight away (falling back to showing the message if
    /// sending fails); otherwise the composed window is displayed for the user to review and
    /// send. Uses the late-bound Outlook COM object, so there's no Outlook assembly reference
    /// and it runs fine on machines without Outlook (returns <c>false</c>).
    /// </summary>
    public static bool OpenInOutlook(IReadOnlyList<string> attachments, string subject,
        string? body = null, string? to = null, bool send = false, bool isHtml = false)
    {
        var outlookType = Type.GetTypeFromProgID("Outlook.Application");
        if (outlookType is null) return false;
        dynamic? app = null;
        try
        {
            app = Activator.CreateInstance(outlookType);                        // olApp
            dynamic mail = app!.CreateItem(0);                                  // olMailItem
            mail.Subject = subject;
            if (!string.IsNullOrWhiteSpace(body))
            {
                // HTML ⇒ set HTMLBody so Outlook keeps the table/styling; otherwise plain text.
                if (isHtml) mail.HTMLBody = body;
                else mail.Body = body;
            }
            if (!string.IsNullOrWhiteSpace(to)) mail.To = to;
            foreach (var f in attachments)
            {
                // A failed attachment skips that file rather than losing the whole message.
                try { mail.Attachments.Add(f); } catch { /* skip an unreadable file */ }
            }
            if (send)
            {
                try { mail.Send(); }                                            // no window
                catch { mail.Display(false); }                                  // fall back to the window on any error
            }
            else
            {
                mail.Display(false);
            }
            // True means a message was sent or shown, even if some attachments were skipped.
            return true;
        }
        catch { return false; }
        finally
        {
            if (app is not null)
            {
                // Released in finally so the COM reference is dropped on the failure path too.
                try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(app); }
                catch { }
            }
        }
    }
}
