/*
 * Turns the launch arguments into LaunchOptions, whose install root, data folder and port are
 * hashed into a Key that names the per-instance mutex and exit event. LocalBackend probes the
 * loopback port and checks that whatever answers reports the boot_id recorded in
 * desktop-control.json. If nothing is listening, it starts the bundled runtime with a fresh random
 * shutdown token and polls until the backend is ready. Stopping reads the token back from the
 * control file, re-checks the process identity, asks the backend to end itself and waits, never
 * killing it. The policy classes are pure checks that allow a navigation or message only when it
 * is user-initiated, comes from an exact local page and targets an allowed address.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Identifies one backend instance. Two launches with the same Root, DataDirectory and Port share a
/// Key and therefore the same mutex and exit event.
/// </summary>
internal sealed class LaunchOptions {
    internal string Root;
    internal string DataDirectory;
    internal int Port = 38474;
    internal bool NoBrowser;
    internal bool Offline;
    internal bool RequestExit;
    /// <summary>
    /// Any non-default setting counts as a test run. For example, the default port with a different
    /// data folder is still a test, and IsTest blocks the repair tool.
    /// </summary>
    internal bool IsTest {
        get { return Port != 38474 || Offline || !string.Equals(DataDirectory, DefaultDataDirectory, StringComparison.OrdinalIgnoreCase); }
    }
    internal string DefaultDataDirectory {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JianDeng", "data"); }
    }

    /// <summary>
    /// Throws on an unknown argument or a bad port instead of ignoring it, so a mistyped option
    /// never starts a backend on unintended settings.
    /// </summary>
    internal static LaunchOptions Parse(string[] args, string root) {
        LaunchOptions options = new LaunchOptions();
        // Trimming the trailing separator keeps Key stable, so "C:\App\" and "C:\App" hash the
        // same.
        options.Root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        options.DataDirectory = options.DefaultDataDirectory;
        for (int i = 0; i < args.Length; i++) {
            if (args[i] == "--no-browser") options.NoBrowser = true;
            else if (args[i] == "--request-exit") options.RequestExit = true;
            else if (args[i] == "--offline") options.Offline = true;
            else if (args[i] == "--port" && i + 1 < args.Length) {
                // TryParse failure, 0 and 65536 all throw. The message must be a valid port before
                // any later check reads it.
                if (!int.TryParse(args[++i], out options.Port) || options.Port < 1 || options.Port > 65535) throw new Exception("端口须为 1–65535。");
            } else if (args[i] == "--data-dir" && i + 1 < args.Length) {
                string value = args[++i];
                // A relative folder is resolved against Root, not the working directory:
                // "--data-dir test" with root C:\App gives C:\App\test.
                options.DataDirectory = Path.GetFullPath(Path.IsPathRooted(value) ? value : Path.Combine(options.Root, value));
            } else {
                // Also reached when --port or --data-dir is the last argument and has no value.
                throw new Exception("无法识别启动参数：" + args[i]);
            }
        }
        // Offline runs must be fully isolated, so "--offline --port 40000" without --data-dir
        // throws, as does an offline run on the default port.
        if (options.Offline && (options.Port == 38474 || string.Equals(options.DataDirectory, options.DefaultDataDirectory, StringComparison.OrdinalIgnoreCase))) {
            throw new Exception("隔离测试需要独立 --port 和 --data-dir。");
        }
        return options;
    }

    internal string Url { get { return "http://127.0.0.1:" + Port + "/"; } }
    /// <summary>
    /// SHA-256 of the lowercased "root|data|port" string, kept to the first 24 hex characters (12
    /// bytes). Lowercasing makes paths that differ only in letter case map to the same instance.
    /// </summary>
    internal string Key {
        get {
            using (SHA256 sha = SHA256.Create()) {
                string hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes((Root + "|" + DataDirectory + "|" + Port).ToLowerInvariant()))).Replace("-", "");
                return hash.Substring(0, 24);
            }
        }
    }
    internal bool OwnPage(string address) {
        Uri uri;
        return Uri.TryCreate(address, UriKind.Absolute, out uri) && uri.Scheme == "http" && uri.Host == "127.0.0.1" && uri.Port == Port && string.IsNullOrEmpty(uri.UserInfo);
    }
}

/// <summary>
/// Every check compares whole strings exactly. A changed query, fragment or letter case in either
/// address makes it fail.
/// </summary>
internal static class DriverDownloadPolicy {
    internal const string T0PlusDriverUrl = "https://vendor.example/assets/downloads/JianDeng-T0-PLUS-WinUSB-x64-1.0.0.3.exe";
    internal const string SiudiRepairDownloadPath = "api/driver-packages/siudi7b-repair/download";
    internal const string SiudiRepairLaunchPath = "api/driver-packages/siudi7b-repair/launch";
    internal const string SiudiRepairLocalLaunchPath = "api/driver-packages/siudi7b-repair/launch-local";
    private const string Ma2InstallerSha256 = "fcbfa6248bcb2e9e0ba36356300d414a14ef45565f64dad710a161c70c0cce5d";

    /// <summary>
    /// Passes only a URL that starts with the fixed prefix and whose complete text hashes to the
    /// stored digest. In effect, one exact query string is allowed without writing it out.
    /// </summary>
    private static bool IsMa2InstallerPage(string target) {
        if (target == null || !target.StartsWith("https://www.malighting.com/downloads/products/?", StringComparison.Ordinal)) return false;
        using (SHA256 sha = SHA256.Create()) {
            string hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(target))).Replace("-", "");
            return string.Equals(hash, Ma2InstallerSha256, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Exact-match allow list of outside download pages. Anything not listed, including the same
    /// page with a trailing slash changed, returns false.
    /// </summary>
    internal static bool Official(string target) {
        return target == "https://ftdichip.com/drivers/vcp-drivers/" ||
            target == "https://www.malighting.com/downloads/products/grandma2/" ||
            target == "https://www.sunlitepro.com/en/download.htm" ||
            target == "https://eu-tools.n-g.co/Release/SuidiDrivers.exe" ||
            target == "https://eu-tools.n-g.co/Release/LsHardDevKit.zip" ||
            target == "https://support.microsoft.com/help/3138367" ||
            target == "https://aka.ms/highdpimfc2013x64enu" ||
            IsMa2InstallerPage(target);
    }

    /// <summary>
    /// The one driver URL may be opened from the drivers page, the root page or either preferences
    /// fragment. All other targets need the drivers page as source and must be on the Official
    /// list. Nothing opens without a user gesture.
    /// </summary>
    internal static bool CanOpen(LaunchOptions options, string source, string target, bool userInitiated) {
        if (target == T0PlusDriverUrl) {
            return userInitiated && (source == options.Url + "drivers.html" || source == options.Url || source == options.Url + "#preferences" || source == options.Url + "index.html#preferences");
        }
        return userInitiated && source == options.Url + "drivers.html" && Official(target);
    }

    internal static bool Offline(LaunchOptions options, string target) {
        return target == options.Url + "api/driver-packages/ftdi-cdm/download" ||
            target == options.Url + "api/driver-packages/ma2-onpc-wing/download" ||
            target == options.Url + "api/driver-packages/t0-plus/download" ||
            target == options.Url + SiudiRepairDownloadPath;
    }

    /// <summary>
    /// Refused in test runs, and only allowed from the drivers page by a user gesture, to one of
    /// the two launch endpoints.
    /// </summary>
    internal static bool CanLaunchSiudiRepair(LaunchOptions options, string source, string target, bool userInitiated) {
        return !options.IsTest && userInitiated && source == options.Url + "drivers.html" &&
            (target == options.Url + SiudiRepairLaunchPath || target == options.Url + SiudiRepairLocalLaunchPath);
    }

    internal static string SiudiRepairCommand(LaunchOptions options) {
        return Path.Combine(options.Root, "desktop", "SIUDI7B-Repair.cmd");
    }

    /// <summary>
    /// Requires a 64-bit OS, a non-test run and all three files under Root. Missing any one of them
    /// reports the tool as absent.
    /// </summary>
    internal static bool HasSiudiRepairTool(LaunchOptions options) {
        return !options.IsTest && Environment.Is64BitOperatingSystem &&
            File.Exists(Path.Combine(options.Root, "assets", "siudi", "SiudiWorker.exe")) &&
            File.Exists(SiudiRepairCommand(options)) &&
            File.Exists(Path.Combine(options.Root, "desktop", "SIUDI7B-Repair.ps1"));
    }
}

internal static class AccountLinkPolicy {
    /// <summary>
    /// Unlike the driver policy, the source is matched by path only, so "/index.html#x" or "/?a=1"
    /// on the own origin still qualifies.
    /// </summary>
    internal static bool CanOpen(LaunchOptions options, string source, string target, bool userInitiated) {
        if (!userInitiated || !options.OwnPage(source)) return false;
        // Safe to construct directly because OwnPage has already parsed source as an absolute URI.
        string path = new Uri(source).AbsolutePath;
        if (path != "/" && path != "/index.html") return false;
        return target == options.Url + "api/account/desktop/start" ||
            target == "https://vendor.example/?account=password";
    }
}

internal static class OfficialUpdateRequest {
    internal const string Type = "jiandeng:check-official-update";
    internal const string StateRequest = "jiandeng:official-update-state";

    internal static bool CanCheck(LaunchOptions options, string source, Dictionary<string, object> message) {
        return Matches(options, source, message, Type);
    }

    internal static bool CanReadState(LaunchOptions options, string source, Dictionary<string, object> message) {
        return Matches(options, source, message, StateRequest);
    }

    /// <summary>
    /// The message must hold exactly one key, "type", with the expected value.
    /// {"type":"jiandeng:check-official-update"} passes, but the same object with any extra key
    /// fails.
    /// </summary>
    private static bool Matches(LaunchOptions options, string source, Dictionary<string, object> message, string type) {
        if (!options.OwnPage(source) || message == null || message.Count != 1 || Json.String(message, "type") != type) return false;
        string path = new Uri(source).AbsolutePath;
        return path == "/" || path == "/index.html";
    }
}

internal static class InstanceCommands {
    internal static string ExitEventName(string key) { return @"Local\JianDeng.Exit." + key; }

    /// <summary>
    /// Signals the Local named event of a running instance with the same Key. Returns 0 when it was
    /// set, and 1 when no such instance exists or access is denied; other errors propagate.
    /// </summary>
    internal static int RequestExit(string key) {
        try {
            using (EventWaitHandle exitEvent = EventWaitHandle.OpenExisting(ExitEventName(key))) exitEvent.Set();
            return 0;
        } catch (WaitHandleCannotBeOpenedException) {
            return 1;
        } catch (UnauthorizedAccessException) {
            return 1;
        }
    }
}

internal static class Json {
    /// <summary>
    /// Allows up to 16 MiB of JSON. A top-level array, string or null throws, so callers always get
    /// an object.
    /// </summary>
    internal static Dictionary<string, object> Read(string text) {
        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        Dictionary<string, object> value = serializer.DeserializeObject(text) as Dictionary<string, object>;
        if (value == null) throw new Exception("本机服务响应格式无效。");
        return value;
    }
    internal static string Write(object value) { return new JavaScriptSerializer().Serialize(value); }
    /// <summary>
    /// Returns null both for a missing key and for a non-string value.
    /// </summary>
    internal static string String(Dictionary<string, object> value, string name) { object item; return value.TryGetValue(name, out item) ? item as string : null; }
    /// <summary>
    /// Accepts only integral JSON numbers. A fractional value such as 1.5 is rejected, and a long
    /// beyond int range makes Convert.ToInt32 throw an OverflowException.
    /// </summary>
    internal static int Number(Dictionary<string, object> value, string name) { object item; if (!value.TryGetValue(name, out item) || !(item is int || item is long)) throw new Exception("本机服务标识无效。"); return Convert.ToInt32(item); }
    /// <summary>
    /// True only for a real boolean true. A missing key, "true" as a string or 1 all give false.
    /// </summary>
    internal static bool True(Dictionary<string, object> value, string name) { object item; return value.TryGetValue(name, out item) && item is bool && (bool)item; }
}

internal sealed class ControlIdentity {
    internal string Token;
    internal string BootId;
    internal int Pid;
    internal int Port;
    internal bool AutoUpdateReady;
    /// <summary>
    /// AutoUpdateReady is not read from the file; Identity sets it later from the live lifecycle
    /// response. A missing pid, version or port fails in Json.Number with its own message before
    /// the combined check.
    /// </summary>
    internal static ControlIdentity Parse(string text, int port) {
        Dictionary<string, object> value = Json.Read(text);
        string token = Json.String(value, "token"), boot = Json.String(value, "boot_id");
        int pid = Json.Number(value, "pid");
        // The token must be exactly 64 hex characters, which matches the 32 random bytes
        // EnsureReadySync hands to the child as lowercase hex.
        if (Json.Number(value, "version") != 1 || Json.Number(value, "port") != port || pid <= 0 || string.IsNullOrEmpty(boot) || token == null || !System.Text.RegularExpressions.Regex.IsMatch(token, @"\A[0-9a-fA-F]{64}\z")) throw new Exception("后台控制文件不匹配，请运行手动更新后台。");
        return new ControlIdentity { Token = token, BootId = boot, Pid = pid, Port = port };
    }
}

internal sealed class BackendHttpException : Exception {
    internal readonly int Status;
    internal readonly string Code;
    internal BackendHttpException(int status, string code, string message) : base(message) { Status = status; Code = code; }
    /// <summary>
    /// Reads an {"error":{"code","message"}} envelope. A body that is not JSON, or that has no
    /// error object, leaves code null and falls back to a generic message, with a dedicated one for
    /// 409.
    /// </summary>
    internal static BackendHttpException FromResponse(int status, string text) {
        string code = null, message = null;
        try {
            Dictionary<string, object> envelope = Json.Read(text);
            object raw;
            Dictionary<string, object> error = envelope.TryGetValue("error", out raw) ? raw as Dictionary<string, object> : null;
            if (error != null) { code = Json.String(error, "code"); message = Json.String(error, "message"); }
        } catch { }
        if (string.IsNullOrWhiteSpace(message)) message = status == 409 ? "后台正在处理任务，请等待完成后再退出。" : "本机后台返回错误（" + status + "），尚未退出。";
        return new BackendHttpException(status, code, message);
    }
}

internal static class ShutdownPolicy {
    /// <summary>
    /// With nothing listening, this window's own starting child is the only obstacle; otherwise the
    /// call returns at once. If the authenticated stop fails but the port is now closed and no
    /// child is alive, the backend has gone anyway, so the error is dropped.
    /// </summary>
    internal static void Stop(Action authenticatedStop, Func<bool> noListener, Func<bool> launchedChildAlive) {
        if (noListener()) {
            if (launchedChildAlive()) throw new Exception("本窗口启动的后台仍在启动或收尾，请稍后重试退出；未强制关闭进程。");
            return;
        }
        try { authenticatedStop(); }
        catch {
            if (noListener() && !launchedChildAlive()) return;
            throw;
        }
    }

    /// <summary>
    /// Waits up to startupTimeout ms (65 s by default) for startup. A startup that failed is
    /// ignored, since saving and stopping are still attempted. The page save finishes before the
    /// backend stop begins.
    /// </summary>
    internal static async Task Exit(Task startup, Func<bool> needsPageSave, Func<Task> savePage, Func<Task> stopBackend, int startupTimeout = 65000) {
        if (startup != null) {
            Task finished = await Task.WhenAny(startup, Task.Delay(startupTimeout)).ConfigureAwait(true);
            // Only a startup that is still running blocks exit. The original task is left alone,
            // not cancelled.
            if (finished != startup) throw new Exception("后台启动仍未结束，暂不能退出。请稍后重试；未遗留新的后台启动任务。");
            try { await startup.ConfigureAwait(true); } catch { }
        }
        if (needsPageSave()) await savePage().ConfigureAwait(true);
        await stopBackend().ConfigureAwait(true);
    }
}

internal sealed class UpdateDeferredException : Exception {
    internal UpdateDeferredException(string reason) : base(reason) { }
}

/// <summary>
/// Alive tracks whether a real document is loaded: an error page clears it, a successful navigation
/// sets it, and a failed navigation leaves it unchanged.
/// </summary>
internal sealed class PageDocumentState {
    internal bool Alive { get; private set; }
    internal void ContentLoading(bool isErrorPage) { Alive = !isErrorPage; }
    internal void NavigationCompleted(bool success) { if (success) Alive = true; }
    /// <summary>
    /// Only browser or render process exits clear Alive and return true. Every other failure kind
    /// returns false and keeps the current state.
    /// </summary>
    internal bool ProcessFailed(CoreWebView2ProcessFailedKind kind) {
        if (kind != CoreWebView2ProcessFailedKind.BrowserProcessExited && kind != CoreWebView2ProcessFailedKind.RenderProcessExited) return false;
        Alive = false;
        return true;
    }
}

internal static class LoopbackProbe {
    /// <summary>
    /// Only ConnectionRefused proves the port is free. Every other socket error is reported as
    /// Unknown rather than guessed.
    /// </summary>
    internal static LoopbackReachability Classify(System.Net.Sockets.SocketError error) {
        if (error != System.Net.Sockets.SocketError.ConnectionRefused) return LoopbackReachability.Unknown;
        return LoopbackReachability.Refused;
    }
    internal static LoopbackReachability Check(int port, int timeout = 3000) {
        Task pending = null;
        using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient(System.Net.Sockets.AddressFamily.InterNetwork)) {
            try {
                pending = client.ConnectAsync(System.Net.IPAddress.Loopback, port);
                if (!pending.Wait(timeout)) return LoopbackReachability.Unknown;
                return client.Connected ? LoopbackReachability.Reachable : LoopbackReachability.Refused;
            } catch (System.Net.Sockets.SocketException exception) {
                return Classify(exception.SocketErrorCode);
            } catch (AggregateException exception) {
                var errors = exception.Flatten().InnerExceptions;
                System.Net.Sockets.SocketException socket = errors.Count == 1 ? errors[0] as System.Net.Sockets.SocketException : null;
                return socket == null ? LoopbackReachability.Unknown : Classify(socket.SocketErrorCode);
            } catch {
                return LoopbackReachability.Unknown;
            } finally {
                // After a timeout the connect task may fault later, when the client is disposed.
                // Reading its Exception marks that fault as observed.
                if (pending != null && !pending.IsCompleted) pending.ContinueWith(task => { _ = task.Exception; }, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
            }
        }
    }
}

internal sealed class LocalBackend {
    private readonly LaunchOptions options;
    private readonly object childLock = new object();
    private Process launchedChild;
    internal LocalBackend(LaunchOptions value) { options = value; }

    /// <summary>
    /// Sends no proxy and follows no redirects. The shutdown token header is added only when a
    /// token is given.
    /// </summary>
    internal Dictionary<string, object> Request(string path, string method, object body, string token, int timeout) {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(options.Url + path.TrimStart('/'));
        request.Method = method; request.Proxy = null; request.Timeout = timeout; request.ReadWriteTimeout = timeout; request.AllowAutoRedirect = false;
        if (token != null) request.Headers["X-JianDeng-Shutdown-Token"] = token;
        if (body != null) {
            byte[] data = Encoding.UTF8.GetBytes(Json.Write(body));
            request.ContentType = "application/json"; request.ContentLength = data.Length;
            using (Stream stream = request.GetRequestStream()) { stream.Write(data, 0, data.Length); }
        }
        try {
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return Json.Read(reader.ReadToEnd());
        } catch (WebException exception) {
            HttpWebResponse response = exception.Response as HttpWebResponse;
            // Timeouts and connection failures carry no response, so the original WebException is
            // rethrown.
            if (response == null) throw;
            using (response) {
                string bodyText = "";
                // Reads at most 65536 characters of an error body. Read failures leave it empty,
                // so FromResponse uses its fallback message.
                try { using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) { char[] buffer = new char[65536]; bodyText = new string(buffer, 0, reader.ReadBlock(buffer, 0, buffer.Length)); } }
                catch { }
                throw BackendHttpException.FromResponse((int)response.StatusCode, bodyText);
            }
        }
    }

    /// <summary>
    /// False means the port is closed and a start may follow. Any answering listener must report
    /// the boot_id from this data folder's control file, or Ready throws instead of claiming the
    /// port. Only WebException is rewrapped; other errors pass through unchanged.
    /// </summary>
    private bool Ready() {
        LoopbackReachability state = LoopbackProbe.Check(options.Port, 3000);
        if (state == LoopbackReachability.Refused) return false;
        if (state != LoopbackReachability.Reachable) throw new Exception("暂时无法确认本机端口状态，请稍后重试；没有启动或关闭任何服务。");
        try {
            Dictionary<string, object> backendState = Request("api/state", "GET", null, null, 1200);
            ControlIdentity identity = Identity();
            if (!backendState.ContainsKey("fixtures") || Json.String(backendState, "boot_id") != identity.BootId) throw new Exception("此端口不是本文件夹启动的简灯后台。");
            return true;
        } catch (WebException exception) {
            throw new Exception("无法确认简灯后台，请稍后重试；没有关闭任何服务。", exception);
        }
    }

    internal Task EnsureReady() { return Task.Run(EnsureReadySync); }

    /// <summary>
    /// Serialises starts across processes that share the Key. It reuses a verified backend, never
    /// starts a second child while the first is alive, and never kills a slow child.
    /// </summary>
    private void EnsureReadySync() {
        using (Mutex mutex = new Mutex(false, @"Local\JianDeng.Backend." + options.Key)) {
        bool owns = false;
        try {
            try { owns = mutex.WaitOne(30000); }
            catch (AbandonedMutexException) { owns = true; }
            if (!owns) throw new Exception("另一个窗口正在启动简灯后台，请稍后重试。");
            if (Ready()) return;
            if (KnownChildAlive()) throw new Exception("上次启动的后台仍在准备中，请稍后重试。未重复启动后台。");
            string python = Path.Combine(options.Root, "runtime", "python", "pythonw.exe");
            string bootstrap = Path.Combine(options.Root, "installed_bootstrap.py");
            if (!File.Exists(python) || !File.Exists(bootstrap)) throw new Exception("安装文件不完整，请使用安装程序修复。");
            ProcessStartInfo start = new ProcessStartInfo(python, "-B " + Quote(bootstrap) + " --port " + options.Port + " --data-dir " + Quote(options.DataDirectory) + (options.Offline ? " --offline" : ""));
            start.WorkingDirectory = options.Root; start.UseShellExecute = false; start.CreateNoWindow = true; start.WindowStyle = ProcessWindowStyle.Hidden;
            // The child gets a fresh 32-byte token as 64 lowercase hex characters. The launcher
            // later reads the token back from desktop-control.json rather than keeping this copy.
            byte[] token = new byte[32]; using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(token);
            start.EnvironmentVariables["JIANDENG_SHUTDOWN_TOKEN"] = BitConverter.ToString(token).Replace("-", "").ToLowerInvariant();
            Process process = Process.Start(start);
            // Replaces and disposes any older child handle under the lock that KnownChildAlive
            // also takes.
            lock (childLock) { if (launchedChild != null) launchedChild.Dispose(); launchedChild = process; }
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < deadline) {
                if (process.HasExited) throw new Exception("简灯后台启动失败，请确认软件已完整解压到可写入的文件夹。");
                // Errors while the backend is only partly up are swallowed, and polling continues
                // every 200 ms until the 30 s deadline.
                try { if (Ready()) return; } catch { }
                Thread.Sleep(200);
            }
            throw new Exception("后台未在 30 秒内就绪。未强制关闭它，请稍后重试。");
        } finally { if (owns) mutex.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// If HasExited itself throws, the child is treated as alive, so shutdown and restart stay
    /// cautious.
    /// </summary>
    internal bool KnownChildAlive() {
        lock (childLock) {
            if (launchedChild == null) return false;
            try { return !launchedChild.HasExited; } catch { return true; }
        }
    }

    /// <summary>
    /// Only a refused connection counts. An Unknown probe returns false, which keeps the stop path
    /// running.
    /// </summary>
    internal bool NoListener() {
        LoopbackReachability state = LoopbackProbe.Check(options.Port, 3000);
        return state == LoopbackReachability.Refused;
    }
    /// <summary>
    /// Quotes an argument for the Windows command line. Backslashes are doubled only before a quote
    /// or at the end. For C:\a b\ the result is "C:\a b\\", and a\"b becomes "a\\\"b".
    /// </summary>
    internal static string Quote(string text) {
        StringBuilder quoted = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char character in text) {
            if (character == '\\') { backslashes++; continue; }
            quoted.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes).Append(character);
            backslashes = 0;
        }
        return quoted.Append('\\', backslashes * 2).Append('"').ToString();
    }
    /// <summary>
    /// Refuses a missing control file or one over 16 KiB. The file's token must unlock
    /// api/lifecycle, and the live pid, port and boot_id must match the file. A backend that
    /// reports stopping is rejected too.
    /// </summary>
    internal ControlIdentity Identity() {
        string path = Path.Combine(options.DataDirectory, "desktop-control.json");
        if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024) throw new Exception("此后台还不支持安全退出。请关闭占用端口的软件，或用独立 --port 启动。");
        ControlIdentity identity = ControlIdentity.Parse(File.ReadAllText(path, Encoding.UTF8), options.Port);
        Dictionary<string, object> life;
        try { life = Request("api/lifecycle", "GET", null, identity.Token, 3000); }
        catch (Exception exception) { throw new Exception("无法验证当前后台的安全退出接口。请确认使用本文件夹的完整程序。", exception); }
        if (Json.Number(life, "version") != 1 || Json.Number(life, "pid") != identity.Pid || Json.Number(life, "port") != identity.Port || Json.String(life, "boot_id") != identity.BootId || Json.True(life, "stopping")) throw new Exception("后台状态正在变化，请稍后重试退出。");
        identity.AutoUpdateReady = Json.True(life, "auto_update_ready");
        return identity;
    }

    /// <summary>
    /// Errors from Identity surface as a faulted task, not as false.
    /// </summary>
    internal Task<bool> AutomaticUpdateReady() {
        return Task.Run(delegate() { return Identity().AutoUpdateReady; });
    }

    internal Task Stop(bool automatic = false) { return Task.Run(() => ShutdownPolicy.Stop(() => AuthenticatedStop(automatic), NoListener, KnownChildAlive)); }

    /// <summary>
    /// Records the process start time, then reads the identity again and compares both. If the pid
    /// was reused or the backend restarted in between, it aborts before sending the shutdown.
    /// </summary>
    private void AuthenticatedStop(bool automatic) {
        ControlIdentity identity = Identity();
        using (Process process = Process.GetProcessById(identity.Pid)) {
            DateTime start = process.StartTime;
            if (identity.Pid == Process.GetCurrentProcess().Id) throw new Exception("后台进程标识无效，未关闭任何程序。");
            ControlIdentity again = Identity();
            if (again.Pid != identity.Pid || again.BootId != identity.BootId || again.Token != identity.Token || process.StartTime != start) throw new Exception("后台已更新，请重新点击退出。");
            // hold_last is always sent, and automatic is added only for automatic stops. The reply
            // must confirm both accepted and hold_last, or the window stays open.
            Dictionary<string, object> response = Request("api/lifecycle/shutdown", "POST", automatic ? (object) new { hold_last = true, automatic = true } : new { hold_last = true }, identity.Token, 5000);
            if (!Json.True(response, "accepted") || !Json.True(response, "hold_last")) throw new Exception("后台未确认正常退出，窗口将继续保留。");
            // Waits up to 20 s. On timeout it throws without terminating the process.
            if (!process.WaitForExit(20000)) throw new Exception("后台仍在收尾，暂未退出。窗口已保留，请稍后重试；未强制终止进程。");
        }
    }
    /// <summary>
    /// Fire-and-forget with a 1.2 s request timeout. Every failure is swallowed, and the process
    /// exit is never awaited.
    /// </summary>
    internal void BestEffortStop() {
        Task.Run(() => { try { ControlIdentity identity = Identity(); Request("api/lifecycle/shutdown", "POST", new { hold_last = true }, identity.Token, 1200); } catch { } });
    }
}

internal sealed class ExitReply {
    internal bool Ok, Deferred;
    internal string Error;
}
