/*
 * The official update: Check reads the JSON manifest {"version","url","sha256","size"} named by the
 * OfficialUpdateManifest app setting and offers a version newer than this launcher's own. Prepare
 * downloads the installer into an updates folder beside the WebView2 profile folders, reporting
 * progress on the caller's (UI) thread, and keeps it only when its SHA-256 matches the manifest.
 * Stage checks the hash again and returns how to start the installer.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

internal sealed class UpdateOffer {
    internal string Version;
    /// <summary>
    /// Set when the update cannot be installed automatically; the message says why.
    /// </summary>
    internal string AutomaticError;
}

internal sealed class PreparedUpdate {
    internal string Version;
    internal string Path;
    internal string Sha256;
}

internal sealed class OfficialUpdateProcess {
    /// <summary>
    /// The setup program's switches for an unattended install.
    /// </summary>
    const string SilentSwitches = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
    readonly LaunchOptions options;
    readonly string manifestAddress = ConfigurationManager.AppSettings["OfficialUpdateManifest"];
    Dictionary<string, object> offered;

    internal OfficialUpdateProcess(LaunchOptions value) { options = value; }

    /// <summary>
    /// Test runs never update, and neither does a launcher without a manifest address.
    /// </summary>
    internal bool Enabled { get { return !options.IsTest && !string.IsNullOrEmpty(manifestAddress); } }

    /// <summary>
    /// Null unless the manifest offers a version newer than this launcher's assembly version. Without
    /// the setup uninstaller beside the launcher, the launcher was not installed by the setup
    /// program, and the offer says it must be installed by hand.
    /// </summary>
    internal Task<UpdateOffer> Check() {
        return Task.Run(delegate() {
            Dictionary<string, object> manifest;
            using (WebClient client = new WebClient { Encoding = System.Text.Encoding.UTF8 }) manifest = Json.Read(client.DownloadString(manifestAddress));
            Version version;
            if (!Version.TryParse(Json.String(manifest, "version") ?? "", out version) || string.IsNullOrEmpty(Json.String(manifest, "url")) || string.IsNullOrEmpty(Json.String(manifest, "sha256"))) throw new Exception("官网更新信息格式无效。");
            if (version <= typeof(OfficialUpdateProcess).Assembly.GetName().Version) return null;
            offered = manifest;
            return new UpdateOffer {
                Version = Json.String(manifest, "version"),
                AutomaticError = File.Exists(Path.Combine(options.Root, "unins000.exe")) ? null : "此简灯不是由安装程序安装的，请手动运行已下载的安装程序完成更新。"
            };
        });
    }

    static string UpdatesFolder() {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JianDeng", "updates");
    }

    static string Digest(string path) {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Downloads the offered installer. progress receives (received, total) on the calling thread's
    /// context; total is 0 when the size is unknown. A hash mismatch deletes the file and throws.
    /// </summary>
    internal Task<PreparedUpdate> Prepare(string version, Action<long, long> progress) {
        Dictionary<string, object> manifest = offered;
        if (manifest == null || Json.String(manifest, "version") != version) throw new Exception("没有可下载的官网更新，请重新检查。");
        SynchronizationContext context = SynchronizationContext.Current;
        Action<long, long> report = (received, total) => { if (context == null) progress(received, total); else context.Post(delegate { progress(received, total); }, null); };
        return Task.Run(delegate() {
            string folder = UpdatesFolder();
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "JianDeng-Setup-" + version + ".exe");
            string expected = Json.String(manifest, "sha256").ToLowerInvariant();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Json.String(manifest, "url"));
            using (WebResponse response = request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (FileStream output = File.Create(path)) {
                long total = Math.Max(0, response.ContentLength), received = 0;
                byte[] buffer = new byte[81920];
                Stopwatch clock = Stopwatch.StartNew();
                report(0, total);
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                    output.Write(buffer, 0, read);
                    received += read;
                    // At most about four reports a second, since each one is also posted to the page.
                    if (clock.ElapsedMilliseconds >= 250) { clock.Restart(); report(received, total); }
                }
                report(received, total);
            }
            if (Digest(path) != expected) {
                File.Delete(path);
                throw new Exception("下载的更新文件校验未通过，已删除。请稍后重新下载。");
            }
            return new PreparedUpdate { Version = version, Path = path, Sha256 = expected };
        });
    }

    /// <summary>
    /// Checks the prepared file once more and returns its start info, with the silent switches only
    /// when silent is true.
    /// </summary>
    internal Task<ProcessStartInfo> Stage(PreparedUpdate update, bool silent) {
        return Task.Run(delegate() {
            if (!File.Exists(update.Path) || Digest(update.Path) != update.Sha256) throw new Exception("更新文件已变化或丢失，请重新下载。");
            return new ProcessStartInfo(update.Path, silent ? SilentSwitches : "") { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(update.Path) };
        });
    }
}
