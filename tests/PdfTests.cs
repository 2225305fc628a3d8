using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace DOCXCompare.Tests;

public sealed class PdfTests
{
    // SkiaSharp here has no fontconfig, so the font is loaded by path (Debian's fonts-dejavu-core).
    private const string FontPath = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
    private const string Words = "INVOICE 4471 GARDEN SUPPLIES";

    /// <summary>A one-page PDF whose only content is a picture of <see cref="Words"/>: a scan.</summary>
    private static string BuildScannedPdf()
    {
        using var bitmap = new SKBitmap(1600, 240);
        using (var canvas = new SKCanvas(bitmap))
        using (var typeface = SKTypeface.FromFile(FontPath))
        using (var font = new SKFont(typeface, 80))
        using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
        {
            canvas.Clear(SKColors.White);
            canvas.DrawText(Words, 40, 150, SKTextAlign.Left, font, paint);
        }
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);

        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        page.AddPng(png.ToArray(), new PdfRectangle(50, 650, 450, 710));
        var path = Path.Combine(TestEnvironment.NewFolder(), "scan.pdf");
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    [Fact]
    public void ScannedPdfIsMadeSearchable()
    {
        var scan = BuildScannedPdf();
        Assert.True(PdfOcr.LooksScanned(scan));

        // A bare output name, as `--ocr scan.pdf out.pdf` gives it, lands in the current folder.
        var cwd = Environment.CurrentDirectory;
        Environment.CurrentDirectory = Path.GetDirectoryName(scan)!;
        try { PdfOcr.OcrToSearchablePdf(scan, "searchable.pdf"); }
        finally { Environment.CurrentDirectory = cwd; }
        var searchable = Path.Combine(Path.GetDirectoryName(scan)!, "searchable.pdf");

        Assert.Contains("GARDEN SUPPLIES", PdfOcr.ExtractText(searchable));
        Assert.False(PdfOcr.LooksScanned(searchable));
        // The copy keeps the scan's page size (A4 here), to within a pixel at 300 dpi.
        using var before = PdfDocument.Open(scan);
        using var after = PdfDocument.Open(searchable);
        Assert.Equal(before.GetPage(1).Width, after.GetPage(1).Width, 1.0);
        Assert.Equal(before.GetPage(1).Height, after.GetPage(1).Height, 1.0);
    }

    [Fact]
    public void ScannedPdfIsReadAsText()
    {
        Assert.Contains("INVOICE 4471", PdfOcr.OcrToText(BuildScannedPdf()));
    }

    [Fact]
    public void FileThatIsNoPdfIsNotCalledAScan()
    {
        var path = Path.Combine(TestEnvironment.NewFolder(), "notes.pdf");
        File.WriteAllText(path, "plain text, not a PDF");

        Assert.False(PdfOcr.LooksScanned(path));
    }

    [Fact]
    public void ViewerIsExtractedFromTheEmbeddedArchive()
    {
        var (viewerDir, viewDir) = PdfViewerAssets.Ensure();

        Assert.True(File.Exists(Path.Combine(viewerDir, "web", "viewer.html")));
        Assert.Equal(Path.Combine(viewerDir, "view"), viewDir);
        Assert.True(Directory.Exists(viewDir));
    }
}
