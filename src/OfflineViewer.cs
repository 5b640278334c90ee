/*
 * Unpacks what the desktop window needs, then hosts the viewer page in an embedded WebView2
 * browser. Main hooks assembly resolution so the two WebView2 interface assemblies load from
 * GZip-compressed resources in memory. Under a named mutex, it writes two things into a folder
 * under local application data: the native loader for the process architecture, and the page
 * appended to the executable. RunDesktop points WebView2 at that loader and runs ViewerWindow,
 * which allows only the page to load. Menu items post string commands to the page, and the page's
 * ready, status and log messages drive the menus, status bar and caption.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// A native Windows desktop host around the single-document log viewer.
///
/// The WebView2 interface assemblies and the native WebView2Loader.dll are embedded as
/// GZip resources; the viewer page is appended to the executable.
/// </summary>
internal static class OfflineViewer
{
    /// <summary>
    /// Reads the whole embedded license text for the notices box; the resource name has no .gz
    /// suffix, so unlike Library it is read without decompression.
    /// </summary>
    internal static string Notices()
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("WebView2.LICENSE"))
        using (StreamReader reader = new StreamReader(stream))
            return reader.ReadToEnd();
    }

    /// <summary>
    /// Returns the fully decompressed bytes of the resource named by the argument plus .gz,
    /// buffered in memory; Main uses it both for managed assemblies loaded from bytes and for the
    /// native loader written to disk.
    /// </summary>
    private static byte[] Library(string name)
    {
        using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(name + ".gz"))
        using (GZipStream gzip = new GZipStream(resource, CompressionMode.Decompress))
        using (MemoryStream data = new MemoryStream())
        {
            gzip.CopyTo(data);
            return data.ToArray();
        }
    }

    /// <summary>
    /// Runs on every start, so the page on disk is always rewritten from the executable's own copy
    /// even when one exists.
    /// </summary>
    private static void Extract(string destination)
    {
        // The compressed page is appended to the executable, followed by its length and a
        // signature. It is written to a temporary file and then moved into place so an
        // interruption cannot leave a valid-looking but truncated HTML file behind.
        string temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (FileStream input = File.OpenRead(Application.ExecutablePath))
            using (BinaryReader reader = new BinaryReader(input)) {
                // The 12-byte trailer is a 4-byte Int32 length, read little-endian by
                // BinaryReader, then 8 signature bytes; for a 5000-byte payload the payload starts
                // 5012 bytes before the end.
                input.Seek(-12, SeekOrigin.End);
                int length = reader.ReadInt32();
                string signature = Encoding.ASCII.GetString(reader.ReadBytes(8));
                // The length check keeps the next seek inside the file: zero, negative, or larger
                // than everything before the trailer is rejected.
                if (signature != "TUNALOG1" || length <= 0 || length > input.Length - 12)
                    throw new InvalidDataException("The viewer download is incomplete.");
                input.Seek(-12 - length, SeekOrigin.End);
                // The whole compressed payload is read into memory first; decompressed output goes
                // only to the temporary file.
                using (MemoryStream payload = new MemoryStream(reader.ReadBytes(length)))
                using (GZipStream gzip = new GZipStream(payload, CompressionMode.Decompress))
                using (FileStream output = File.Create(temp)) gzip.CopyTo(output);
            }
            // File.Replace needs an existing destination, so File.Move covers the first run; after
            // either succeeds the temp file is gone, and the finally block only removes leftovers
            // from a failed write.
            if (File.Exists(destination)) File.Replace(temp, destination, null); else File.Move(temp, destination);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    [STAThread] private static void Main(string[] args)
    {
        // Registered before any WebView2 type is needed; returning null for every other name
        // leaves those to normal resolution.
        AppDomain.CurrentDomain.AssemblyResolve += delegate (object sender, ResolveEventArgs e) {
            string name = new AssemblyName(e.Name).Name;
            if (name != "Microsoft.Web.WebView2.Core" && name != "Microsoft.Web.WebView2.WinForms") return null;
            return Assembly.Load(Library(name + ".dll"));
        };
        try {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Page, loader and browser profile all live under this per-user folder, which
            // ViewerWindow also receives.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tuna Log Viewer");
            Directory.CreateDirectory(folder);
            // The native loader must match the process bitness, so both its folder and its
            // resource name depend on it.
            string architecture = Environment.Is64BitProcess ? "win-x64" : "win-x86";
            string loader = Path.Combine(folder, "WebView2-1.0.3537.50", architecture);
            Directory.CreateDirectory(loader);
            string page = Path.Combine(folder, "viewer.html");
            // The Local mutex serialises extraction between instances in the same session, so two
            // processes never write the loader or page at once.
            using (Mutex initializing = new Mutex(false, "Local\\TunaOfflineLogViewerExtract")) {
                try {
                    // An abandoned mutex still grants ownership, so extraction proceeds and the
                    // release in finally stays valid.
                    initializing.WaitOne();
                } catch (AbandonedMutexException) { }
                try {
                    string loaderFile = Path.Combine(loader, "WebView2Loader.dll");
                    // The loader is written once and never refreshed; writing a temp name then
                    // moving keeps a half-written DLL from counting as present.
                    if (!File.Exists(loaderFile)) {
                        string loaderTemp = loaderFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        try {
                            File.WriteAllBytes(loaderTemp, Library(architecture + ".dll"));
                            File.Move(loaderTemp, loaderFile);
                        } finally { if (File.Exists(loaderTemp)) File.Delete(loaderTemp); }
                    }
                    Extract(page);
                } finally { initializing.ReleaseMutex(); }
            }
            // Runs after the mutex is released, so an open window never blocks other instances
            // from starting.
            RunDesktop(page, folder, loader, args);
        } catch (Exception error) {
            // Any startup failure, such as a bad trailer, ends the process after showing only the
            // exception message.
            MessageBox.Show(error.Message, "Tuna Log Viewer", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// NoInlining keeps the WebView2 types used here out of Main, so those assemblies are not
    /// needed until the resolver is registered and extraction has run.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RunDesktop(string page, string folder, string loader, string[] args)
    {
        // Must precede creating any WebView2 environment, which happens later in Initialize.
        CoreWebView2Environment.SetLoaderDllFolderPath(loader);
        using (ViewerWindow window = new ViewerWindow(page, folder, args)) Application.Run(window);
    }
}

/// <summary>
/// Forwards menu actions to the page as web messages and reflects the page's messages back into
/// menus, status bar and caption.
/// </summary>
internal sealed class ViewerWindow : Form
{
    private readonly WebView2 display = new WebView2();
    private readonly ToolStripMenuItem file = new ToolStripMenuItem("&File");
    private readonly ToolStripMenuItem compare = new ToolStripMenuItem("Add comparison logs...");
    private readonly ToolStripMenuItem report = new ToolStripMenuItem("Export HTML report...");
    private readonly ToolStripMenuItem markdown = new ToolStripMenuItem("Export Markdown report...");
    private readonly ToolStripMenuItem views = new ToolStripMenuItem("&View");
    private readonly ToolStripMenuItem closeLog = new ToolStripMenuItem("Close log");
    private readonly ToolStripStatusLabel status = new ToolStripStatusLabel("Ready");
    private readonly string page;
    private readonly string folder;
    private readonly string version;
    private readonly string[] initialFiles;

    internal ViewerWindow(string pagePath, string dataFolder, string[] args)
    {
        // Held as a file URI so it compares exactly with navigation and message source URIs.
        page = new Uri(pagePath).AbsoluteUri;
        folder = dataFolder;
        initialFiles = args;
        version = Application.ProductVersion;
        Text = Caption(null);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Size = new Size(1200, 800);
        MinimumSize = new Size(640, 480);
        StartPosition = FormStartPosition.CenterScreen;
        MenuStrip menu = new MenuStrip();
        ToolStripMenuItem open = new ToolStripMenuItem("&Open logs...", null, delegate (object s, EventArgs e) { Pick(false); }, Keys.Control | Keys.O);
        compare.ShortcutKeys = Keys.Control | Keys.Shift | Keys.O;
        compare.Click += delegate (object s, EventArgs e) { Pick(true); };
        report.Click += delegate (object s, EventArgs e) { Command("html"); };
        markdown.Click += delegate (object s, EventArgs e) { Command("markdown"); };
        closeLog.Click += delegate (object s, EventArgs e) { Command("close"); };
        closeLog.ShortcutKeys = Keys.Control | Keys.W;
        file.DropDownItems.AddRange(new ToolStripItem[] { open, compare, closeLog, new ToolStripSeparator(), report, markdown, new ToolStripSeparator(), new ToolStripMenuItem("E&xit", null, delegate (object s, EventArgs e) { Close(); }) });
        // File stays disabled until the page reports ready, so nothing is posted before the page
        // can receive it; SetLoaded disables the log-dependent items until a log is named.
        file.Enabled = false;
        SetLoaded(false);
        ToolStripMenuItem help = new ToolStripMenuItem("&Help");
        ToolStripMenuItem updates = new ToolStripMenuItem("Check for updates...");
        // Disabled while a check runs so checks never overlap, and re-enabled only if the form
        // still exists after the await.
        updates.Click += async delegate (object s, EventArgs e) {
            updates.Enabled = false;
            try { await UpdateClient.Check(this, version); } finally { if (!IsDisposed) updates.Enabled = true; }
        };
        help.DropDownItems.Add(updates);
        help.DropDownItems.Add("About Tuna Log Viewer", null, delegate (object s, EventArgs e) { MessageBox.Show(this, "Tuna Log Viewer " + version + "\nOffline Windows desktop edition", "About Tuna Log Viewer", MessageBoxButtons.OK, MessageBoxIcon.Information); });
        help.DropDownItems.Add("Third-party notices", null, delegate (object s, EventArgs e) { MessageBox.Show(this, OfflineViewer.Notices(), "Microsoft WebView2 SDK"); });
        views.DropDownItems.Add(new ToolStripMenuItem("Graphs", null, delegate (object s, EventArgs e) { Command("graphs"); }, Keys.Control | Keys.D1));
        views.DropDownItems.Add(new ToolStripMenuItem("Compare", null, delegate (object s, EventArgs e) { Command("comparison"); }, Keys.Control | Keys.D2));
        views.DropDownItems.Add(new ToolStripMenuItem("Histograms", null, delegate (object s, EventArgs e) { Command("histograms"); }, Keys.Control | Keys.D3));
        StatusStrip strip = new StatusStrip(); strip.Items.Add(status);
        menu.Items.Add(file); menu.Items.Add(views); menu.Items.Add(help); MainMenuStrip = menu;
        display.Dock = DockStyle.Fill;
        Controls.Add(display); Controls.Add(menu); Controls.Add(strip);
        // Setup waits until the window is shown; any failure is reported as a missing runtime with
        // the exception message, and the window closes.
        Shown += async delegate (object s, EventArgs e) {
            try { await Initialize(); }
            catch (Exception error) { MessageBox.Show(this, "The viewer needs Microsoft Edge WebView2 Runtime.\n\n" + error.Message, "Viewer startup"); Close(); }
        };
    }

    /// <summary>
    /// Caption("drive.csv") gives "drive.csv — " before the name and version; null or empty gives
    /// name and version alone.
    /// </summary>
    private string Caption(string name) { return (string.IsNullOrEmpty(name) ? "" : name + " — ") + "Tuna Log Viewer " + version; }
    /// <summary>
    /// Views is included, so switching views needs a loaded log; unloading also resets the status
    /// text.
    /// </summary>
    private void SetLoaded(bool loaded) { views.Enabled = closeLog.Enabled = compare.Enabled = report.Enabled = markdown.Enabled = loaded; if (!loaded) status.Text = "Ready"; }

    private async Task Initialize()
    {
        // A null first argument selects the installed runtime; the browser profile is kept in
        // DesktopProfile under the data folder.
        CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(folder, "DesktopProfile"));
        await display.EnsureCoreWebView2Async(environment);
        CoreWebView2 view = display.CoreWebView2;
        view.Settings.AreBrowserAcceleratorKeysEnabled = false;
        view.Settings.AreDevToolsEnabled = false;
        view.Settings.AreDefaultContextMenusEnabled = false;
        view.Settings.IsStatusBarEnabled = false;
        view.Settings.IsZoomControlEnabled = true;
        view.Settings.AreHostObjectsAllowed = false;
        // Only the exact page URI may load; every other navigation is cancelled.
        view.NavigationStarting += delegate (object s, CoreWebView2NavigationStartingEventArgs e) { if (!string.Equals(e.Uri, page, StringComparison.OrdinalIgnoreCase)) e.Cancel = true; };
        // Marking the request handled without supplying a window suppresses every popup.
        view.NewWindowRequested += delegate (object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
        view.DownloadStarting += delegate (object s, CoreWebView2DownloadStartingEventArgs e) {
            // Only blob downloads made by the page proceed; the user picks the target, and Handled
            // hides the browser's own download UI.
            if (!e.DownloadOperation.Uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)) { e.Cancel = true; return; }
            using (SaveFileDialog save = new SaveFileDialog()) {
                save.FileName = Path.GetFileName(e.ResultFilePath);
                if (save.ShowDialog(this) != DialogResult.OK) { e.Cancel = true; return; }
                e.ResultFilePath = save.FileName;
                e.Handled = true;
            }
        };
        view.WebMessageReceived += delegate (object s, CoreWebView2WebMessageReceivedEventArgs e) {
            // Messages from any other source are ignored.
            if (!string.Equals(e.Source, page, StringComparison.OrdinalIgnoreCase)) return;
            string message = e.TryGetWebMessageAsString();
            if (message == "ready") {
                // The enabled File menu doubles as a flag, so command-line files are sent on the
                // first ready message only, even if ready arrives again.
                if (!file.Enabled) { file.Enabled = true; if (initialFiles.Length > 0) SendFiles(initialFiles, false); }
                return;
            }
            // "status:Parsing" shows Parsing; 7 is the length of the "status:" prefix.
            if (message.StartsWith("status:")) { status.Text = message.Substring(7); return; }
            // An empty name after "log:" means no log is open, so the caption drops the name and
            // log items are disabled.
            if (message.StartsWith("log:")) { string name = message.Substring(4); Text = Caption(name); SetLoaded(name.Length > 0); }
        };
        view.Navigate(page);
    }

    /// <summary>
    /// Posts a plain string command; assumes Initialize finished, which the disabled menus enforce.
    /// </summary>
    private void Command(string command) { display.CoreWebView2.PostWebMessageAsString(command); }
    private void Pick(bool add)
    {
        using (OpenFileDialog dialog = new OpenFileDialog()) {
            dialog.Multiselect = true;
            dialog.Title = add ? "Add comparison logs" : "Open logs";
            dialog.Filter = "Supported logs|*.csv;*.hpl;*.dl;*.dlz;*.elg|All files|*.*";
            if (dialog.ShowDialog(this) == DialogResult.OK) SendFiles(dialog.FileNames, add);
        }
    }

    /// <summary>
    /// One missing file aborts the whole batch before anything is posted, and the error is shown
    /// instead.
    /// </summary>
    private void SendFiles(string[] paths, bool add)
    {
        try {
            var handles = new System.Collections.Generic.List<object>();
            foreach (string item in paths) {
                // Relative command-line paths resolve against the current directory.
                string full = Path.GetFullPath(item);
                if (!File.Exists(full)) throw new FileNotFoundException("Log file not found.", full);
                // The page gets read-only file system handles rather than paths or file contents.
                handles.Add(display.CoreWebView2.Environment.CreateWebFileSystemFileHandle(full, CoreWebView2FileSystemHandlePermission.ReadOnly));
            }
            // The JSON body is a quoted string, so the page receives "open" or "compare" with the
            // handles as additional objects.
            display.CoreWebView2.PostWebMessageAsJson(add ? "\"compare\"" : "\"open\"", handles);
        } catch (Exception error) { MessageBox.Show(this, error.Message, "Open logs"); }
    }
}
