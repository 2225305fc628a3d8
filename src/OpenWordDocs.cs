using System.Runtime.InteropServices;

namespace DOCXCompare;

/// Snapshot and save the document(s) the user has open in Microsoft Word.
/// Late-bound COM on the running instance (GetActiveObject + enumerate) plus the Save verb.
public static class OpenWordDocs
{
    [DllImport("ole32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int CLSIDFromProgID([MarshalAs(UnmanagedType.LPWStr)] string progId, out Guid clsid);

    [DllImport("oleaut32.dll")]
    private static extern int GetActiveObject(ref Guid rclsid, IntPtr pvReserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

    /// The running Word instance, or null if Word isn't running.
    private static object? GetActiveWord()
    {
        try
        {
            if (CLSIDFromProgID("Word.Application", out var clsid) != 0) return null;
            if (GetActiveObject(ref clsid, IntPtr.Zero, out var app) != 0) return null;
            return app;
        }
        catch { return null; }
    }

    /// Enumerate the user's open documents. Empty list when Word isn't running.
    public static List<OpenDoc> Enumerate()
    {
        var result = new List<OpenDoc>();
        var app = GetActiveWord();
        if (app == null) return result;

        dynamic d = app;
        try
        {
            int n = (int)d.Documents.Count;
            // Word collections are 1-based. An exception from Item() ends the loop early and the
            // documents gathered so far are still returned.
            for (int i = 1; i <= n; i++)
            {
                dynamic doc = d.Documents.Item(i);
                try
                {
                    string path = "";
                    try { path = (string)doc.Path; }
                    catch { }
                    if (string.IsNullOrEmpty(path)) continue;  // unsaved new doc — skip

                    string fullName = "";
                    try { fullName = (string)doc.FullName; } catch { }
                    string name = "";
                    try { name = (string)doc.Name; } catch { }
                    // If Saved can't be read, the document is reported as having no unsaved
                    // changes.
                    bool saved = true;
                    try { saved = (bool)doc.Saved; } catch { }

                    if (!string.IsNullOrEmpty(fullName))
                        result.Add(new OpenDoc(name, fullName, saved));
                }
                finally
                {
                    // This runs after continue as well, so every document wrapper is released
                    // whether it was listed or skipped.
                    try { Marshal.FinalReleaseComObject(doc); } catch { }
                }
            }
        }
        catch { }
        finally
        {
            // This releases only this process's reference; Word itself stays running.
            try { Marshal.FinalReleaseComObject(app); } catch { }
        }
        return result;
    }

    /// Save the open document with the given full path. Returns false if Word isn't
    /// running or the document isn't among the open ones.
    public static bool Save(string fullName)
    {
        var app = GetActiveWord();
        if (app == null) return false;

        dynamic d = app;
        try
        {
            int n = (int)d.Documents.Count;
            for (int i = 1; i <= n; i++)
            {
                dynamic doc = d.Documents.Item(i);
                try
                {
                    string path = "";
                    try { path = (string)doc.FullName; } catch { }
                    // Paths match case-insensitively, and only the first matching document is
                    // saved.
                    if (!string.Equals(path, fullName, StringComparison.OrdinalIgnoreCase)) continue;
                    // A failed Save also returns false, the same as a document that wasn't found.
                    // The finally blocks still release doc and app after either return.
                    try { doc.Save(); return true; } catch { return false; }
                }
                finally
                {
                    try { Marshal.FinalReleaseComObject(doc); } catch { }
                }
            }
        }
        catch { }
        finally
        {
            try { Marshal.FinalReleaseComObject(app); } catch { }
        }
        return false;
    }
}
