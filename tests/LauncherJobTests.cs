/*
 * End-to-end tests that run the launcher through LauncherSession against a real backend process.
 * Each test uses its own port and a fresh temp data directory in offline mode. The window, browser
 * and backend all react asynchronously, so the tests act by simulated link and status-bar clicks
 * and then wait on status text, page address or recorded dialog captions. Disposing each session
 * asks a still-running instance to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class LauncherJobTests
{
    /// <summary>
    /// Builds the launch arguments: the given port, a new empty temp data directory from
    /// Helpers.TempFolder, and the offline switch. Each test below passes a different port.
    /// </summary>
    static string[] TestRun(int port)
    {
        return new[] { "--port", port.ToString(), "--data-dir", Helpers.TempFolder(), "--offline" };
    }

    [Fact]
    public void WindowStartsBackendAndExitStopsIt()
    {
        using (LauncherSession session = new LauncherSession(TestRun(40101)))
        {
            session.Loaded("");
            LauncherSession.Wait(() => session.Status == "", "status bar hidden");
            Process backend = session.Backend();
            // The test relies on a file named busy in the data directory to make ExitApplication
            // refuse. It then expects the refusal dialog, a status starting with the refusal text,
            // and both Main and the backend still running.
            File.WriteAllText(Path.Combine(session.Options.DataDirectory, "busy"), "");
            session.Ui(() => session.Window.ExitApplication());
            LauncherSession.Wait(() => session.Dialogs.Contains("简灯尚未退出"), "refusal");
            Assert.StartsWith("未退出：页面正在录制", session.Status);
            // Ended(0) samples the end event without waiting, so this asserts that Main has not
            // returned at this moment.
            Assert.False(backend.HasExited || session.Ended(0));
            File.Delete(Path.Combine(session.Options.DataDirectory, "busy"));
            // Once busy is removed, an exit request sent by the options' key must return 0. Main
            // must then end with exit code 0, and the backend must stop within five seconds.
            Assert.Equal(0, InstanceCommands.RequestExit(session.Options.Key));
            Assert.True(session.Ended());
            Assert.Equal(0, session.ExitCode);
            Assert.True(backend.WaitForExit(5000));
        }
    }

    [Fact]
    public async System.Threading.Tasks.Task NoBrowserLeavesReadyBackendWithoutWindow()
    {
        // With --no-browser, Main returns on this thread without opening any form and leaves the
        // backend running. A new LocalBackend built from the same arguments then reads api/state,
        // stops the backend and confirms that nothing listens any more.
        string[] args = TestRun(40102).Concat(new[] { "--no-browser" }).ToArray();
        Assert.Equal(0, LauncherSession.Main(args));
        Assert.Empty(Application.OpenForms);
        LocalBackend backend = new LocalBackend(LaunchOptions.Parse(args, AppDomain.CurrentDomain.BaseDirectory));
        Assert.True(backend.Request("api/state", "GET", null, null, 3000).ContainsKey("fixtures"));
        await backend.Stop();
        Assert.True(backend.NoListener());
    }

    [Fact]
    public void LinksReachShellOnlyWhenPoliciesAllow()
    {
        using (LauncherSession session = new LauncherSession(TestRun(40103)))
        {
            session.Loaded("");
            session.Click("账号登录");
            LauncherSession.Wait(() => session.Status.Contains("账号登录"), "account link");
            session.Click("驱动下载");
            session.Loaded("drivers.html");
            // Clears the status label so the later wait can only match text set by the clicks that
            // follow, not text left by the account link.
            session.Ui(() => { Helpers.Field<Label>(session.Window, "statusLabel").Text = ""; return 0; });
            // The repair-tool link is clicked first and the driver page link second. The resulting
            // status must name the driver page and never the repair tool, so the first click must
            // not reach the shell.
            session.Click("运行 SIUDI7B 修复工具");
            session.Click("https://ftdichip.com/drivers/vcp-drivers/");
            LauncherSession.Wait(() => session.Status.Contains("原厂下载入口"), "official page");
            Assert.DoesNotContain("SIUDI7B", session.Status);
            // ClickStatusButton returns false for a hidden button, so this asserts that the
            // manual-update button is shown. Clicking it must then produce a dialog whose caption
            // contains 简灯控制台.
            Assert.True(session.ClickStatusButton("手动更新后台"));
            LauncherSession.Wait(() => session.Dialogs.Contains("简灯控制台"), "updater refusal");
        }
    }

    [Fact]
    public void OfflineDriverSavedWhereDialogPoints()
    {
        using (LauncherSession session = new LauncherSession(TestRun(40104)))
        {
            // Seeds a package file named after the link text clicked below. SavePath makes the
            // session's dialog watcher answer the save dialog with that file, whose content must
            // equal the seeded text.
            Directory.CreateDirectory(Path.Combine(session.Options.DataDirectory, "driver-packages"));
            File.WriteAllText(Path.Combine(session.Options.DataDirectory, "driver-packages", "ftdi-cdm"), "driver zip");
            session.SavePath = Path.Combine(Helpers.TempFolder(), "saved.zip");
            session.Loaded("");
            session.Click("驱动下载");
            session.Loaded("drivers.html");
            session.Click("ftdi-cdm");
            LauncherSession.Wait(() => session.Status == "驱动包已保存。请解压后按说明安装。", "saved");
            Assert.Equal("driver zip", File.ReadAllText(session.SavePath));
        }
    }

    [Fact]
    public void RetryAfterBrowserFailureShowsNewPageBelowStatusBar()
    {
        using (LauncherSession session = new LauncherSession(TestRun(40105)))
        {
            session.Loaded("");
            LauncherSession.Wait(() => session.Status == "", "status bar hidden");
            // Keeps the current view so the wait below can tell when the retry has replaced it
            // with a new instance.
            WebView2 failed = session.Field<WebView2>("view");
            // The stand-in has no browser process, so the test raises its failure as the runtime would.
            session.Ui(() => { Helpers.Field<EventHandler<CoreWebView2ProcessFailedEventArgs>>(failed.CoreWebView2, "ProcessFailed")(failed.CoreWebView2, new CoreWebView2ProcessFailedEventArgs()); return 0; });
            // After the raised failure, the retry button must be visible in the status bar, and
            // clicking it must create a fresh WebView2.
            Assert.True(session.ClickStatusButton("重试"));
            LauncherSession.Wait(() => session.Field<WebView2>("view") != failed, "new view");
            session.Loaded("");
            session.Click("账号登录");
            LauncherSession.Wait(() => session.Status.Contains("账号登录"), "account link");
            // The new view must start exactly at the status bar's bottom edge, so the visible bar
            // does not cover the page.
            Assert.Equal(session.Field<Panel>("statusBar").Bottom, session.Field<WebView2>("view").Top);
        }
    }
}
