/*
 * Unpacks a zip embedded in the executable into a per-user data folder, then hosts the web app
 * inside it in a WebView2 window on Windows Forms. Main settles the data root, extracts the
 * bundle, points native DLL lookup and managed assembly resolution at the extracted folder, and
 * only then calls Run, so the WebView2 types load after that redirection. KitchenWindow serves
 * files from the bundle's site folder for requests to the app's own host and hands other hosts to
 * OpenExternal. With --smoke-test the window opens off-screen, logs each step under the data root,
 * and after navigation writes a page check and a screenshot before closing; a failure sets exit
 * code 1.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.IO.Compression;

internal static class Program
{
    /// <summary>
    /// Absolute data folder, set first in Main; it holds BrowserData, the bundle and every
    /// smoke-test output, so it must be set before Log or the window uses it.
    /// </summary>
    internal static string Root;
    /// <summary>
    /// The embedded zip is extracted here, and native DLLs, assemblies and the site folder are all
    /// looked up here.
    /// </summary>
    internal static string Bundle;
    internal static bool Smoke;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectory(string path);
    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    /// <summary>
    /// Does nothing outside smoke mode, so calls can stay in normal runs at no cost.
    /// </summary>
    internal static void Log(string value)
    {
        if (Smoke)
            File.AppendAllText(Path.Combine(Root, "smoke-log.txt"), DateTime.Now.ToString("O") + " " + value + Environment.NewLine);
    }

    [STAThread]
    static void Main(string[] args)
    {
        try
        {
            // Needs the exact argument; "--smoke-test=1" does not count.
            Smoke = Array.IndexOf(args, "--smoke-test") >= 0;
            Root = Environment.GetEnvironmentVariable("PANTRYLIGHT_DATA_DIR");
            if (string.IsNullOrWhiteSpace(Root))
                Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pantrylight");
            // The prefix checks below compare full paths, so a relative override such as "data" is
            // made absolute against the current directory first.
            Root = Path.GetFullPath(Root);
            Bundle = Path.Combine(Root, "app-f34b35f2bd32");
            Directory.CreateDirectory(Bundle);
            // Entries with an empty Name are directory entries and are skipped; their folders are
            // made from the files' own paths.
            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("bundle.zip"))
            using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read))
                foreach (ZipArchiveEntry entry in archive.Entries)
                    if (!string.IsNullOrEmpty(entry.Name))
                    {
                        string output = Path.GetFullPath(Path.Combine(Bundle, entry.FullName));
                        // An entry such as "../x.dll" resolves to Root\x.dll, misses the
                        // Bundle-plus-separator prefix and aborts the whole start; the separator
                        // also stops a sibling folder whose name merely begins with Bundle's from
                        // matching.
                        if (!output.StartsWith(Bundle + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            throw new Exception("Invalid application package.");
                        Directory.CreateDirectory(Path.GetDirectoryName(output));
                        // Files already on disk are kept, so after the first start only missing
                        // files get written.
                        if (!File.Exists(output))
                            entry.ExtractToFile(output, false);
                    }
            // WebView2's native loader is not protected by our managed assembly
            // resolver, so make the packaged runtime folder eligible first.
            SetDllDirectory(Bundle);
            // Runs only after normal probing fails; a request for "Microsoft.Web.WebView2.Core,
            // Version=..." maps to Bundle\Microsoft.Web.WebView2.Core.dll, and null lets the load
            // fail as usual when that file is absent.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                string candidate = Path.Combine(Bundle, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            };
            SetProcessDPIAware();
            // Keep the WebView2 SDK reference out of the entry point itself so
            // the host can first be redirected to its per-user runtime folder.
            Run();
        }
        catch (Exception ex)
        {
            // An unattended smoke run writes the error to a file instead of blocking on a dialog;
            // if Root is still null the failure came before it was set, so the dialog is shown.
            if (Smoke && Root != null)
                File.WriteAllText(Path.Combine(Root, "smoke-error.txt"), ex.ToString());
            else
                MessageBox.Show("Pantrylight could not open.\n\n" + ex.Message, "Pantrylight", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Environment.ExitCode = 1;
        }
    }

    /// <summary>
    /// Without NoInlining the JIT could fold Run into Main and need KitchenWindow's WebView2 types
    /// while compiling Main, before the resolver above is registered.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Run()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new KitchenWindow());
    }
}

internal sealed class KitchenWindow : Form
{
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hwnd, int command);

    WebView2 web;
    public KitchenWindow()
    {
        Text = "Pantrylight — Good food, already home.";
        Size = new Size(1380, 960);
        MinimumSize = new Size(400, 680);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(248, 247, 242);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

        // The control shows the form's colour until the page paints.
        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
        Controls.Add(web);
        if (Program.Smoke)
        {
            // In smoke mode the window stays off the taskbar and far off-screen, yet is still
            // shown so WebView2 renders.
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(-3000, 0);
        }
        // Setup waits for Shown so the constructor returns at once; this handler is async void, so
        // every failure must end in the catch below.
        Shown += async (s, args) =>
        {
            try
            {
                Program.Log("Window shown; creating environment");
                // These switches keep the renderer working while the smoke window is off-screen
                // and unfocused.
                var options = Program.Smoke
                    ? new CoreWebView2EnvironmentOptions("--disable-backgrounding-occluded-windows --disable-renderer-backgrounding", null, null, false, null)
                    : null;
                // A null browser folder uses the installed runtime; the profile, including
                // localStorage, lives in Root\BrowserData and so persists between runs.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.Root, "BrowserData"), options);
                await web.EnsureCoreWebView2Async(env);
                Program.Log("WebView ready");
                if (Program.Smoke)
                {
                    ShowWindow(Handle, 4); // SW_SHOWNOACTIVATE: render an honest verification frame.
                    Program.Log("Host visible=" + Visible + " web=" + web.Visible + " bounds=" + web.Bounds);
                }
                // Only URIs on the app host reach the handler below; it answers from disk, with no
                // network involved.
                web.CoreWebView2.AddWebResourceRequestedFilter("https://pantrylight.example/*", CoreWebView2WebResourceContext.All);
                web.CoreWebView2.WebResourceRequested += delegate(object sender, CoreWebView2WebResourceRequestedEventArgs request)
                {
                    Program.Log("Asset " + request.Request.Uri);
                    Uri uri = new Uri(request.Request.Uri);
                    string root = Path.GetFullPath(Path.Combine(Program.Bundle, "site"));
                    // "/img/Good%20Soup.png" becomes "img\Good Soup.png"; the query string is
                    // ignored since AbsolutePath excludes it, and "/" becomes index.html.
                    string relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
                    if (string.IsNullOrEmpty(relative)) relative = "index.html";
                    string path = Path.GetFullPath(Path.Combine(root, relative));
                    // Paths that resolve outside site, or files that do not exist, get an empty
                    // 404.
                    if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
                    {
                        request.Response = env.CreateWebResourceResponse(new MemoryStream(), 404, "Not Found", "Content-Type: text/plain");
                        return;
                    }
                    string extension = Path.GetExtension(path).ToLowerInvariant();
                    // Unlisted extensions fall back to octet-stream, and with nosniff the browser
                    // will not guess, so a new asset type such as .woff2 needs an entry here.
                    string type = extension == ".html" ? "text/html; charset=utf-8" : extension == ".js" ? "text/javascript"
                        : extension == ".css" ? "text/css" : extension == ".json" || extension == ".webmanifest" ? "application/json"
                        : extension == ".svg" ? "image/svg+xml" : extension == ".png" ? "image/png" : extension == ".jpg" ? "image/jpeg"
                        : extension == ".ttf" ? "font/ttf" : "application/octet-stream";
                    // Each file is read fully into memory per request; no-cache makes every load
                    // fetch it again.
                    request.Response = env.CreateWebResourceResponse(new MemoryStream(File.ReadAllBytes(path)), 200, "OK", "Content-Type: " + type + "\r\nX-Content-Type-Options: nosniff\r\nCache-Control: no-cache");
                };
                web.CoreWebView2.Settings.IsStatusBarEnabled = false;
                web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                // Every permission request is denied without a prompt.
                web.CoreWebView2.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
                // Pop-ups never get a WebView window; their target goes to OpenExternal, which
                // ignores anything but http and https.
                web.CoreWebView2.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; OpenExternal(e.Uri); };
                web.CoreWebView2.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e)
                {
                    Program.Log("Navigate " + e.Uri);
                    Uri uri;
                    // Unparseable addresses are cancelled outright.
                    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri)) { e.Cancel = true; return; }
                    // about: pages such as about:blank load normally.
                    if (uri.Scheme == "about") return;
                    // Any other host, including data: or file: addresses whose host is empty, is
                    // cancelled and handed to OpenExternal.
                    if (uri.Host != "pantrylight.example")
                    {
                        e.Cancel = true;
                        OpenExternal(e.Uri);
                    }
                    else if (uri.AbsolutePath == "/")
                    {
                        e.Cancel = true;
                        // "/#recipes" becomes "/index.html#recipes"; a query on "/" is dropped.
                        web.CoreWebView2.Navigate("https://pantrylight.example/index.html" + uri.Fragment);
                    }
                    else if (uri.AbsolutePath.StartsWith("/downloads/"))
                    {
                        // Research sources live outside the app bundle; launch
                        // them in the browser rather than failing the app origin.
                        e.Cancel = true;
                        // Only the path is carried over, so the query and fragment are lost.
                        OpenExternal("https://downloads.pantrylight.example" + uri.AbsolutePath);
                    }
                };
                // Leaving Handled false keeps WebView2's own download handling.
                web.CoreWebView2.DownloadStarting += delegate(object sender, CoreWebView2DownloadStartingEventArgs d) { d.Handled = false; };
                if (Program.Smoke)
                    web.CoreWebView2.NavigationCompleted += SmokeTest;
                if (Program.Smoke)
                    web.CoreWebView2.DOMContentLoaded += delegate(object sender, CoreWebView2DOMContentLoadedEventArgs e) { Program.Log("DOM ready"); };
                // Setting Source starts the first navigation, after every handler is in place, so
                // the first request is already served from the bundle.
                web.Source = new Uri("https://pantrylight.example/index.html");
            }
            catch (Exception ex)
            {
                if (Program.Smoke)
                {
                    File.WriteAllText(Path.Combine(Program.Root, "smoke-error.txt"), ex.ToString());
                    Environment.ExitCode = 1;
                    Close();
                    return;
                }
                // Outside smoke mode any setup failure is reported as a missing runtime, with the
                // exception text appended.
                MessageBox.Show("Pantrylight needs the free Microsoft Edge WebView2 Runtime." +
                    "\n\nInstall it from https://developer.microsoft.com/microsoft-edge/webview2/ and reopen the app." +
                    "\n\nYour pantry data will remain on this device.\n\n" + ex.Message,
                    "Pantrylight", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
        };
        // The WebView2 control is released when the form closes.
        FormClosed += delegate { web.Dispose(); };
    }

    /// <summary>
    /// Opens absolute http and https addresses in the default browser; anything else is silently
    /// ignored.
    /// </summary>
    static void OpenExternal(string value)
    {
        Uri uri;
        // AbsoluteUri gives the escaped form, and the quotes keep it a single argument for
        // xdg-open.
        if (Uri.TryCreate(value, UriKind.Absolute, out uri) && (uri.Scheme == "https" || uri.Scheme == "http"))
        {
            // Mono's shell execute fails on Linux even where xdg-open is present, so it is named there.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                Process.Start("xdg-open", "\"" + uri.AbsoluteUri + "\"");
            else
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Attached only in smoke mode; it fails on an unsuccessful navigation and, on success, writes
    /// smoke-result.json and desktop.png, then closes the window, which ends the run.
    /// </summary>
    async void SmokeTest(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        try
        {
            Program.Log("Navigation complete " + e.IsSuccess + " " + e.WebErrorStatus);
            if (!e.IsSuccess)
                throw new Exception("Navigation failed: " + e.WebErrorStatus + " at " + web.Source);
            // A fixed 1.8-second wait gives scripts and images time to load before the check.
            await Task.Delay(1800);
            Program.Log("Checking document");
            // ExecuteScriptAsync returns its result as JSON, and the script itself returns a
            // string, so the file holds a JSON string literal wrapping the object with title, card
            // count, text match, image and storage flags.
            string result = await web.ExecuteScriptAsync("JSON.stringify({title:document.title,cards:document.querySelectorAll('.recipe-card').length,body:document.body.innerText.includes('Good food.'),images:[...document.images].every(i=>i.complete&&i.naturalWidth>0),storage:(localStorage.setItem('__smoke__','ok'),localStorage.getItem('__smoke__')==='ok')})");
            // The probe key is removed so the persistent localStorage in BrowserData is left as it
            // was.
            await web.ExecuteScriptAsync("localStorage.removeItem('__smoke__')");
            File.WriteAllText(Path.Combine(Program.Root, "smoke-result.json"), result);
            // Captures the current view as a PNG into the data root.
            using (FileStream image = File.Create(Path.Combine(Program.Root, "desktop.png")))
                await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
            Close();
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(Program.Root, "smoke-error.txt"), ex.ToString());
            Environment.ExitCode = 1;
            Close();
        }
    }
}
