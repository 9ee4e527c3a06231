// Stand-in for the WebView2 SDK, which drives the Edge runtime through COM and exists on Windows only.
// It holds just the members Pantrylight calls and hands the page to Debian's headless Chromium through
// the DevTools protocol on loopback; the control paints Chromium's screencast and passes on clicks and
// the wheel. PermissionRequested is declared but never raised: the protocol reports no permission prompt.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Each of these enums has a single member, whereas WebView2's versions have several.
    /// </summary>
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionState { Deny }
    public enum CoreWebView2WebErrorStatus { Unknown }
    public enum CoreWebView2CapturePreviewImageFormat { Png }

    public class CoreWebView2EnvironmentOptions
    {
        internal readonly string Arguments;
        /// <summary>
        /// Only the additional browser arguments are kept. The language, target version, single
        /// sign-on and scheme registration arguments are ignored here, unlike WebView2, which
        /// applies them.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments, string language, string targetCompatibleBrowserVersion,
            bool allowSingleSignOnUsingOSPrimaryAccount, object customSchemeRegistrations) { Arguments = additionalBrowserArguments; }
    }

    public class CoreWebView2Environment
    {
        internal string Browser, UserData, Arguments;
        // A null browser folder means the chromium on PATH; the user data folder is Chromium's profile.
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment { Browser = Path.Combine(browserExecutableFolder ?? "", "chromium"), UserData = userDataFolder, Arguments = options?.Arguments });
        }
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, Status = statusCode, Reason = reasonPhrase, Headers = headers };
        }
    }

    public class CoreWebView2WebResourceResponse { internal Stream Content; internal int Status; internal string Reason, Headers; }
    public class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Handled { get; set; } }
    public class CoreWebView2DOMContentLoadedEventArgs : EventArgs { }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }
    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
    }

    /// <summary>One Chromium page, driven over a single DevTools socket; its events are raised on the host control's thread.</summary>
    public class CoreWebView2
    {
        internal readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        internal string Url = "about:blank";
        internal Bitmap Frame;
        readonly Control host;
        readonly Process browser;
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        readonly List<object> patterns = new List<object> { new { urlPattern = "*", resourceType = "Document" } };
        readonly List<Regex> filters = new List<Regex>();
        int lastId, documentStatus;
        string target, session;
        bool popupHandled;

        /// <summary>
        /// Nothing in this stub reads these settings, so setting them has no effect on the page,
        /// unlike WebView2, which applies them.
        /// </summary>
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2DOMContentLoadedEventArgs> DOMContentLoaded;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        CoreWebView2(Control host, Process browser) { this.host = host; this.browser = browser; }

        internal static async Task<CoreWebView2> StartAsync(Control host, CoreWebView2Environment environment)
        {
            string portFile = Path.Combine(environment.UserData, "DevToolsActivePort");
            Directory.CreateDirectory(environment.UserData);
            File.Delete(portFile);
            var core = new CoreWebView2(host, Process.Start(new ProcessStartInfo(environment.Browser,
                "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync " +
                "--disable-popup-blocking --remote-debugging-port=0 --user-data-dir=\"" + environment.UserData + "\" " + environment.Arguments) { UseShellExecute = false }));
            // Chromium writes its port and the browser socket's path once it listens.
            string[] port;
            while ((port = File.Exists(portFile) ? File.ReadAllLines(portFile) : new string[0]).Length < 2)
            {
                if (core.browser.HasExited)
                    throw new InvalidOperationException("Chromium exited with code " + core.browser.ExitCode);
                await Task.Delay(100);
            }
            await core.socket.ConnectAsync(new Uri("ws://127.0.0.1:" + port[0] + port[1]), CancellationToken.None);
            core.Receive();
            core.target = (string)(await core.Send("Target.createTarget", new { url = "about:blank" }))["targetId"];
            core.session = (string)(await core.Send("Target.attachToTarget", new { targetId = core.target, flatten = true }))["sessionId"];
            await core.Send("Target.setDiscoverTargets", new { discover = true });
            await core.Send("Browser.setDownloadBehavior", new { behavior = "default", eventsEnabled = true });
            await core.Send("Page.enable", null);
            await core.Resize(host.Size);
            await core.Send("Fetch.enable", new { core.patterns });
            await core.Send("Page.startScreencast", new { format = "png" });
            return core;
        }

        // Browser-wide commands go to the browser's own session, the rest to the page's.
        internal Task<Dictionary<string, object>> Send(string method, object parameters)
        {
            var done = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (pending)
            {
                pending[++lastId] = done;
                var message = new Dictionary<string, object> { { "id", lastId }, { "method", method }, { "params", parameters ?? new object() } };
                if (session != null && !method.StartsWith("Target.") && !method.StartsWith("Browser."))
                    message["sessionId"] = session;
                socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(Json.Serialize(message))), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            }
            return done.Task;
        }

        async void Receive()
        {
            var buffer = new byte[1 << 16];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var message = new MemoryStream();
                    WebSocketReceiveResult part;
                    do
                    {
                        part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                        message.Write(buffer, 0, part.Count);
                    } while (!part.EndOfMessage);
                    var reply = (Dictionary<string, object>)Json.DeserializeObject(Encoding.UTF8.GetString(message.ToArray()));
                    object id;
                    if (!reply.TryGetValue("id", out id))
                        host.BeginInvoke((Action<string, Dictionary<string, object>>)Raise, reply["method"], reply["params"]);
                    else
                    {
                        TaskCompletionSource<Dictionary<string, object>> done;
                        lock (pending) { done = pending[(int)id]; pending.Remove((int)id); }
                        object error;
                        if (reply.TryGetValue("error", out error))
                            done.SetException(new InvalidOperationException(Json.Serialize(error)));
                        else
                            done.SetResult((Dictionary<string, object>)reply["result"]);
                    }
                }
            }
            catch (Exception) { } // The socket closes with the browser.
        }

        void Raise(string method, Dictionary<string, object> p)
        {
            if (method == "Fetch.requestPaused")
                Paused(p);
            else if (method == "Page.domContentEventFired")
                DOMContentLoaded?.Invoke(this, new CoreWebView2DOMContentLoadedEventArgs());
            else if (method == "Page.loadEventFired")
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = documentStatus < 400 });
            else if (method == "Browser.downloadWillBegin")
                DownloadStarting?.Invoke(this, new CoreWebView2DownloadStartingEventArgs());
            else if (method == "Page.frameNavigated")
            {
                var frame = (Dictionary<string, object>)p["frame"];
                if (!frame.ContainsKey("parentId"))
                    Url = (string)frame["url"] + (frame.ContainsKey("urlFragment") ? frame["urlFragment"] : "");
            }
            else if (method == "Page.windowOpen")
            {
                var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = (string)p["url"] };
                NewWindowRequested?.Invoke(this, args);
                popupHandled = args.Handled;
            }
            // Chromium has made the window by the time the page reports it; a handled request closes it.
            else if (method == "Target.targetCreated")
            {
                var info = (Dictionary<string, object>)p["targetInfo"];
                if (popupHandled && info.ContainsKey("openerId") && (string)info["openerId"] == target)
                    Send("Target.closeTarget", new { targetId = info["targetId"] });
            }
            else if (method == "Page.screencastFrame")
            {
                Send("Page.screencastFrameAck", new { sessionId = p["sessionId"] });
                Frame?.Dispose();
                using (Image image = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)p["data"]))))
                    Frame = new Bitmap(image);
                host.Invalidate();
            }
        }

        // A page navigation is offered to NavigationStarting first; a matching request, to WebResourceRequested.
        void Paused(Dictionary<string, object> p)
        {
            var request = (Dictionary<string, object>)p["request"];
            string url = (string)request["url"];
            object id = p["requestId"], fragment;
            bool document = (string)p["resourceType"] == "Document";
            if (document)
            {
                var start = new CoreWebView2NavigationStartingEventArgs { Uri = url + (request.TryGetValue("urlFragment", out fragment) ? fragment : "") };
                NavigationStarting?.Invoke(this, start);
                if (start.Cancel)
                {
                    Send("Fetch.failRequest", new { requestId = id, errorReason = "Aborted" });
                    return;
                }
            }
            var args = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = url } };
            if (filters.Any(filter => filter.IsMatch(url)))
                WebResourceRequested?.Invoke(this, args);
            var response = args.Response;
            if (document)
                documentStatus = response?.Status ?? 200;
            if (response == null)
            {
                Send("Fetch.continueRequest", new { requestId = id });
                return;
            }
            var body = new MemoryStream();
            response.Content.CopyTo(body);
            var headers = response.Headers.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split(new[] { ':' }, 2));
            Send("Fetch.fulfillRequest", new { requestId = id, responseCode = response.Status, responsePhrase = response.Reason,
                responseHeaders = headers.Select(h => new { name = h[0].Trim(), value = h[1].Trim() }).ToArray(), body = Convert.ToBase64String(body.ToArray()) });
        }

        /// <summary>
        /// The resource context is ignored, so a matching address raises WebResourceRequested for
        /// any resource type, whereas WebView2 limits the event to the given context.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"));
            patterns.Add(new { urlPattern = uri });
            Send("Fetch.enable", new { patterns });
        }

        public void Navigate(string uri) { Send("Page.navigate", new { url = uri }); }

        /// <summary>
        /// The image format argument is ignored and the stream always receives PNG bytes, unlike
        /// WebView2, which can also write JPEG.
        /// </summary>
        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            byte[] png = Convert.FromBase64String((string)(await Send("Page.captureScreenshot", new { format = "png" }))["data"]);
            await imageStream.WriteAsync(png, 0, png.Length);
        }

        internal Task Resize(Size size)
        {
            return Send("Emulation.setDeviceMetricsOverride", new { width = size.Width, height = size.Height, deviceScaleFactor = 1, mobile = false });
        }

        // Browser.close lets Chromium write the profile (localStorage among it) before it ends.
        internal void Close()
        {
            Send("Browser.close", null);
            if (!browser.WaitForExit(5000))
                browser.Kill();
            socket.Dispose();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public WebView2() { DoubleBuffered = true; }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        // Setting navigates; getting gives the page's current address.
        public Uri Source
        {
            get { return CoreWebView2 == null ? null : new Uri(CoreWebView2.Url); }
            // Before EnsureCoreWebView2Async has finished, CoreWebView2 is null and setting Source
            // throws here, whereas WebView2 starts its own initialization when Source is set.
            set { CoreWebView2.Navigate(value.AbsoluteUri); }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = await CoreWebView2.StartAsync(this, environment);
        }

        // The script's value encoded as JSON, "null" where it has none.
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var result = (Dictionary<string, object>)(await CoreWebView2.Send("Runtime.evaluate", new { expression = javaScript, returnByValue = true }))["result"];
            object value;
            return result.TryGetValue("value", out value) ? CoreWebView2.Json.Serialize(value) : "null";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Bitmap frame = CoreWebView2?.Frame;
            if (frame != null)
                e.Graphics.DrawImage(frame, 0, 0, frame.Width, frame.Height);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            CoreWebView2?.Resize(Size);
        }

        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Mouse("mousePressed", e); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Mouse("mouseReleased", e); }
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); Mouse("mouseMoved", e); }
        protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Mouse("mouseWheel", e); }

        /// <summary>
        /// Only mouse input reaches the page: keys are not passed on, unlike WebView2, and a
        /// middle-button press is sent with button "none".
        /// </summary>
        void Mouse(string type, MouseEventArgs e)
        {
            CoreWebView2?.Send("Input.dispatchMouseEvent", new { type, x = e.X, y = e.Y, deltaX = 0, deltaY = -e.Delta, clickCount = 1,
                button = e.Button == MouseButtons.Left ? "left" : e.Button == MouseButtons.Right ? "right" : "none" });
        }

        protected override void Dispose(bool disposing)
        {
            CoreWebView2?.Close();
            CoreWebView2 = null;
            base.Dispose(disposing);
        }
    }
}
