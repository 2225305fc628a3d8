using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;

using Microsoft.Win32;

namespace DOCXCompare;

public partial class App : Application
{
    private const string MutexName = "DOCXCompare.SingleInstance";
    private const string PipeName = "DOCXCompare.Files";

    // What the Explorer verb passes along by default: the two Word formats.
    private static readonly string[] ShellExtensions = [".docx", ".doc"];

    private static string VerbKeyFor(string ext) =>
        @"Software\Classes\SystemFileAssociations\" + ext + @"\shell\DOCXCompare";

    private Mutex? _mutex;
    private MainWindow? _window;
    private System.Windows.Threading.DispatcherTimer? _debounce;
    private readonly List<string> _pending = [];

    private void OnStartup(object sender, StartupEventArgs e)
    {
        var args = Environment.GetCommandLineArgs().Skip(1).ToArray();

        // The registry flags are checked anywhere in the arguments and win over --ocr, which must
        // come first.
        if (args.Any(a => a.Equals("--register-shell", StringComparison.OrdinalIgnoreCase)))
        { RegisterShell(install: true); Shutdown(); return; }
        if (args.Any(a => a.Equals("--unregister-shell", StringComparison.OrdinalIgnoreCase)))
        { RegisterShell(install: false); Shutdown(); return; }

        // Headless OCR: writes a searchable copy of the given PDF and exits. Exits 2 and
        // leaves a log in the temp folder on failure.
        if (args.Length >= 2 && args[0].Equals("--ocr", StringComparison.OrdinalIgnoreCase))
        {
            int code = 1;
            try
            {
                // For example, C:\a\b.pdf becomes C:\a\b (OCR).pdf; a null directory falls back to
                // ".".
                string output = args.Length >= 3 ? args[2]
                    : Path.Combine(Path.GetDirectoryName(args[1]) ?? ".", Path.GetFileNameWithoutExtension(args[1]) + " (OCR).pdf");
                PdfOcr.OcrToSearchablePdf(args[1], output, null, 300);
                code = 0;
            }
            catch (Exception ex)
            {
                code = 2;
                try
                { File.WriteAllText(Path.Combine(Path.GetTempPath(), "sidetrack-ocr-error.log"), ex.ToString()); }
                catch { }
            }
            Shutdown(code);
            return;
        }

        // Anything starting with "--" is treated as a flag and dropped, including a path that
        // happens to begin that way.
        var files = args.Where(a => !a.StartsWith("--")).ToList();

        // The mutex is kept in a field and taken as owned, so the name stays claimed for the
        // primary's whole life. Every later launch gets first == false and forwards its files
        // instead.
        _mutex = new Mutex(initiallyOwned: true, MutexName, out bool first);
        if (!first)
        {
            // Another instance is already open: hand them our files and get out of the way.
            ForwardToPrimary(files);
            Shutdown();
            return;
        }

        _window = new MainWindow();
        _window.Show();

        // From here on, Explorer's later selections come through this pipe instead of
        // spawning new windows, coalesced briefly so a burst of files is handled in one go.
        _debounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _debounce.Tick += (_, _) => { _debounce.Stop(); Flush(); };
        StartPipeServer();

        // This must come after the timer is created, because AddFiles dereferences _debounce.
        AddFiles(files);
    }

    private void AddFiles(IEnumerable<string> files)
    {
        foreach (var f in files)
            if (!string.IsNullOrWhiteSpace(f)) _pending.Add(f);
        if (_pending.Count == 0) return;
        // Stop then Start restarts the 700 ms wait, so each arriving file pushes the flush back
        // until the burst goes quiet.
        _debounce!.Stop();
        _debounce.Start();
    }

    private void Flush()
    {
        if (_pending.Count == 0 || _window == null) return;
        // The batch is copied before clearing, so files added while RunFiles runs start a fresh
        // batch.
        var files = _pending.ToList();
        _pending.Clear();
        _window.RunFiles(files);
    }

    // The primary instance listens for hand-offs from later launches.
    private void StartPipeServer() => new Thread(() =>
    {
        while (true)
        {
            try
            {
                // Only one server instance is allowed, and a new one is created only after the
                // previous connection is disposed. A client arriving in that gap waits inside
                // Connect's 3000 ms timeout.
                using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                server.WaitForConnection();
                using var reader = new StreamReader(server);
                var got = new List<string>();
                string? line;
                while ((line = reader.ReadLine()) != null) if (line.Length > 0) got.Add(line);
                if (got.Count > 0)
                    Dispatcher.Invoke(() => AddFiles(got));
            }
            catch
            {
                // Keep serving; a single failed hand-off shouldn't kill the listener.
            }
        }
    })
    { IsBackground = true, Name = "DocxComparesPipe" }.Start();

    private static void ForwardToPrimary(IReadOnlyList<string> files)
    {
        if (files.Count == 0) return;
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(3000);
            using var writer = new StreamWriter(client) { AutoFlush = true };
            foreach (var f in files) writer.WriteLine(f);
        }
        catch
        {
            // Primary went away between the mutex check and the pipe; nothing sensible left to do.
        }
    }

    internal static void RegisterShell(bool install)
    {
        // Per-user verbs (no elevation). Installs the verb only, so it appears in the
        // right-click menu for selected documents.
        try
        {
            if (!install)
            {
                // throwOnMissingSubKey: false makes a repeated unregister a no-op.
                foreach (var ext in ShellExtensions) Registry.CurrentUser.DeleteSubKeyTree(VerbKeyFor(ext), throwOnMissingSubKey: false);
                return;
            }
            var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "SIDETRACK.exe");
            foreach (var ext in ShellExtensions)
            {
                // SystemFileAssociations puts the verb on documents without overriding the
                // default double-click action; "%1" arrives once per selected file.
                using var k = Registry.CurrentUser.CreateSubKey(VerbKeyFor(ext));
                k!.SetValue(null, "Launch SIDETRACK");
                k.SetValue("Icon", $"\"{exe}\",0");
                k.SetValue("MultiSelectModel", "Document");
                using var cmd = k.CreateSubKey("command")!;
                // The exe path and %1 are quoted so paths with spaces arrive as one argument.
                cmd.SetValue(null, $"\"{exe}\" \"%1\"");
            }
        }
        catch { }
    }
}
