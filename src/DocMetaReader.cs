using System.IO;
using DocumentFormat.OpenXml.Packaging;

namespace DOCXCompare;

/// <summary>Reads a document's own properties for the email summary.</summary>
public static class DocMetaReader
{
    /// <summary>
    /// A .docx's word and page counts, editing time and package properties; any other format, an
    /// unreadable file or an absent property gives null for that value.
    /// </summary>
    public static DocMeta Read(string path)
    {
        var name = Path.GetFileName(path);
        var none = new DocMeta(name, null, null, null, null, null, null, null, null);
        if (!path.EndsWith(".docx", StringComparison.OrdinalIgnoreCase)) return none;
        try
        {
            using var doc = WordprocessingDocument.Open(path, false);
            var ext = doc.ExtendedFilePropertiesPart?.Properties;
            var pkg = doc.PackageProperties;
            return new DocMeta(name,
                Number(ext?.Words?.Text), Number(ext?.Pages?.Text), Number(ext?.TotalTime?.Text),
                pkg.Modified?.ToLocalTime(), Blank(pkg.LastModifiedBy), pkg.Created?.ToLocalTime(),
                Blank(pkg.Creator), Blank(pkg.Revision));
        }
        catch { return none; }
    }

    private static int? Number(string? text) => int.TryParse(text, out var n) ? n : null;

    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;
}
