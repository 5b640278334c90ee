/*
 * Stand-in for the Microsoft.Web.WebView2.Core assembly, built on machines other than Windows in
 * place of the package's, which drives the Edge WebView2 runtime through a Windows-only loader.
 * It hands the browser's work on to Debian's Chromium, run headless and driven over the Chrome
 * DevTools protocol, and holds only the members that the viewer window calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Json = System.Collections.Generic.Dictionary<string, object>;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Unlike WebView2's permission enum, which also has a read-write value, this one has only
    /// ReadOnly.
    /// </summary>
    public enum CoreWebView2FileSystemHandlePermission { ReadOnly }

    public sealed class CoreWebView2FileSystemHandle { internal string Path; }

    public sealed class CoreWebView2Environment
    {
        internal string UserDataFolder;

        // There is no native loader here to point at the folder.
        public static void SetLoaderDllFolderPath(string folderPath) { }

        /// <summary>
        /// The browser folder is ignored and the task is already complete. Unlike WebView2, which
        /// looks for the runtime in that folder and can fail to create the environment, this stub
        /// never fails here, and Start always runs /usr/lib/chromium/chromium.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }

        /// <summary>
        /// The permission argument is ignored: the handle only carries the path, which Post later
        /// gives to Chromium's file input. WebView2 creates a handle with the permission asked for.
        /// </summary>
        public CoreWebView2FileSystemHandle CreateWebFileSystemFileHandle(string path, CoreWebView2FileSystemHandlePermission permission)
        {
            return new CoreWebView2FileSystemHandle { Path = path };
        }
    }

    /// <summary>
    /// These flags default to false here, and nothing in the stub reads them, so setting them
    /// changes nothing. In WebView2 they default to true and turn the browser's keys, DevTools,
    /// context menus, status bar, zoom and host objects on or off.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }

    public sealed class CoreWebView2DownloadOperation { public string Uri { get; internal set; } }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string Message;
        public string Source { get; internal set; }

        public string TryGetWebMessageAsString()
        {
            string text = new JavaScriptSerializer().DeserializeObject(Message) as string;
            if (text == null) throw new ArgumentException("The message is not a string.");
            return text;
        }
    }

    public sealed class CoreWebView2
    {
        // Gives the page the part of WebView2's page API that it uses; the bindings are how the
        // page reaches this side.
        private const string Api = @"(() => {
  const listeners = [];
  window.chrome = window.chrome || {};
  chrome.webview = {
    postMessage: m => webviewPost(JSON.stringify(m)),
    addEventListener: (t, f) => { if (t == 'message') listeners.push(f); },
    removeEventListener: (t, f) => { if (listeners.includes(f)) listeners.splice(listeners.indexOf(f), 1); },
    dispatch: (data, files) => {
      const e = { data, additionalObjects: files.map(f => ({ kind: 'file', name: f.name, getFile: () => Promise.resolve(f) })) };
      listeners.slice().forEach(f => f(e));
    }
  };
  window.open = u => { webviewOpen(String(u)); return null; };
})();";

        private readonly Process browser;
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        // Runs an action on the UI thread of the control that hosts the page.
        private readonly Action<Action> ui;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly ConcurrentDictionary<int, TaskCompletionSource<Json>> replies = new ConcurrentDictionary<int, TaskCompletionSource<Json>>();
        private readonly ConcurrentDictionary<string, Task<CoreWebView2DownloadStartingEventArgs>> downloads = new ConcurrentDictionary<string, Task<CoreWebView2DownloadStartingEventArgs>>();
        private readonly string saved;
        private int next;
        private string frame, source;
        private Task posted = Task.FromResult(0);

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        // Each rendered frame, as PNG bytes, raised off the UI thread.
        internal event Action<byte[]> Frame;

        private CoreWebView2(CoreWebView2Environment environment, Process process, Action<Action> post)
        {
            ui = post;
            Environment = environment;
            browser = process;
            saved = Path.Combine(environment.UserDataFolder, "Downloads");
        }

        // Starts Chromium headless with the environment's profile, connects to its one page and sets
        // the page up; events are raised through post, on the UI thread.
        internal static async Task<CoreWebView2> Start(CoreWebView2Environment environment, int width, int height, Action<Action> post)
        {
            string profile = environment.UserDataFolder, port = Path.Combine(profile, "DevToolsActivePort");
            Directory.CreateDirectory(profile);
            File.Delete(port);
            // The binary itself, not the /usr/bin wrapper script, so that ending it ends the browser.
            Process process = Process.Start(new ProcessStartInfo("/usr/lib/chromium/chromium",
                "--headless --log-level=3 --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync " +
                "--remote-debugging-port=0 --window-size=" + width + "," + height + " \"--user-data-dir=" + profile + "\" about:blank") { UseShellExecute = false });
            CoreWebView2 view = new CoreWebView2(environment, process, post);
            try {
                for (int i = 0; !File.Exists(port) || File.ReadAllLines(port).Length < 2; i++) {
                    if (i == 300 || process.HasExited) throw new InvalidOperationException("Chromium did not start.");
                    await Task.Delay(100);
                }
                string list = await new WebClient().DownloadStringTaskAsync("http://127.0.0.1:" + File.ReadAllLines(port)[0] + "/json/list");
                var page = view.json.Deserialize<List<Json>>(list).First(t => (string)t["type"] == "page");
                await view.socket.ConnectAsync(new Uri((string)page["webSocketDebuggerUrl"]), CancellationToken.None);
                Task.Run(view.Receive);
                view.frame = (string)Get(await view.Send("Page.getFrameTree"), "frameTree", "frame", "id");
                await view.Send("Page.enable");
                await view.Send("Runtime.enable");
                await view.Send("Runtime.addBinding", new { name = "webviewPost" });
                await view.Send("Runtime.addBinding", new { name = "webviewOpen" });
                await view.Send("Page.addScriptToEvaluateOnNewDocument", new { source = Api });
                await view.Send("Fetch.enable", new { patterns = new[] { new { urlPattern = "*", resourceType = "Document" } } });
                await view.Send("Browser.setDownloadBehavior", new { behavior = "allowAndName", downloadPath = view.saved, eventsEnabled = true });
                await view.Send("Page.startScreencast", new { format = "png" });
            } catch { view.Close(); throw; }
            return view;
        }

        public void Navigate(string uri) { Send("Page.navigate", new { url = uri }); }

        public void PostWebMessageAsString(string webMessageAsString) { Post(json.Serialize(webMessageAsString), new List<object>()); }

        public void PostWebMessageAsJson(string webMessageAsJson, List<object> additionalObjects) { Post(webMessageAsJson, additionalObjects); }

        // Files reach the page through a file input that Chromium fills; messages are chained so
        // that they arrive in the order they were posted.
        private void Post(string data, List<object> handles)
        {
            Task before = posted;
            posted = Task.Run(async delegate {
                try { await before; } catch { }
                var input = await Send("Runtime.evaluate", new { expression = "Object.assign(document.createElement('input'), { type: 'file', multiple: true })" });
                string id = (string)Get(input, "result", "objectId");
                string[] paths = handles.Cast<CoreWebView2FileSystemHandle>().Select(h => h.Path).ToArray();
                if (paths.Length > 0) await Send("DOM.setFileInputFiles", new { files = paths, objectId = id });
                await Send("Runtime.callFunctionOn", new { objectId = id, functionDeclaration = "function (d) { chrome.webview.dispatch(JSON.parse(d), Array.from(this.files)); }", arguments = new[] { new { value = data } } });
            });
        }

        internal Task Resize(int width, int height)
        {
            return Send("Emulation.setDeviceMetricsOverride", new { width = Math.Max(width, 1), height = Math.Max(height, 1), deviceScaleFactor = 1, mobile = false });
        }

        internal void Mouse(string type, int x, int y, string button, int delta)
        {
            Send("Input.dispatchMouseEvent", new { type, x, y, button, clickCount = button == "none" ? 0 : 1, deltaX = 0, deltaY = -delta });
        }

        internal void Close()
        {
            // Closed over the protocol, Chromium ends all its processes; killing is the fallback.
            Send("Browser.close");
            try { if (!browser.WaitForExit(5000)) browser.Kill(); } catch (InvalidOperationException) { }
            socket.Dispose();
        }

        private static object Get(Json value, params string[] path)
        {
            object item = value;
            foreach (string key in path) item = ((Json)item)[key];
            return item;
        }

        private async Task<Json> Send(string method, object parameters = null)
        {
            int id = Interlocked.Increment(ref next);
            var reply = new TaskCompletionSource<Json>(TaskCreationOptions.RunContinuationsAsynchronously);
            replies[id] = reply;
            byte[] data = Encoding.UTF8.GetBytes(json.Serialize(new { id, method, @params = parameters ?? new { } }));
            await sending.WaitAsync().ConfigureAwait(false);
            try { await socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            finally { sending.Release(); }
            return await reply.Task;
        }

        private async Task Receive()
        {
            byte[] buffer = new byte[65536];
            MemoryStream message = new MemoryStream();
            try {
                while (socket.State == WebSocketState.Open) {
                    WebSocketReceiveResult part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    message.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage) continue;
                    var value = json.Deserialize<Json>(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                    TaskCompletionSource<Json> reply;
                    if (!value.ContainsKey("id")) Handle((string)value["method"], (Json)value["params"]);
                    else if (replies.TryRemove((int)value["id"], out reply)) {
                        if (value.ContainsKey("error")) reply.SetException(new InvalidOperationException(json.Serialize(value["error"])));
                        else reply.SetResult((Json)value["result"]);
                    }
                }
            } catch (Exception) when (socket.State != WebSocketState.Open) { }
        }

        // Runs the handlers on the UI thread and completes with the arguments as they left them.
        private Task<T> Raise<T>(Action<T> raise, T e)
        {
            var done = new TaskCompletionSource<T>();
            ui(delegate { raise(e); done.SetResult(e); });
            return done.Task;
        }

        private async void Handle(string method, Json e)
        {
            switch (method) {
            case "Page.screencastFrame":
                Send("Page.screencastFrameAck", new { sessionId = e["sessionId"] });
                Frame?.Invoke(Convert.FromBase64String((string)e["data"]));
                break;
            case "Page.frameNavigated":
                if ((string)Get(e, "frame", "id") == frame) source = new Uri((string)Get(e, "frame", "url")).AbsoluteUri;
                break;
            case "Fetch.requestPaused":
                // Only top-level navigations are offered to the window; a cancelled one is failed.
                bool cancel = false;
                if ((string)e["frameId"] == frame) {
                    var args = new CoreWebView2NavigationStartingEventArgs { Uri = (string)Get(e, "request", "url") };
                    cancel = (await Raise(a => NavigationStarting?.Invoke(this, a), args)).Cancel;
                }
                if (cancel) Send("Fetch.failRequest", new { requestId = e["requestId"], errorReason = "Aborted" });
                else Send("Fetch.continueRequest", new { requestId = e["requestId"] });
                break;
            // If no handler marks a window.open call Handled, the URL opens as a new target in the
            // same headless Chromium, which no control shows. WebView2 opens a popup window of its
            // own.
            case "Runtime.bindingCalled":
                if ((string)e["name"] == "webviewPost")
                    Raise(a => WebMessageReceived?.Invoke(this, a), new CoreWebView2WebMessageReceivedEventArgs { Message = (string)e["payload"], Source = source });
                else if (!(await Raise(a => NewWindowRequested?.Invoke(this, a), new CoreWebView2NewWindowRequestedEventArgs())).Handled)
                    Send("Target.createTarget", new { url = (string)e["payload"] });
                break;
            case "Browser.downloadWillBegin":
                string name = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads", (string)e["suggestedFilename"]);
                downloads[(string)e["guid"]] = Raise(a => DownloadStarting?.Invoke(this, a), new CoreWebView2DownloadStartingEventArgs { DownloadOperation = new CoreWebView2DownloadOperation { Uri = (string)e["url"] }, ResultFilePath = name });
                break;
            case "Browser.downloadProgress":
                // Chromium saves under the guid; the file moves to where the handler left ResultFilePath.
                Task<CoreWebView2DownloadStartingEventArgs> started;
                if ((string)e["state"] != "completed" || !downloads.TryRemove((string)e["guid"], out started)) break;
                string temp = Path.Combine(saved, (string)e["guid"]);
                // Cancel does not stop the transfer: Chromium finishes saving under the guid, and
                // the file is then deleted. Handled is never read. In WebView2, Cancel stops the
                // download and Handled hides its download UI.
                CoreWebView2DownloadStartingEventArgs result = await started;
                if (result.Cancel) File.Delete(temp);
                else { File.Delete(result.ResultFilePath); File.Move(temp, result.ResultFilePath); }
                break;
            }
        }
    }
}
