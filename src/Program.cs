using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using PDFtoImage;
using Tesseract;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using Velopack;

namespace DOCXCompare;

/// <summary>
/// Text extraction and OCR for PDFs. Reading text works on normal (text-based) PDFs;
/// OCR rasterizes each page with PDFium and submits it to Tesseract for recognition.
/// </summary>
public static class PdfOcr
{
    private const string Lang = "eng";
    private const string TessDataResource = "DOCXCompare.tessdata.eng.traineddata";

    /// <summary>
    /// The language model is embedded in the executable so the app works fully offline —
    /// nothing is downloaded or bundled as a loose file. It is written out once to a
    /// per-user data folder for Tesseract (which needs a native path to load it), which
    /// keeps machine-specific paths out of the build.
    /// </summary>
    private static string EnsureTessData()
    {
        var dir = Path.Combine(AppPaths.AppDataDir, "tessdata");
        Directory.CreateDirectory(dir);

        var dest = Path.Combine(dir, "eng.traineddata");
        using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(TessDataResource)
            ?? throw new InvalidOperationException("Embedded OCR language data is missing from this build.");

        // Only the length is compared. A missing copy, or one left short by an interrupted write,
        // is rewritten. A copy of matching length is reused across runs.
        if (!File.Exists(dest) || new FileInfo(dest).Length != resource.Length)
        {
            using var output = File.Create(dest);
            resource.CopyTo(output);
        }

        // Tesseract is given the folder, not the file, and finds the model inside it by language
        // name.
        return dir;
    }

    /// <summary>Extracts the text layer of a PDF, page by page.</summary>
    public static string ExtractText(string pdfPath, Action<string>? progress = null)
    {
        using var doc = PdfDocument.Open(pdfPath);
        int total = doc.NumberOfPages;
        var sb = new StringBuilder();
        int done = 0;
        foreach (var page in doc.GetPages())
        {
            // Pre-increment makes the reported page number 1-based.
            progress?.Invoke($"Reading text from page {++done} of {total}…");
            // A separator is added only once some text has been written, so leading pages with no
            // text add nothing. Pages "", "A", "B" give "A\nB", while "A", "", "B" give "A\n\nB".
            if (sb.Length > 0) sb.Append('\n');
            string pageText;
            try
            {
                // Content-order extraction follows reading order far better than
                // position-order, which reads columns and line art as one ribbon.
                pageText = ContentOrderTextExtractor.GetText(page);
            }
            catch
            {
                // If content-order extraction throws on a page, that page still contributes its
                // position-order text, so one bad page does not fail the document.
                pageText = page.Text;
            }
            sb.Append(pageText);
        }
        return sb.ToString();
    }

    /// <summary>
    /// True when a document is really a scan: its pages carry only a handful of text
    /// glyphs and letters. As soon as either count shows a real text layer, the answer
    /// is false.
    /// </summary>
    public static bool LooksScanned(string pdfPath)
    {
        try
        {
            using var doc = PdfDocument.Open(pdfPath);
            int pages = 0, glyphs = 0, letters = 0;
            foreach (var page in doc.GetPages())
            {
                pages++;
                // Counts non-whitespace characters; a null text layer counts as none.
                glyphs += (page.Text ?? "").Count(c => !char.IsWhiteSpace(c));
                letters += page.Letters.Count;
                // Stops at the first page that pushes either running total past 400, so long text
                // documents are not read to the end.
                if (glyphs > 400 || letters > 400) return false; // has a real text layer
            }
            // Both totals must stay under 16 per page: three pages need fewer than 48 glyphs and
            // fewer than 48 letters. A document with no pages is never called a scan.
            return pages > 0 && glyphs < pages * 16 && letters < pages * 16;
        }
        catch
        {
            // A PDF that cannot be opened is reported as not scanned.
            return false;
        }
    }

    /// <summary>
    /// Runs OCR over a scanned (image-only) PDF and writes back a searchable PDF — each
    /// page keeps its original appearance and gains an invisible, selectable text layer.
    /// </summary>
    public static void OcrToSearchablePdf(string pdfPath, string destPath, Action<string>? progress = null, int dpi = 300)
    {
        if (!File.Exists(pdfPath)) throw new FileNotFoundException("PDF not found.", pdfPath);

        var tessDir = EnsureTessData();
        // A bare file name has an empty directory, so it is resolved against the current one.
        destPath = Path.GetFullPath(destPath);
        Directory.CreateDirectory(Path.GetDirectoryName(destPath) ?? Environment.CurrentDirectory);

        // The renderer takes a path without extension and adds .pdf itself, so the extension is
        // dropped here.
        var baseName = Path.Combine(Path.GetDirectoryName(destPath)!,
            Path.GetFileNameWithoutExtension(destPath));

        progress?.Invoke("Reading PDF…");
        // The file is read once; the page count and every page render use the same bytes.
        var bytes = File.ReadAllBytes(pdfPath);
        int pageCount = PDFtoImage.Conversion.GetPageCount(bytes);
        if (pageCount <= 0) throw new InvalidOperationException("The PDF has no pages.");

        // One engine is created and reused for every page.
        using var engine = new TesseractEngine(tessDir, Lang, EngineMode.Default);
        using (var renderer = ResultRenderer.CreatePdfRenderer(baseName, tessDir, false))
        {
            using (renderer.BeginDocument(Path.GetFileNameWithoutExtension(pdfPath)))
            {
                for (int i = 0; i < pageCount; i++)
                {
                    progress?.Invoke($"Recognizing page {i + 1} of {pageCount}…");
                    // The page index is 0-based here, while labels and progress are 1-based. At
                    // the default 300 dpi, a 612 x 792 point page renders to 2550 x 3300 pixels.
                    using var bitmap = PDFtoImage.Conversion.ToImage(bytes, i, options: new PDFtoImage.RenderOptions(Dpi: dpi));
                    using var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                    // Pix is loaded from encoded PNG bytes, so the bitmap goes through PNG
                    // encoding rather than raw pixels.
                    using var pix = Pix.LoadFromMemory(data.ToArray());
                    // The PNG carries no resolution; the PDF page's size is the pixels at this dpi.
                    pix.XRes = pix.YRes = dpi;
                    using var page = engine.Process(pix, $"page-{i + 1}");
                    // Pages are added in loop order inside the open document, so the output keeps
                    // the source page order.
                    renderer.AddPage(page);
                }
            }

            // The renderer appends .pdf to the base name; move it into place.
            var produced = baseName + ".pdf";
            // This runs after the document scope has closed, so the renderer has finished the
            // file. If destPath is already base + ".pdf", as with out.pdf, nothing moves. For
            // out.bin, the result is copied there and out.pdf is removed.
            if (!string.Equals(produced, destPath, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(produced, destPath, overwrite: true);
                // A leftover intermediate file does not fail the call, because the result is
                // already at destPath.
                try { File.Delete(produced); } catch { }
            }
            progress?.Invoke("Done.");
        }
    }

    /// <summary>OCRs a PDF to plain text.</summary>
    public static string OcrToText(string pdfPath, Action<string>? progress = null, int dpi = 300)
    {
        if (!File.Exists(pdfPath)) throw new FileNotFoundException("PDF not found.", pdfPath);

        var tessDir = EnsureTessData();   // embedded model, materialized once per user

        progress?.Invoke("Reading PDF…");
        var bytes = File.ReadAllBytes(pdfPath);
        int pageCount = PDFtoImage.Conversion.GetPageCount(bytes);
        if (pageCount <= 0) throw new InvalidOperationException("The PDF has no pages.");

        var sb = new StringBuilder();
        using var engine = new TesseractEngine(tessDir, Lang, EngineMode.Default);

        for (int i = 0; i < pageCount; i++)
        {
            progress?.Invoke($"Recognizing page {i + 1} of {pageCount}…");

            using var bitmap = PDFtoImage.Conversion.ToImage(bytes, i, options: new PDFtoImage.RenderOptions(Dpi: dpi));
            using var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            using var pix = Pix.LoadFromMemory(data.ToArray());
            using var page = engine.Process(pix, $"page-{i + 1}");

            // Every page after the first adds a separator, even after an empty page, so a blank
            // first page still leaves a leading line break.
            if (i > 0) sb.Append('\n');
            sb.Append(page.GetText());
        }

        progress?.Invoke("Done.");
        return sb.ToString();
    }
}

/// <summary>
/// Embedded PDF.js preview. "Show me where this is" has to land on the passage, not
/// the top of the page, so the destination is computed in PDF.js itself: the page's
/// view box and the viewer's current scale turn a page-local vertical position (in
/// points) into a scroll target and a marker.
/// </summary>
public sealed class PdfPreview
{
    /// <summary>
    /// The viewer folder is mapped to this virtual host, so the viewer page and the served copies
    /// share one origin.
    /// </summary>
    private const string Host = "sidetrack.local";
    private readonly WebView2 _wv;
    private Task? _ready;
    private (int page, double top, double height)? _pendingJump;
    private int _scrollGen;    // a click settles its target once — stale timers must not move it
    private int _loadGen;      // ShowAsync guards its awaits with this, so a superseded
                               // call drops out instead of navigating
    private TaskCompletionSource<bool>? _navTcs;
    private string _viewDir = "";
    private string _currentPath = "";

    public PdfPreview(WebView2 wv) => _wv = wv;

    /// <summary>
    /// Brings up the embedded viewer before any file has been picked, so there is no
    /// wait on the first double-click.
    /// </summary>
    internal Task EnsureReadyAsync() => _ready ??= InitAsync();

    private async Task InitAsync()
    {
        try
        {
            // CoreWebView2 is null until this completes, so the mapping and the event hookup must
            // come after it.
            await _wv.EnsureCoreWebView2Async();
            // Extracting the viewer touches the disk, so it runs off the UI thread.
            var (dir, viewDir) = await Task.Run(PdfViewerAssets.Ensure);
            _viewDir = viewDir;
            // The viewer loads from /web/ and the served copies from /view/ under this host.
            _wv.CoreWebView2.SetVirtualHostNameToFolderMapping(Host, dir, CoreWebView2HostResourceAccessKind.Allow);
            // This handler is registered once, because a successful InitAsync runs only once.
            _wv.CoreWebView2.NavigationCompleted += (_, e) =>
            {
                // Cancellation during a fast reload is expected; anything else is a
                // real failure the caller may want to know about.
                if (!e.IsSuccess && e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
                    return;
                // TrySetResult is used because the pending task may already be complete.
                _navTcs?.TrySetResult(e.IsSuccess);
                if (!e.IsSuccess) return;
                // A stored jump is applied once, after the page has loaded, and then cleared.
                if (_pendingJump is { } jump) { _pendingJump = null; ScrollTo(jump.page, jump.top, jump.height); }
            };
        }
        catch
        {
            // A failed start is not cached, so the next EnsureReadyAsync tries again.
            _ready = null;
            throw;
        }
    }

    /// <summary>Opens the PDF in the viewer and scrolls to the given place on a page.</summary>
    public async Task<bool> ShowAsync(string pdfPath, int page = 1,
        double topPts = 0, double heightPts = 0)
    {
        // A missing file leaves the viewer as it is.
        if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath)) return false;
        await EnsureReadyAsync();

        // For the same file there is no reload, only a scroll. The jump is also stored, so if that
        // file is still loading, it is applied again when navigation completes.
        if (string.Equals(pdfPath, _currentPath, StringComparison.OrdinalIgnoreCase))
        {
            _pendingJump = (page, topPts, heightPts);
            ScrollTo(page, topPts, heightPts);
            return true;
        }
        // The path is claimed before the copy, so a repeat request for the same file during the
        // copy takes the scroll path above.
        _currentPath = pdfPath;

        // Every change takes a new generation at entry, and it is checked across the
        // awaits below, so a call superseded while copying gives way to the newer one.
        int gen = ++_loadGen;

        // A fresh copy per document: the viewer keeps fetching the file out of its own
        // history after you leave it, so overwriting one fixed name swaps out a viewer
        // that is still on screen.
        var served = Guid.NewGuid().ToString("N") + ".pdf";
        var dest = Path.Combine(_viewDir, served);
        try
        {
            await Task.Run(() =>
            {
                // Earlier served copies are removed before the new one is written; any that cannot
                // be deleted are left.
                CleanViewDir();
                File.Copy(pdfPath, dest, overwrite: true);
            });
        }
        catch
        {
            // Only the newest call clears the path, so an older failed copy cannot undo a newer
            // request.
            if (gen == _loadGen) _currentPath = "";
            return false;
        }
        if (gen != _loadGen)   // superseded while copying — don't clobber the newer file
        {
            try { File.Delete(dest); } catch { }
            return false;
        }

        _pendingJump = (page, topPts, heightPts);
        // The file URL is escaped into the query string. The page fragment is added only above
        // page 1.
        var src = $"https://{Host}/view/{served}";
        var url = $"https://{Host}/web/viewer.html?file={Uri.EscapeDataString(src)}"
                + (page > 1 ? $"#page={page}" : "");

        // A one-shot completion per navigation, awaited with a timeout, so a dropped
        // navigation cannot leave the caller waiting forever.
        var navTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _navTcs = navTcs;
        // A file that did not come up gives its path back, as a failed copy does, so asking for it
        // again reloads it instead of only scrolling a viewer that shows something else.
        try { _wv.CoreWebView2.Navigate(url); }
        catch { if (gen == _loadGen) _currentPath = ""; return false; }

        // Returns false on an 8-second timeout or a failed navigation. Result is read only once
        // the task is known to be complete.
        var shown = await Task.WhenAny(navTcs.Task, Task.Delay(8000)) == navTcs.Task && navTcs.Task.Result;
        if (!shown && gen == _loadGen) _currentPath = "";
        return shown;
    }

    /// <summary>
    /// Scrolls to a point on a page and marks it. <paramref name="topPts"/> is from the
    /// page top, in points; the viewer is asked for the page's own scale because
    /// guessing it from the browser's zoom is how the position drifts.
    /// </summary>
    public async void ScrollTo(int page, double topPts, double heightPts = 0)
    {
        // Page numbers below 1, and calls made before the viewer exists, do nothing.
        if (page < 1 || _wv.CoreWebView2 == null) return;
        // The invariant culture guarantees a dot decimal in the script. Under some cultures, 12.5
        // would otherwise become 12,5 and split into two arguments.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var top = topPts.ToString(inv);
        var h = heightPts.ToString(inv);
        // A click means "settle here", so the whole approach is cancelled the moment
        // another one starts — otherwise a slow scroll from the previous click keeps
        // moving the pane after the new one has landed.
        int gen = ++_scrollGen;
        // PDF y runs upward from the view box bottom. A top of 100 on a 792-point page gives 792 -
        // 100 + 90 = 782, which is 90 points above the passage and never below b[1]. The viewer
        // and the page element are each polled up to 40 times at 75 ms, about 3 s. Markers are at
        // least 16 px tall, or 14 points times the scale when no height is given. A top of 0 or
        // less only changes the page. PDF.js draws a point as 96/72 CSS pixels at scale 1.
        var js = @"(function(p,top,h,gen){window.__stGen=gen;
function ensureStyle(){if(document.getElementById('st-ptr-style'))return;var s=document.createElement('style');s.id='st-ptr-style';s.textContent='.st-edit-mark{pointer-events:none;animation:st-mark-in .2s ease-out;}.st-edit-ptr{position:absolute;width:6px;border-radius:3px;background:linear-gradient(180deg,#2A4D8F,#1C3A6D);box-shadow:0 1px 5px rgba(28,58,109,.4);z-index:5;}.st-edit-ptr.st-left{left:-3px;}.st-edit-ptr.st-right{right:-3px;}.st-edit-ptr::after{content:"""";position:absolute;top:50%;width:0;height:0;border-top:5px solid transparent;border-bottom:5px solid transparent;transform:translateY(-50%);}.st-edit-ptr.st-left::after{left:6px;border-left:6px solid #1C3A6D;}.st-edit-ptr.st-right::after{right:6px;border-right:6px solid #1C3A6D;}.st-edit-box{position:absolute;left:0;right:0;background:rgba(43,77,143,.16);border-radius:3px;z-index:4;}@keyframes st-mark-in{from{opacity:0;}to{opacity:1;}}';document.head.appendChild(s);}
function place(){document.querySelectorAll('.st-edit-mark').forEach(function(e){e.remove();});if(!(top>0))return true;var a=window.PDFViewerApplication;var pd=document.querySelector('.page[data-page-number=""'+p+'""]');if(!pd)return false;var s=((a.pdfViewer&&a.pdfViewer.currentScale)||1)*96/72;var y=top*s,hh=Math.max(16,(h>0?h:14)*s);var box=document.createElement('div');box.className='st-edit-mark st-edit-box';box.style.top=y+'px';box.style.height=hh+'px';pd.appendChild(box);['left','right'].forEach(function(side){var el=document.createElement('div');el.className='st-edit-mark st-edit-ptr st-'+side;el.style.top=y+'px';el.style.height=hh+'px';pd.appendChild(el);});return true;}
var n=0;function go(){if(window.__stGen!==gen)return;var a=window.PDFViewerApplication;if(a&&a.pdfDocument&&a.pdfViewer){a.pdfDocument.getPage(p).then(function(pg){if(window.__stGen!==gen)return;if(top>0){var b=pg.view;var y=Math.max(b[1],b[3]-top)+90;a.pdfViewer.scrollPageIntoView({pageNumber:p,destArray:[null,{name:'XYZ'},null,y,null]});}else{a.page=p;}ensureStyle();var m=0;(function mk(){if(window.__stGen!==gen)return;if(place()===false&&m++<40)setTimeout(mk,75);})();}).catch(function(){a.page=p;});return;}if(n++<40)setTimeout(go,75);}go();})("
            + page.ToString(inv) + "," + top + "," + h + "," + gen.ToString(inv) + ");";
        // This method is async void, so an exception from the script call would otherwise escape
        // to the dispatcher.
        try { await _wv.CoreWebView2.ExecuteScriptAsync(js); }
        catch { }
    }

    /// <summary>
    /// Forgets the shown file, so the next ShowAsync reloads even the same path.
    /// </summary>
    public void Reset() => _currentPath = "";

    private void CleanViewDir()
    {
        try
        {
            // Each file is deleted on its own; one that is in use is left, and the rest are still
            // removed.
            foreach (var f in Directory.GetFiles(_viewDir))
                try { File.Delete(f); } catch { }
        }
        catch { }
    }
}

/// <summary>
/// PDF.js — Mozilla's open-source PDF viewer, shipped in the executable's own
/// resources rather than fetched. PDF.js renders to plain canvas and needs nothing
/// from the browser host.
/// </summary>
internal static class PdfViewerAssets
{
    private const string ZipResource = "DOCXCompare.pdfjs.zip";

    /// <summary>Writes the viewer out once and returns its folder and the folder served copies go in.</summary>
    public static (string viewerDir, string viewDir) Ensure()
    {
        var dir = Path.Combine(AppPaths.AppDataDir, "pdfjs");
        Directory.CreateDirectory(dir);

        using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(ZipResource)
            ?? throw new InvalidOperationException("Embedded PDF.js viewer is missing from this build.");

        // The archive is a build artifact; checking its length keeps a new build
        // from being served an old viewer out of a machine that already ran one.
        var stamp = Path.Combine(dir, ".size");
        // The embedded archive's length, kept as text in the .size stamp.
        var size = resource.Length.ToString();
        // The check is on viewer.html, the viewer's stable entry page; the extraction
        // below is additive, so it is safe to re-run over an existing folder.
        var present = File.Exists(Path.Combine(dir, "web", "viewer.html"))
            && File.Exists(stamp) && File.ReadAllText(stamp) == size;
        if (!present)
        {
            // A partial tree from an interrupted or older run can be missing files —
            // extraction only overwrites, it never prunes — so the folder is rebuilt
            // whole. A locked leftover that cannot be removed is overwritten in place
            // by the archive entry with the same name instead.
            foreach (var sub in new[] { "web", "build" })
            {
                try
                {
                    var p = Path.Combine(dir, sub);
                    if (Directory.Exists(p)) Directory.Delete(p, true);
                }
                catch { /* a locked leftover is overwritten below instead */ }
            }
            using var zip = new ZipArchive(resource, ZipArchiveMode.Read);
            zip.ExtractToDirectory(dir, overwriteFiles: true);
            // The stamp is written last, so an extraction cut short leaves no matching stamp and
            // is repeated on the next start.
            File.WriteAllText(stamp, size);
        }

        // Served copies go in a sibling of web, reachable at /view/ under the mapped host.
        var viewDir = Path.Combine(dir, "view");
        Directory.CreateDirectory(viewDir);
        return (dir, viewDir);
    }
}

public static class Program
{
    /// <summary>
    /// WPF requires the UI thread to be a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        // Runs before any WPF object exists, because Velopack's install, update and uninstall
        // hooks execute here and may end the process. Shell registration is added on first run,
        // install and update, and removed before uninstall.
        VelopackApp.Build()
            .OnFirstRun(_ => App.RegisterShell(true))
            .OnAfterInstallFastCallback(_ => App.RegisterShell(true))
            .OnAfterUpdateFastCallback(_ => App.RegisterShell(true))
            .OnBeforeUninstallFastCallback(_ => App.RegisterShell(false))
            .Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
