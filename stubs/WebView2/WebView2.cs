/*
 * Stand-in for the WebView2 browser control and its runtime (Microsoft.Web.WebView2.Core and
 * .WinForms), which cannot run under Mono. It declares only the types and members the launcher uses
 * and behaves as a plain browser: Navigate fetches a page over HTTP off the UI thread, then shows
 * its title and each of its <a> links as a clickable link. A click follows the link as the real
 * control would report it to its host: data-message links raise WebMessageReceived, download links
 * raise DownloadStarting and fetch the file, target="_blank" links raise NewWindowRequested, and any
 * other link navigates. PostWebMessageAsJson stands in for the page's script by posting the message
 * to the page's origin at /__webview/message and raising WebMessageReceived for each message in the
 * JSON array that comes back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited, UtilityProcessExited, SandboxHelperProcessExited, GpuProcessExited, PpapiPluginProcessExited, PpapiBrokerProcessExited, UnknownProcessExited }

    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// This always returns this fixed text, whereas the real method reports the installed
        /// runtime's version, so here a runtime always appears to be present.
        /// </summary>
        public static string GetAvailableBrowserVersionString() { return "0.0.0.0 (stand-in)"; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // All three arguments are ignored, so no browser folder, user data folder or extra
            // browser arguments take effect, unlike the real environment, which starts its browser
            // with them.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2ContentLoadingEventArgs : EventArgs
    {
        public bool IsErrorPage { get; internal set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2FrameInfo
    {
        public string Source { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public CoreWebView2FrameInfo OriginalSourceFrameInfo { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2Deferral
    {
        readonly TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
        internal Task Done { get { return done.Task; } }
        public void Complete() { done.TrySetResult(true); }
    }

    public class CoreWebView2DownloadOperation
    {
        public string Uri { get; internal set; }
        public CoreWebView2DownloadState State { get; internal set; }
        public event EventHandler<object> StateChanged;
        internal void Finish(CoreWebView2DownloadState state)
        {
            State = state;
            StateChanged?.Invoke(this, null);
        }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        CoreWebView2Deferral deferral;
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
        public CoreWebView2Deferral GetDeferral() { return deferral = deferral ?? new CoreWebView2Deferral(); }
        internal Task Deferred { get { return deferral == null ? Task.FromResult(true) : deferral.Done; } }
    }

    public class CoreWebView2
    {
        readonly Control host;
        readonly List<string> scripts = new List<string>();
        int navigation;
        internal string Page;

        internal CoreWebView2(Control owner) { host = owner; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2ContentLoadingEventArgs> ContentLoading;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        /// <summary>The stand-in has no browser process that could fail, so it never raises this itself.</summary>
#pragma warning disable 67
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore 67

        /// <summary>
        /// The scripts are kept but never run on any page, unlike the real control, which runs each
        /// one when a document is created; the returned id is the running count.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript);
            return Task.FromResult(scripts.Count.ToString());
        }

        /// <summary>Drops the navigation in progress, if any.</summary>
        public void Stop() { navigation++; }

        public void Navigate(string uri)
        {
            CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            int current = ++navigation;
            Task.Run(() => Fetch(uri)).ContinueWith(fetched => host.BeginInvoke((Action)delegate
            {
                if (current != navigation || host.IsDisposed) return;
                string page = fetched.IsFaulted ? null : fetched.Result;
                ContentLoading?.Invoke(this, new CoreWebView2ContentLoadingEventArgs { IsErrorPage = page == null });
                Page = uri;
                ((WinForms.WebView2)host).Show(uri, page);
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = page != null });
            }));
        }

        /// <summary>Returns the body, or null for an error status.</summary>
        static string Fetch(string uri)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Proxy = null;
            try
            {
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
            }
            catch (WebException error) when (error.Response != null)
            {
                error.Response.Dispose();
                return null;
            }
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            string page = Page;
            if (page == null) throw new InvalidOperationException("No document is loaded.");
            Task.Run(delegate
            {
                using (WebClient client = new WebClient { Proxy = null, Encoding = Encoding.UTF8 })
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    return client.UploadString(new Uri(new Uri(page), "/__webview/message"), webMessageAsJson);
                }
            }).ContinueWith(posted => host.BeginInvoke((Action)delegate
            {
                if (posted.IsFaulted || host.IsDisposed) return;
                JavaScriptSerializer json = new JavaScriptSerializer();
                foreach (object message in (object[])json.DeserializeObject(posted.Result))
                    WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = page, WebMessageAsJson = json.Serialize(message) });
            }));
        }

        /// <summary>Follows a link of the shown page as a user's click would.</summary>
        internal void Click(Dictionary<string, string> link)
        {
            string page = Page, value;
            string target = link.TryGetValue("href", out value) ? new Uri(new Uri(page), value).AbsoluteUri : page;
            if (link.TryGetValue("data-message", out value))
            {
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = page, WebMessageAsJson = value });
            }
            else if (link.ContainsKey("download"))
            {
                Download(target, link["download"]);
            }
            else if (link.TryGetValue("target", out value) && value == "_blank")
            {
                CoreWebView2NewWindowRequestedEventArgs request = new CoreWebView2NewWindowRequestedEventArgs { Uri = target, IsUserInitiated = true, OriginalSourceFrameInfo = new CoreWebView2FrameInfo { Source = page } };
                NewWindowRequested?.Invoke(this, request);
                if (!request.Handled) Navigate(target);
            }
            else Navigate(target);
        }

        void Download(string uri, string name)
        {
            if (name.Length == 0) name = Path.GetFileName(new Uri(uri).AbsolutePath);
            CoreWebView2DownloadOperation operation = new CoreWebView2DownloadOperation { Uri = uri, State = CoreWebView2DownloadState.InProgress };
            CoreWebView2DownloadStartingEventArgs args = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = operation, ResultFilePath = Path.Combine(Path.GetTempPath(), name) };
            DownloadStarting?.Invoke(this, args);
            args.Deferred.ContinueWith(delegate
            {
                if (args.Cancel) return;
                Task.Run(delegate
                {
                    using (WebClient client = new WebClient { Proxy = null }) client.DownloadFile(uri, args.ResultFilePath);
                }).ContinueWith(fetched => host.BeginInvoke((Action)delegate
                {
                    operation.Finish(fetched.IsFaulted ? CoreWebView2DownloadState.Interrupted : CoreWebView2DownloadState.Completed);
                }));
            });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly FlowLayoutPanel content = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16) };

        public WebView2() { Controls.Add(content); }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Uri Source { get; private set; }
        /// <summary>
        /// This maps straight onto the control's BackColor, while the real property sets the colour
        /// drawn behind the page before it renders.
        /// </summary>
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The environment argument is ignored and the task is already complete, while the real
            // call starts the browser process and can fail.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(true);
        }

        /// <summary>Shows the page's title and its links; a failed fetch shows an error line.</summary>
        internal void Show(string uri, string page)
        {
            Source = new Uri(uri);
            content.Controls.Clear();
            Match title = Regex.Match(page ?? "", "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            content.Controls.Add(new Label { AutoSize = true, ForeColor = Color.White, Font = new Font(Font.FontFamily, 14f), Text = page == null ? "无法打开 " + uri : WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) });
            foreach (Match anchor in Regex.Matches(page ?? "", "<a\\b([^>]*)>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                Dictionary<string, string> link = new Dictionary<string, string>();
                foreach (Match attribute in Regex.Matches(anchor.Groups[1].Value, "([\\w-]+)(?:\\s*=\\s*\"([^\"]*)\")?"))
                    link[attribute.Groups[1].Value.ToLowerInvariant()] = WebUtility.HtmlDecode(attribute.Groups[2].Value);
                LinkLabel label = new LinkLabel { AutoSize = true, LinkColor = Color.LightSkyBlue, Text = WebUtility.HtmlDecode(Regex.Replace(anchor.Groups[2].Value, "<[^>]*>", "")).Trim() };
                label.LinkClicked += delegate { CoreWebView2.Click(link); };
                content.Controls.Add(label);
            }
        }
    }
}
