/*
 * Tests the update flow end to end against a local HTTP server. The constructor compiles a small
 * executable that writes its arguments to a ".ran" file beside itself. It then starts python3's
 * http.server over a temp folder holding that executable and waits until the port accepts
 * connections. Offer writes the manifest.json a test wants served, with the caller's version and
 * hash and the executable's real size. DownloadThenInstall drives a launcher session through
 * download, verification and install, and returns the switches the staged copy recorded. Dispose
 * kills the server and clears XDG_DATA_HOME again.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.CSharp;
using Xunit;

/// <summary>
/// Serves an update manifest and a stand-in installer on the loopback port that tests/App.config
/// names, with python3's http.server as the README's manual run does.
/// </summary>
public sealed class OfficialUpdateTests : IDisposable
{
    readonly string site = Helpers.TempFolder();
    readonly string installer;
    readonly Process server;

    public OfficialUpdateTests()
    {
        // XDG_DATA_HOME points at a fresh temp folder for each test instance, and Dispose sets it
        // back to unset.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Helpers.TempFolder());
        installer = Path.Combine(site, "setup.exe");
        // The stand-in installer records the switches it was started with beside itself.
        CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = installer },
            "class Setup { static void Main(string[] args) { System.IO.File.WriteAllText(System.Reflection.Assembly.GetEntryAssembly().Location + \".ran\", string.Join(\" \", args)); } }");
        // A compile error would leave nothing to serve, so the constructor fails here instead of
        // failing later on a missing file.
        Assert.Empty(built.Errors);
        server = Process.Start(new ProcessStartInfo("python3", "-m http.server 38490 --bind 127.0.0.1 --directory " + site) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
        // Process.Start returns before python has bound the port, so this polls with a TCP
        // connect; a refused connection throws SocketException and counts as not ready yet.
        LauncherSession.Wait(() => { try { using (new TcpClient("127.0.0.1", 38490)) return true; } catch (SocketException) { return false; } }, "manifest server");
    }

    void Offer(string version, string sha256)
    {
        // The size is read from the compiled file on every call, so it always matches what is
        // served, while version and hash come from the caller. For example, Offer("1.0.0", 64
        // zeros) serves an old version whose hash cannot match.
        File.WriteAllText(Path.Combine(site, "manifest.json"), "{\"version\":\"" + version + "\",\"url\":\"http://127.0.0.1:38490/setup.exe\",\"sha256\":\"" + sha256 + "\",\"size\":" + new FileInfo(installer).Length + "}");
    }

    public void Dispose()
    {
        server.Kill();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
    }

    /// <summary>
    /// Starts a non-test run installed by the setup program, has the page ask for the update, and
    /// lets install() finish it; returns the switches the staged installer was started with.
    /// </summary>
    string DownloadThenInstall(Action<LauncherSession> install)
    {
        // The hash is uppercase hex without separators: BitConverter gives "AB-CD-…", and dropping
        // "-" leaves 64 characters. Version 99.0.0 counts as newer, unlike 1.0.0 in the last test.
        using (SHA256 sha = SHA256.Create()) Offer("99.0.0", BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(installer))).Replace("-", ""));
        // The empty unins000.exe is created before the session starts and is deleted in finally,
        // so it exists only while this session runs.
        string setupMark = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "unins000.exe");
        File.WriteAllText(setupMark, "");
        try
        {
            using (LauncherSession session = new LauncherSession())
            {
                Assert.False(session.Options.IsTest);
                session.Loaded("");
                session.Click("检查官网更新");
                // The download runs in the background, so this polls the private preparedUpdate
                // field; once it is set, updateReceived must equal the full file length.
                LauncherSession.Wait(() => session.Field<PreparedUpdate>("preparedUpdate") != null, "prepared update");
                Assert.Equal(new FileInfo(installer).Length, session.Field<long>("updateReceived"));
                Assert.Equal("简灯 99.0.0 已下载并校验，即将自动安装并重启。", session.Field<Label>("updateMessage").Text);
                // The path is read before install runs, because the installer's record file is
                // this path plus ".ran".
                string staged = session.Field<PreparedUpdate>("preparedUpdate").Path;
                install(session);
                // The session must end after install is triggered; only then is the staged
                // installer expected to have run and written its switches.
                Assert.True(session.Ended(60000));
                LauncherSession.Wait(() => File.Exists(staged + ".ran"), "installer");
                return File.ReadAllText(staged + ".ran");
            }
        }
        finally
        {
            File.Delete(setupMark);
        }
    }

    [Fact]
    public void UpdateIsDownloadedCheckedAndInstalledOnExit()
    {
        // Clicking the exit menu item on the UI thread ends the session, which must start the
        // installer with the silent switches.
        Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART", DownloadThenInstall(session => session.Ui(() => { session.Field<ToolStripMenuItem>("exitItem").PerformClick(); return 0; })));
    }

    [Fact]
    public void PreparedUpdateInstallsItselfOnceInputIsIdle()
    {
        // The install action does nothing here, so ending the session and starting the installer
        // must both happen without any input.
        Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART", DownloadThenInstall(session => { }));
    }

    [Fact]
    public void StatusBarStartsManualUpdateHelper()
    {
        // A copy of the bundled pythonw.exe is placed under the per-user Python312 folder before
        // the session starts.
        string python = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Python", "Python312");
        Directory.CreateDirectory(python);
        File.Copy(Helpers.Output(Path.Combine("runtime", "python", "pythonw.exe")), Path.Combine(python, "pythonw.exe"));
        string log = Helpers.Output("manual-update.log");
        try
        {
            using (LauncherSession session = new LauncherSession())
            {
                Assert.False(session.Options.IsTest);
                session.Loaded("");
                session.Click("账号登录");
                LauncherSession.Wait(() => session.Status.Contains("账号登录"), "account link");
                Assert.True(session.ClickStatusButton("手动更新后台"));
                LauncherSession.Wait(() => File.Exists(log), "manual update helper");
                Assert.Empty(session.Dialogs);
            }
            // The helper's log must end with a space, the base directory without its trailing '/',
            // and a newline.
            Assert.EndsWith(" " + AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "\n", File.ReadAllText(log));
        }
        finally
        {
            File.Delete(log);
        }
    }

    [Fact]
    public async Task OfferNeedsNewerVersionAndMatchingHash()
    {
        OfficialUpdateProcess update = new OfficialUpdateProcess(LaunchOptions.Parse(new string[0], AppDomain.CurrentDomain.BaseDirectory));
        Offer("1.0.0", new string('0', 64));
        // Version 1.0.0 is not newer, so Check returns null.
        Assert.Null(await update.Check());
        Offer("99.0.1", new string('0', 64));
        UpdateOffer offer = await update.Check();
        // Version 99.0.1 is newer but its 64-zero hash cannot match; Check still returns an offer,
        // with AutomaticError set.
        Assert.NotNull(offer.AutomaticError);
        long received = 0;
        // Prepare downloads the whole file, as shown by the last progress callback reporting the
        // full length, and then throws. The updates folder is left with no files afterwards.
        await Assert.ThrowsAnyAsync<Exception>(() => update.Prepare(offer.Version, (done, total) => received = done));
        Assert.Equal(new FileInfo(installer).Length, received);
        Assert.Empty(Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JianDeng", "updates")));
    }
}
