/*
 * Hosts the lighting console in a window that lives in the tray. The constructor builds the status
 * bar, the update strip and the tray menu, and the Shown event starts the update timer and
 * Initialize. Initialize waits for the local backend, sets up the embedded browser once and loads
 * the service page. Browser events send new-window requests to the system shell or the repair
 * tool, offline driver downloads to a save dialog, and web messages to the update and exit
 * handshakes. Flags such as preparingUpdate, exitBusy and exiting are shared by every handler and
 * rechecked after each await, because a user action may land between steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// All state is plain fields without locks. The Forms timers, button handlers and browser events
/// run on the UI thread, and awaits resume there, which is what makes the boolean guards work.
/// </summary>
internal sealed class DesktopWindow : Form
{
    /// <summary>
    /// Milliseconds between automatic install attempts once an update is prepared. It is used as
    /// the check-timer interval and as the retry delay after a deferred install.
    /// </summary>
    const int AutomaticUpdateInterval = 10000;
    /// <summary>
    /// Keyboard and mouse idle time required before an automatic install. It is checked before
    /// asking the backend, again after that call returns, and once more just before the backend
    /// stops.
    /// </summary>
    const uint RequiredInputIdleMs = 15000;
    readonly LaunchOptions options;
    readonly LocalBackend backend;
    WebView2 view;
    readonly NotifyIcon tray = new NotifyIcon();
    readonly ToolStripMenuItem exitItem;
    readonly Panel statusBar = new Panel();
    readonly Label statusLabel = new Label();
    readonly Button retryButton = new Button();
    readonly Button updateButton = new Button();
    readonly OfficialUpdateProcess officialUpdate;
    readonly System.Windows.Forms.Timer officialUpdateTimer;
    readonly System.Windows.Forms.Timer updateDisplayTimer;
    readonly Panel updateNotice = new Panel();
    readonly Label updateMessage = new Label();
    readonly Button updateAction = new Button();
    readonly Button updateDismiss = new Button();
    readonly ProgressBar updateProgress = new ProgressBar();
    readonly Stopwatch updateDownloadClock = new Stopwatch();
    long updateReceived;
    long updateTotal;
    /// <summary>
    /// Clock seconds at which the received byte count last grew. The gap between this and now
    /// drives the "waiting for network" text once it reaches 5 seconds.
    /// </summary>
    double updateLastBytesAt;
    double updateBytesPerSecond;
    /// <summary>
    /// True once the browser core, injected scripts, settings and handlers are in place. It is
    /// cleared when a crashed view is replaced, so the full setup runs again on the new control.
    /// </summary>
    bool initialized;
    /// <summary>
    /// Keeps Initialize from running twice when the retry button is pressed while it is still
    /// awaiting.
    /// </summary>
    bool starting;
    bool exiting;
    /// <summary>
    /// exitBusy covers an exit attempt in progress and is cleared if the attempt fails. exiting is
    /// set only once the exit has succeeded, which tells OnFormClosing to let the close through.
    /// </summary>
    bool exitBusy;
    bool trayNotice;
    /// <summary>
    /// Set when Windows ends the session. It blocks update checks and further exit attempts, and it
    /// stops the backend from being restarted after a failed exit.
    /// </summary>
    bool endingSession;
    bool pageFailed;
    bool disposed;
    bool checkingUpdate;
    bool preparingUpdate;
    /// <summary>
    /// Set only for a check the user asked for, so only those checks report "already latest" or an
    /// error. It is cleared after every check.
    /// </summary>
    bool manualUpdateRequested;
    string offeredVersion;
    string automaticUpdateError;
    /// <summary>
    /// State string pushed to the page: idle, downloading, ready, waiting, error or installing.
    /// </summary>
    string updateState = "idle";
    /// <summary>
    /// UTC time before which TryAutomaticInstall does nothing.
    /// </summary>
    DateTime nextAutoInstall;
    PreparedUpdate preparedUpdate;
    readonly PageDocumentState document = new PageDocumentState();
    Task backendStartup;
    /// <summary>
    /// Together with exitReply, this ties one prepare-exit request to the page's reply.
    /// CancelPageExit clears both, so late replies are ignored.
    /// </summary>
    string exitRequestId;
    TaskCompletionSource<ExitReply> exitReply;

    internal DesktopWindow(LaunchOptions value)
    {
        options = value;
        backend = new LocalBackend(value);
        // Test launches get their own window title.
        Text = options.IsTest ? "简灯控制台 · 隔离测试" : "简灯控制台";
        Font = new System.Drawing.Font("Microsoft YaHei UI", 9f);
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        System.Drawing.Rectangle work = Screen.PrimaryScreen.WorkingArea;
        // The default size is 1360x900, clamped to the primary working area. For example, a
        // 1280x720 working area gives 1280x720.
        Size = new System.Drawing.Size(Math.Min(1360, work.Width), Math.Min(900, work.Height));
        MinimumSize = new System.Drawing.Size(960, 600);
        string icon = Path.Combine(options.Root, "assets", "简灯灯泡.ico");
        // The icon file is optional; the tray falls back to the system application icon when it is
        // missing.
        if (File.Exists(icon)) Icon = new System.Drawing.Icon(icon);
        BackColor = System.Drawing.Color.FromArgb(24, 32, 29);

        statusBar.Dock = DockStyle.Top;
        statusBar.Height = 42;
        statusBar.BackColor = System.Drawing.Color.FromArgb(52, 48, 34);
        statusLabel.Dock = DockStyle.Fill;
        statusLabel.ForeColor = System.Drawing.Color.FromArgb(246, 219, 163);
        statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        statusLabel.Padding = new Padding(12, 0, 4, 0);
        updateButton.Dock = DockStyle.Right;
        updateButton.Width = 130;
        updateButton.Text = "手动更新后台";
        updateButton.FlatStyle = FlatStyle.Flat;
        updateButton.ForeColor = System.Drawing.Color.White;
        retryButton.Dock = DockStyle.Right;
        retryButton.Width = 76;
        retryButton.Text = "重试";
        retryButton.FlatStyle = FlatStyle.Flat;
        retryButton.ForeColor = System.Drawing.Color.White;
        // Docking is applied from the last-added child backwards. The right-docked retry button,
        // added last, therefore takes the right edge, the update button sits to its left, and the
        // label fills the rest.
        statusBar.Controls.Add(statusLabel);
        statusBar.Controls.Add(updateButton);
        statusBar.Controls.Add(retryButton);

        view = new WebView2();
        view.Dock = DockStyle.Fill;
        view.DefaultBackgroundColor = BackColor;
        Controls.Add(view);
        // For the same reason the status bar, added after the view, is docked on top first and the
        // view fills what is left. The update strip, added later still, sits above both.
        Controls.Add(statusBar);

        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("打开简灯", null, delegate { ShowMain(); });
        menu.Items.Add(new ToolStripSeparator());
        officialUpdate = new OfficialUpdateProcess(options);
        updateNotice.Dock = DockStyle.Top;
        updateNotice.Height = 42;
        updateNotice.BackColor = System.Drawing.Color.FromArgb(48, 62, 46);
        updateNotice.Visible = false;
        Panel text = new Panel();
        text.Dock = DockStyle.Fill;
        text.Padding = new Padding(12, 4, 12, 8);
        updateMessage.Dock = DockStyle.Fill;
        updateMessage.ForeColor = System.Drawing.Color.WhiteSmoke;
        updateMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        updateProgress.Dock = DockStyle.Bottom;
        updateProgress.Height = 12;
        updateProgress.Maximum = 100;
        updateProgress.Style = ProgressBarStyle.Continuous;
        updateProgress.AccessibleName = "官网更新下载进度";
        updateProgress.Visible = false;
        text.Controls.Add(updateMessage);
        text.Controls.Add(updateProgress);
        updateAction.Dock = DockStyle.Right;
        updateAction.Width = 120;
        updateAction.FlatStyle = FlatStyle.Flat;
        updateAction.ForeColor = System.Drawing.Color.WhiteSmoke;
        updateDismiss.Dock = DockStyle.Right;
        updateDismiss.Width = 68;
        updateDismiss.Text = "稍后";
        updateDismiss.FlatStyle = FlatStyle.Flat;
        updateDismiss.ForeColor = System.Drawing.Color.WhiteSmoke;
        updateNotice.Controls.Add(text);
        updateNotice.Controls.Add(updateAction);
        updateNotice.Controls.Add(updateDismiss);
        Controls.Add(updateNotice);
        updateAction.Click += async delegate { await OnUpdateAction(); };
        // "Later" only hides the strip, unless an update is already prepared. In that case it also
        // pushes the next automatic install 15 minutes ahead and reports waiting.
        updateDismiss.Click += delegate
        {
            if (preparedUpdate != null)
            {
                nextAutoInstall = DateTime.UtcNow.AddMinutes(15);
                SetUpdateState("waiting");
            }
            updateNotice.Visible = false;
        };
        officialUpdateTimer = new System.Windows.Forms.Timer();
        // The first check runs 7 seconds after the window is shown. Later intervals are set by the
        // update code: 30 minutes after a successful check, 1 minute after a failure, and
        // AutomaticUpdateInterval once an update is ready.
        officialUpdateTimer.Interval = 7000;
        officialUpdateTimer.Tick += async delegate { await CheckOfficialUpdate(false); };
        updateDisplayTimer = new System.Windows.Forms.Timer();
        updateDisplayTimer.Interval = 1000;
        // Redraws the download line every second, so the stall counter keeps rising while no
        // progress callbacks arrive.
        updateDisplayTimer.Tick += delegate { UpdateDownloadDisplay(); };
        if (officialUpdate.Enabled)
            menu.Items.Add("检查官网更新", null, async delegate { ShowMain(); await CheckOfficialUpdate(true); });
        exitItem = new ToolStripMenuItem("退出简灯");
        // Exiting from the tray installs a prepared update on the way out. If automatic install
        // has recorded an error, it exits without installing.
        exitItem.Click += async delegate { await ExitApplication(string.IsNullOrEmpty(automaticUpdateError) ? preparedUpdate : null); };
        menu.Items.Add(exitItem);
        tray.Icon = Icon == null ? System.Drawing.SystemIcons.Application : Icon;
        tray.Text = "简灯控制台";
        tray.Visible = true;
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += delegate { ShowMain(); };

        retryButton.Click += async delegate { await Initialize(); };
        updateButton.Click += delegate { OpenUpdater(); };
        // The update timer and the first initialization both wait until the form has been shown.
        Shown += async delegate
        {
            if (officialUpdate.Enabled) officialUpdateTimer.Start();
            await Initialize();
        };
    }

    /// <summary>
    /// Brings the window back from the tray: restores the taskbar entry, un-minimises and activates
    /// it. It does nothing once the form is disposed.
    /// </summary>
    internal void ShowMain()
    {
        if (IsDisposed) return;
        ShowInTaskbar = true;
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    /// <summary>
    /// Empty text with visible false hides the bar. The call is ignored after disposal, because
    /// async continuations can still arrive then.
    /// </summary>
    void Status(string text, bool visible)
    {
        if (disposed || IsDisposed) return;
        statusLabel.Text = text;
        statusBar.Visible = visible;
    }

    /// <summary>
    /// Can be called repeatedly: from the Shown event, from the retry button and after a failed
    /// exit. It starts the backend, rebuilds the view after a browser process failure, does the
    /// one-time browser setup, and finally probes the backend identity to decide whether the status
    /// bar can be hidden.
    /// </summary>
    async Task Initialize()
    {
        if (starting || exiting || exitBusy) return;
        starting = true;
        retryButton.Enabled = false;
        Status("正在打开简灯…", true);
        try
        {
            // Queries the installed browser runtime before anything else. The result is discarded,
            // so only an exception from this call matters, and the outer catch shows its message.
            CoreWebView2Environment.GetAvailableBrowserVersionString();
            backendStartup = backend.EnsureReady();
            await backendStartup;
            // The exit flags are rechecked after every await, because the user may start exiting
            // in the meantime.
            if (exitBusy || exiting || disposed) return;
            // After a browser process failure, the old control is thrown away and a fresh one
            // created. initialized is cleared so the full setup below runs again on the new view.
            if (pageFailed)
            {
                Controls.Remove(view);
                view.Dispose();
                view = new WebView2();
                view.Dock = DockStyle.Fill;
                view.DefaultBackgroundColor = BackColor;
                Controls.Add(view);
                // Child order decides docking order, so the replacement is moved from the end of
                // the collection back to index 0, where the first view stood.
                Controls.SetChildIndex(view, 0);
                initialized = false;
                pageFailed = false;
            }
            if (!initialized)
            {
                // The browser profile is kept in its own folder per options.Key under local
                // application data.
                string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JianDeng", "WebView2-Installed-" + options.Key);
                Directory.CreateDirectory(dataFolder);
                CoreWebView2EnvironmentOptions webViewOptions = new CoreWebView2EnvironmentOptions();
                // These flags keep timers and rendering running while the window is hidden or
                // covered, and let media play without a click.
                webViewOptions.AdditionalBrowserArguments = "--disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows --autoplay-policy=no-user-gesture-required";
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, dataFolder, webViewOptions);
                if (exitBusy || exiting || disposed) return;
                await view.EnsureCoreWebView2Async(environment);
                if (exitBusy || exiting || disposed) return;
                // These scripts run before page scripts in every document. They set window flags
                // the page reads; the update flag mirrors whether official updates are enabled,
                // and the repair flag is set only when the repair tool is present.
                await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.jdMa2InstallerLink = true;");
                await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.jdOfficialUpdateAvailable = " + (officialUpdate.Enabled ? "true;" : "false;"));
                if (DriverDownloadPolicy.HasSiudiRepairTool(options)) await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.jdSiudiRepairLaunch = true;");
                if (exitBusy || exiting || disposed) return;
                CoreWebView2Settings settings = view.CoreWebView2.Settings;
                // Turns the view into an app-like surface: no context menu, dev tools, browser
                // shortcuts, status bar, zoom or host objects. Web messages stay enabled as the
                // only channel between the page and this class.
                settings.AreDefaultContextMenusEnabled = false;
                settings.AreDevToolsEnabled = false;
                settings.AreBrowserAcceleratorKeysEnabled = false;
                settings.IsStatusBarEnabled = false;
                settings.IsZoomControlEnabled = false;
                settings.AreHostObjectsAllowed = false;
                settings.IsWebMessageEnabled = true;
                view.CoreWebView2.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs args)
                {
                    // Only the service's own pages may load, and every navigation is cancelled
                    // while an exit attempt is running.
                    if (exitBusy || !options.OwnPage(args.Uri)) args.Cancel = true;
                };
                // Loading events feed the document tracker. If the tracked document is gone, a
                // pending exit request completes as OK, since no page is left to save its work.
                view.CoreWebView2.ContentLoading += delegate(object sender, CoreWebView2ContentLoadingEventArgs args) { document.ContentLoading(args.IsErrorPage); CompleteIfDocumentGone(); };
                view.CoreWebView2.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs args) { document.NavigationCompleted(args.IsSuccess); };
                view.CoreWebView2.NewWindowRequested += OpenExternalPage;
                view.CoreWebView2.DownloadStarting += SaveOfflineDriver;
                view.CoreWebView2.WebMessageReceived += ReceiveMessage;
                view.CoreWebView2.ProcessFailed += delegate(object sender, CoreWebView2ProcessFailedEventArgs args)
                {
                    // Only failures the tracker reports as affecting the document force a rebuild
                    // on the next retry. The message is shown for every failure kind.
                    if (document.ProcessFailed(args.ProcessFailedKind))
                    {
                        pageFailed = true;
                        CompleteIfDocumentGone();
                    }
                    Status("内嵌页面出现问题，请点击重试。后台未被关闭。", true);
                };
                initialized = true;
                view.CoreWebView2.Navigate(options.Url);
            }
            else if (view.CoreWebView2 != null && !options.OwnPage(view.Source == null ? "" : view.Source.AbsoluteUri))
            {
                view.CoreWebView2.Navigate(options.Url);
            }
            try
            {
                // Identity runs on a worker thread so a slow backend does not block the UI. A
                // failure leaves its message in the status bar.
                await Task.Run(delegate { backend.Identity(); });
                if (!exitBusy && !exiting) Status("", false);
            }
            catch (Exception error)
            {
                if (!exitBusy && !exiting) Status(error.Message, true);
            }
        }
        catch (Exception error)
        {
            Status(error.Message, true);
        }
        finally
        {
            starting = false;
            if (!disposed) retryButton.Enabled = true;
        }
    }

    /// <summary>
    /// Every new-window request is marked handled, so no popup window is ever created. The request
    /// either launches the repair tool, opens an account or driver link in the default browser, or
    /// is silently dropped.
    /// </summary>
    void OpenExternalPage(object sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        args.Handled = true;
        if (exitBusy || exiting || disposed) return;
        bool accountLink = false;
        bool repairLink = false;
        try
        {
            // When no originating frame is known, the policies receive a null initiator.
            string initiator = args.OriginalSourceFrameInfo == null ? null : args.OriginalSourceFrameInfo.Source;
            repairLink = DriverDownloadPolicy.CanLaunchSiudiRepair(options, initiator, args.Uri, args.IsUserInitiated);
            if (repairLink)
            {
                if (!DriverDownloadPolicy.HasSiudiRepairTool(options)) throw new Exception("本机修复工具文件不完整，请下载修复工具 ZIP。");
                string command = DriverDownloadPolicy.SiudiRepairCommand(options);
                // The launch-local URL passes -PickLocalKit so the tool asks for a local archive.
                // The plain launch URL starts it with no arguments.
                bool pickLocalKit = args.Uri == options.Url + DriverDownloadPolicy.SiudiRepairLocalLaunchPath;
                // The working directory is set to the tool's own folder.
                Process.Start(new ProcessStartInfo(command) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(command), Arguments = pickLocalKit ? "-PickLocalKit" : "" });
                Status(pickLocalKit ? "已打开 SIUDI7B 修复工具，可选择本机 SDK 压缩包。" : "已打开 SIUDI7B 修复工具，请在命令窗口按回车。", true);
                return;
            }
            accountLink = AccountLinkPolicy.CanOpen(options, initiator, args.Uri, args.IsUserInitiated);
            // Links that neither policy accepts are ignored without any message.
            if (!accountLink && !DriverDownloadPolicy.CanOpen(options, initiator, args.Uri, args.IsUserInitiated)) return;
            Process.Start(new ProcessStartInfo(args.Uri) { UseShellExecute = true });
            Status(accountLink ? "已在系统浏览器打开天籁视听账号登录。" : "已在系统浏览器打开原厂下载入口；需要联网。", true);
        }
        catch (Exception error)
        {
            // The prefix names whichever branch was being handled when the error occurred.
            Status((repairLink ? "无法运行 SIUDI7B 修复工具：" : accountLink ? "无法打开账号登录：" : "无法打开原厂下载入口：") + error.Message, true);
        }
    }

    /// <summary>
    /// Downloads the offline policy does not match keep the browser's default handling. Matched
    /// ones go to a file the user picks, with the title, file name and filter chosen by the request
    /// URL.
    /// </summary>
    void SaveOfflineDriver(object sender, CoreWebView2DownloadStartingEventArgs args)
    {
        if (!DriverDownloadPolicy.Offline(options, args.DownloadOperation.Uri)) return;
        args.Handled = true;
        if (exitBusy || exiting || disposed)
        {
            args.Cancel = true;
            return;
        }
        // The driver zip is the default. The wing and repair URLs switch the name and filter, and
        // the plus URL then overrides all three, so it gets an .exe filter and the exe default
        // extension.
        bool wing = args.DownloadOperation.Uri == options.Url + "api/driver-packages/ma2-onpc-wing/download";
        bool repair = args.DownloadOperation.Uri == options.Url + DriverDownloadPolicy.SiudiRepairDownloadPath;
        string title = wing ? "保存 Mini1 安装程序" : repair ? "保存 SIUDI7B 修复工具" : "保存 FTDI 离线驱动包";
        string name = wing ? "jiandeng-mini1-components-x64-1.0.5.exe" : repair ? "JianDeng-SIUDI7B-Repair.zip" : "ftdi-cdm-2.12.36.4-windows.zip";
        string filter = wing ? "安装程序 (*.exe)|*.exe" : "ZIP 压缩包 (*.zip)|*.zip";
        bool plus = args.DownloadOperation.Uri == options.Url + "api/driver-packages/t0-plus/download";
        if (plus)
        {
            title = "保存 T0 PLUS 驱动安装程序";
            name = "JianDeng-T0-PLUS-WinUSB-x64-1.0.0.3.exe";
            filter = "安装程序 (*.exe)|*.exe";
        }
        // The deferral holds the download start while the modal dialog is open. It is completed in
        // finally on every path, including cancel and error, so the download never stays pending.
        CoreWebView2Deferral deferral = args.GetDeferral();
        try
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = title;
                dialog.FileName = name;
                dialog.Filter = filter;
                dialog.AddExtension = true;
                dialog.DefaultExt = wing || plus ? "exe" : "zip";
                dialog.OverwritePrompt = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    args.Cancel = true;
                    Status("已取消保存驱动包。", true);
                    return;
                }
                // The chosen path becomes the download target, so the browser writes the file
                // there without its own prompt.
                args.ResultFilePath = dialog.FileName;
            }
            CoreWebView2DownloadOperation operation = args.DownloadOperation;
            // Only the completed and interrupted states produce a status message; other states are
            // ignored.
            operation.StateChanged += delegate
            {
                if (operation.State == CoreWebView2DownloadState.Completed) Status(plus ? "T0 PLUS 驱动安装程序已保存，请双击运行。" : wing ? "Mini1 安装程序已保存，请双击运行。" : repair ? "请完整解压 ZIP，再双击 SIUDI7B-Repair.cmd。" : "驱动包已保存。请解压后按说明安装。", true);
                else if (operation.State == CoreWebView2DownloadState.Interrupted) Status("驱动包保存未完成，请重试或修复简灯安装。", true);
            };
            Status(repair ? "正在保存 SIUDI7B 修复工具…" : "正在保存离线驱动包…", true);
        }
        catch (Exception error)
        {
            args.Cancel = true;
            Status("驱动包保存失败：" + error.Message, true);
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>
    /// Starts the manual update helper script with the per-user windowless interpreter and no
    /// visible window. Test mode refuses, and missing files raise an error that is shown in a
    /// message box.
    /// </summary>
    void OpenUpdater()
    {
        if (exitBusy || exiting) return;
        if (options.IsTest)
        {
            MessageBox.Show(this, "隔离模式不启动生产更新助手。请在测试端口重新启动 --offline 服务。", "简灯控制台");
            return;
        }
        try
        {
            string pythonw = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Python\Python312\pythonw.exe");
            string script = Path.Combine(options.Root, "manual_update_gui.py");
            if (!File.Exists(pythonw) || !File.Exists(script)) throw new Exception("找不到手动更新助手，请保留完整程序文件夹。");
            Process.Start(new ProcessStartInfo(pythonw, LocalBackend.Quote(script))
            {
                WorkingDirectory = options.Root,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "简灯控制台");
        }
    }

    /// <summary>
    /// A null or empty action hides the action button. Both buttons stay disabled while a download
    /// runs or an exit is busy. The strip grows from 42 to 56 pixels whenever the progress bar
    /// shows, that is, during a download or once an update is prepared.
    /// </summary>
    void OfferUpdate(string message, string action)
    {
        if (disposed || exiting) return;
        updateMessage.Text = message;
        updateAction.Text = action;
        updateAction.Visible = !string.IsNullOrEmpty(action);
        updateAction.Enabled = !preparingUpdate && !exitBusy;
        updateDismiss.Enabled = !preparingUpdate && !exitBusy;
        updateProgress.Visible = preparingUpdate || preparedUpdate != null;
        updateNotice.Height = preparingUpdate || preparedUpdate != null ? 56 : 42;
        updateNotice.Visible = true;
    }

    /// <summary>
    /// Posts only to the service page, and only once the view exists; in the idle state the version
    /// is sent as null. An InvalidOperationException from posting is swallowed, so a state push
    /// never interrupts the update flow.
    /// </summary>
    void SendUpdateState()
    {
        if (!initialized || disposed || exiting || view.CoreWebView2 == null || !options.OwnPage(view.Source == null ? "" : view.Source.AbsoluteUri)) return;
        try
        {
            view.CoreWebView2.PostWebMessageAsJson(Json.Write(new
            {
                type = "official-update-state",
                status = updateState,
                version = updateState == "idle" ? null : offeredVersion,
                received = updateReceived,
                total = updateTotal
            }));
        }
        catch (InvalidOperationException) { }
    }

    void SetUpdateState(string state)
    {
        updateState = state;
        SendUpdateState();
    }

    /// <summary>
    /// Called by both the timer and the user. While downloading, it only refreshes the display.
    /// With an update prepared, a manual call re-shows the ready notice and a timer tick tries to
    /// install. Otherwise it asks the server, allowing one check at a time.
    /// </summary>
    async Task CheckOfficialUpdate(bool manual)
    {
        if (!officialUpdate.Enabled || exitBusy || exiting || endingSession || disposed) return;
        if (preparingUpdate)
        {
            if (manual) UpdateDownloadDisplay();
            return;
        }
        if (preparedUpdate != null)
        {
            if (manual) OfferReadyUpdate();
            else await TryAutomaticInstall();
            return;
        }
        if (manual)
        {
            manualUpdateRequested = true;
            OfferUpdate("正在检查官网版本…", null);
        }
        // A manual call that arrives during a running check only sets manualUpdateRequested above.
        // The running check then reports its result to the user.
        if (checkingUpdate) return;
        checkingUpdate = true;
        try
        {
            UpdateOffer offer = await officialUpdate.Check();
            if (disposed || exiting || exitBusy) return;
            // After a successful check, checks back off to 30 minutes.
            officialUpdateTimer.Interval = 1800000;
            // True when a version had been offered before this check. It is used to hide a stale
            // notice once the offer disappears.
            bool changed = offeredVersion != null;
            offeredVersion = offer == null ? null : offer.Version;
            // When set, the offer's AutomaticError stops automatic install and switches the ready
            // notice to a manual install button.
            automaticUpdateError = offer == null ? null : offer.AutomaticError;
            if (offer != null)
            {
                // A version that is found is downloaded right away, without asking.
                await DownloadOfficialUpdate(offer.Version);
            }
            else
            {
                SetUpdateState("idle");
                if (manualUpdateRequested) OfferUpdate("当前已是官网最新版本。", null);
                else if (changed) updateNotice.Visible = false;
            }
        }
        catch (Exception error)
        {
            if (!disposed && !exiting)
            {
                // A failed check retries after one minute, and only manual checks show the error.
                officialUpdateTimer.Interval = 60000;
                if (manualUpdateRequested) OfferUpdate(error.Message, null);
            }
        }
        finally
        {
            checkingUpdate = manualUpdateRequested = false;
        }
    }

    /// <summary>
    /// The one action button either exits and installs a prepared update or downloads the offered
    /// version again, depending on which one exists.
    /// </summary>
    async Task OnUpdateAction()
    {
        if (preparingUpdate || exitBusy || exiting || disposed) return;
        if (preparedUpdate != null) await ExitApplication(preparedUpdate);
        else if (offeredVersion != null) await DownloadOfficialUpdate(offeredVersion);
    }

    /// <summary>
    /// When an automatic-install error is stored, the notice shows that error with a manual install
    /// button, and the tray exit text does not promise an install.
    /// Otherwise the state stays waiting if it already is, and becomes ready if not.
    /// </summary>
    void OfferReadyUpdate()
    {
        if (disposed || exiting) return;
        bool automaticFailed = !string.IsNullOrEmpty(automaticUpdateError);
        exitItem.Text = automaticFailed ? "退出简灯" : "退出简灯并安装更新";
        updateProgress.Style = ProgressBarStyle.Continuous;
        updateProgress.Value = 100;
        string state = automaticFailed ? "error" : updateState == "waiting" ? "waiting" : "ready";
        SetUpdateState(state);
        string message = automaticFailed
            ? automaticUpdateError
            : state == "waiting" ? "简灯 " + preparedUpdate.Version + " 已就绪，空闲后会自动安装并重启。" : "简灯 " + preparedUpdate.Version + " 已下载并校验，即将自动安装并重启。";
        OfferUpdate(message, automaticFailed ? "手动安装" : "退出并安装");
    }

    /// <summary>
    /// Runs on timer ticks once an update is prepared, at most one attempt per
    /// AutomaticUpdateInterval. It needs no stored error, 15 s of input idleness, a backend that
    /// reports it is ready, and idleness again after that call. Any failed condition sets waiting
    /// only once, so ticks do not re-post it, and returns.
    /// </summary>
    async Task TryAutomaticInstall()
    {
        if (!string.IsNullOrEmpty(automaticUpdateError) || DateTime.UtcNow < nextAutoInstall) return;
        // The next attempt is pushed ahead before any await, so overlapping ticks skip.
        nextAutoInstall = DateTime.UtcNow.AddMilliseconds(AutomaticUpdateInterval);
        if (!DesktopInputIdle.ForAtLeast(RequiredInputIdleMs))
        {
            if (updateState != "waiting")
            {
                SetUpdateState("waiting");
                OfferReadyUpdate();
            }
            return;
        }
        bool idle;
        // A backend error counts as not idle, so the install is simply postponed.
        try { idle = await backend.AutomaticUpdateReady(); }
        catch (Exception) { idle = false; }
        if (disposed || exiting || exitBusy || endingSession)
        {
            return;
        }
        // Idleness is checked again because the user may have come back during the backend call.
        if (!idle || !DesktopInputIdle.ForAtLeast(RequiredInputIdleMs))
        {
            if (updateState != "waiting")
            {
                SetUpdateState("waiting");
                OfferReadyUpdate();
            }
            return;
        }
        await ExitApplication(preparedUpdate, true);
    }

    /// <summary>
    /// Binary units with one decimal: 1536 gives 1.5 KiB, 3145728 gives 3.0 MiB, and 500 gives 500
    /// B.
    /// </summary>
    static string TransferSize(double bytes)
    {
        if (bytes >= 1048576) return (bytes / 1048576).ToString("0.0") + " MiB";
        if (bytes >= 1024) return (bytes / 1024).ToString("0.0") + " KiB";
        return bytes.ToString("0") + " B";
    }

    /// <summary>
    /// Progress callback passed to Prepare. The rate is updated only when the count grows: new
    /// bytes divided by the seconds since the last growth, with a floor of 0.01 s. For example,
    /// 512000 new bytes arriving 0.5 s after the last growth give 1024000 B/s.
    /// </summary>
    void RecordDownloadProgress(long received, long total)
    {
        double now = updateDownloadClock.Elapsed.TotalSeconds;
        if (received > updateReceived)
        {
            updateBytesPerSecond = (received - updateReceived) / Math.Max(0.01, now - updateLastBytesAt);
            updateLastBytesAt = now;
        }
        updateReceived = received;
        updateTotal = total;
        SendUpdateState();
        UpdateDownloadDisplay();
    }

    /// <summary>
    /// The phase text shows the seconds waited once no bytes have arrived for 5 s, otherwise the
    /// last rate once bytes have arrived, and before that a connecting message. A known total
    /// switches the bar from marquee to percent; 25 MiB of 100 MiB shows 25%.
    /// </summary>
    void UpdateDownloadDisplay()
    {
        if (!preparingUpdate || disposed || exiting) return;
        double idle = updateDownloadClock.Elapsed.TotalSeconds - updateLastBytesAt;
        string phase = idle >= 5 ? "等待网络数据 " + (int)idle + " 秒"
            : updateReceived > 0 ? TransferSize(updateBytesPerSecond) + "/s"
            : "正在连接官网";
        string message = "简灯 " + offeredVersion + " · " + phase;
        if (updateTotal > 0)
        {
            // 100 * received is computed in long before the division, and the result is truncated.
            int percent = (int)(100 * updateReceived / updateTotal);
            updateProgress.Style = ProgressBarStyle.Continuous;
            updateProgress.Value = percent;
            message = "简灯 " + offeredVersion + " · " + percent + "% · " + TransferSize(updateReceived) + " / " + TransferSize(updateTotal) + " · " + phase;
        }
        OfferUpdate(message, null);
    }

    /// <summary>
    /// Resets the progress figures and shows a marquee until a total is known, then awaits Prepare
    /// with RecordDownloadProgress as the progress sink. On success, the first automatic install
    /// attempt is set 15 s later, and the check timer drops to AutomaticUpdateInterval so its ticks
    /// drive TryAutomaticInstall.
    /// </summary>
    async Task DownloadOfficialUpdate(string version)
    {
        if (preparingUpdate || exitBusy || exiting || disposed) return;
        preparingUpdate = true;
        updateReceived = updateTotal = 0;
        updateLastBytesAt = updateBytesPerSecond = 0;
        updateDownloadClock.Restart();
        updateProgress.Value = 0;
        updateProgress.Style = ProgressBarStyle.Marquee;
        SetUpdateState("downloading");
        OfferUpdate("发现简灯 " + version + "，正在连接官网。", null);
        updateDisplayTimer.Start();
        try
        {
            // preparedUpdate is assigned only when Prepare succeeds.
            preparedUpdate = await officialUpdate.Prepare(version, RecordDownloadProgress);
        }
        catch (Exception error)
        {
            if (!disposed && !exiting)
            {
                // preparingUpdate is cleared before OfferUpdate so that the re-download button
                // comes up enabled; finally clears it on every path.
                preparingUpdate = false;
                officialUpdateTimer.Interval = 60000;
                SetUpdateState("error");
                OfferUpdate(error.Message, "重新下载");
            }
            return;
        }
        finally
        {
            preparingUpdate = false;
            updateDownloadClock.Stop();
            if (!disposed) updateDisplayTimer.Stop();
        }
        nextAutoInstall = DateTime.UtcNow.AddMilliseconds(15000);
        officialUpdateTimer.Interval = AutomaticUpdateInterval;
        OfferReadyUpdate();
    }

    /// <summary>
    /// An event handler, so it is async void; the catch-all keeps malformed JSON or any failure
    /// from leaving the handler. Messages from other origins are ignored. Update check and state
    /// requests are handled first; anything else must be an exit-ready reply carrying the current
    /// request id.
    /// </summary>
    async void ReceiveMessage(object sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (!options.OwnPage(args.Source)) return;
        try
        {
            Dictionary<string, object> message = Json.Read(args.WebMessageAsJson);
            if (OfficialUpdateRequest.CanCheck(options, args.Source, message))
            {
                await CheckOfficialUpdate(true);
                return;
            }
            if (OfficialUpdateRequest.CanReadState(options, args.Source, message))
            {
                SendUpdateState();
                return;
            }
            if (exitReply == null || string.IsNullOrEmpty(exitRequestId)) return;
            if (Json.String(message, "type") != "exit-ready" || Json.String(message, "requestId") != exitRequestId) return;
            exitReply.TrySetResult(new ExitReply
            {
                Ok = Json.True(message, "ok"),
                Deferred = Json.True(message, "deferred"),
                Error = Json.String(message, "error")
            });
        }
        catch { }
    }

    /// <summary>
    /// Asks the page to finish its work. It is skipped when no live document exists; otherwise it
    /// posts prepare-exit with a fresh id and waits up to 30 seconds. A deferred refusal during an
    /// automatic install becomes UpdateDeferredException so the caller reschedules. Any other
    /// refusal, or the timeout, throws with a message.
    /// </summary>
    async Task PreparePageExit(bool automatic)
    {
        if (!document.Alive) return;
        if (!initialized || view.CoreWebView2 == null) throw new Exception("无法连接仍在使用的页面，请恢复页面后重试退出。");
        exitRequestId = Guid.NewGuid().ToString("N");
        // RunContinuationsAsynchronously keeps the exit code that awaits this task from running
        // inline inside ReceiveMessage's TrySetResult call.
        exitReply = new TaskCompletionSource<ExitReply>(TaskCreationOptions.RunContinuationsAsynchronously);
        view.CoreWebView2.PostWebMessageAsJson(Json.Write(new { type = "prepare-exit", requestId = exitRequestId, automatic }));
        Task completed = await Task.WhenAny(exitReply.Task, Task.Delay(30000));
        if (completed != exitReply.Task) throw new Exception("页面未在 30 秒内完成保存，已取消退出。请先保存未完成的录制或更新页面。");
        ExitReply reply = await exitReply.Task;
        if (!reply.Ok && automatic && reply.Deferred) throw new UpdateDeferredException(reply.Error);
        if (!reply.Ok) throw new Exception(string.IsNullOrEmpty(reply.Error) ? "页面尚有未完成的任务，已取消退出。" : reply.Error);
    }

    /// <summary>
    /// TrySetResult returns false instead of throwing if the page's reply already completed the
    /// task.
    /// </summary>
    void CompleteIfDocumentGone()
    {
        if (!document.Alive && exitReply != null) exitReply.TrySetResult(new ExitReply { Ok = true });
    }

    /// <summary>
    /// Tells the page that the pending exit is cancelled, ignoring any posting error. It then drops
    /// the request id, so ReceiveMessage discards late replies.
    /// </summary>
    void CancelPageExit()
    {
        try
        {
            if (initialized && view.CoreWebView2 != null)
                view.CoreWebView2.PostWebMessageAsJson(Json.Write(new { type = "cancel-exit", requestId = exitRequestId }));
        }
        catch { }
        exitReply = null;
        exitRequestId = null;
    }

    internal Task ExitApplication()
    {
        return ExitApplication(null);
    }

    /// <summary>
    /// The single exit path, holding exitBusy for the whole attempt. ShutdownPolicy.Exit receives
    /// the startup task, a liveness probe, the page handshake, a final step that stages the update
    /// and stops the backend, and the value 65000. Only after it returns is the updater started and
    /// the form closed.
    /// </summary>
    async Task ExitApplication(PreparedUpdate installAfterExit, bool automatic = false)
    {
        if (exitBusy || exiting || endingSession) return;
        exitBusy = true;
        exitItem.Enabled = false;
        if (!automatic)
        {
            ShowMain();
            Status("正在保存页面任务并准备退出…", true);
        }
        if (installAfterExit != null) SetUpdateState("installing");
        ProcessStartInfo runner = null;
        bool backendStopped = false;
        bool restart = false;
        try
        {
            await ShutdownPolicy.Exit(
                backendStartup,
                delegate
                {
                    // If the document is already gone, any pending browser load is stopped. The
                    // probe returns whether a live page still needs the handshake.
                    if (!document.Alive)
                    {
                        try
                        {
                            if (view.CoreWebView2 != null) view.CoreWebView2.Stop();
                        }
                        catch { }
                    }
                    return document.Alive;
                },
                delegate { return PreparePageExit(automatic); },
                async delegate
                {
                    // Staging happens before the backend stops. The second argument is true when
                    // no automatic error is stored.
                    if (installAfterExit != null) runner = await officialUpdate.Stage(installAfterExit, string.IsNullOrEmpty(automaticUpdateError));
                    // An automatic install is deferred if the session is ending or the user
                    // touched the input during the earlier steps.
                    if (automatic && (endingSession || !DesktopInputIdle.ForAtLeast(RequiredInputIdleMs))) throw new UpdateDeferredException("简灯正在使用，空闲后继续更新。");
                    if (!automatic) Status("正在正常关闭后台并释放 USB；保留最后灯光值…", true);
                    await backend.Stop(automatic);
                    // Records that the backend went down, so a later failure restarts it.
                    backendStopped = true;
                },
                65000);
            if (runner != null)
            {
                // The updater's process handle is disposed at once; only a null result from
                // Process.Start counts as a failure.
                using (Process updater = Process.Start(runner))
                {
                    if (updater == null) throw new Exception("未能启动更新程序。");
                }
            }
            // exiting is set just before Close, so OnFormClosing lets the close go through instead
            // of hiding to the tray.
            exiting = true;
            tray.Visible = false;
            Close();
        }
        catch (Exception error)
        {
            CancelPageExit();
            exitBusy = false;
            // The backend is restarted only if this attempt stopped it and Windows is not ending
            // the session.
            restart = backendStopped && !endingSession;
            if (automatic)
            {
                // Deferrals and a backend 409 reply only postpone the automatic install by one
                // interval. Other errors are stored in automaticUpdateError, which stops further
                // automatic attempts and offers manual install.
                if (error is UpdateDeferredException || error is BackendHttpException backendError && backendError.Status == 409)
                {
                    nextAutoInstall = DateTime.UtcNow.AddMilliseconds(AutomaticUpdateInterval);
                    SetUpdateState("waiting");
                }
                else automaticUpdateError = "自动更新暂未完成：" + error.Message;
                OfferReadyUpdate();
            }
            else
            {
                // A failed manual exit restores the ready notice if an update was being installed,
                // shows the window and puts the error in both the status bar and a message box.
                if (installAfterExit != null) OfferReadyUpdate();
                ShowMain();
                Status("未退出：" + error.Message, true);
                MessageBox.Show(this, error.Message, "简灯尚未退出", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }
        finally
        {
            exitBusy = false;
            if (!IsDisposed) exitItem.Enabled = true;
        }
        // Initialize runs only after finally has cleared exitBusy, because Initialize returns at
        // once while exitBusy is set.
        if (restart) await Initialize();
    }

    /// <summary>
    /// On Windows shutdown, the backend is stopped best-effort and the close is allowed. Any other
    /// close not started by a successful exit is cancelled; when no exit is busy the window hides
    /// to the tray, and the balloon tip shows once per run.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs args)
    {
        if (args.CloseReason == CloseReason.WindowsShutDown)
        {
            endingSession = true;
            backend.BestEffortStop();
        }
        if (!exiting && !endingSession)
        {
            args.Cancel = true;
            if (!exitBusy)
            {
                Hide();
                ShowInTaskbar = false;
                if (!trayNotice)
                {
                    trayNotice = true;
                    tray.ShowBalloonTip(2500, "简灯仍在运行", "双击托盘灯泡可重新打开；右键选择“退出简灯”可正常关闭。", ToolTipIcon.Info);
                }
            }
        }
        base.OnFormClosing(args);
    }

    /// <summary>
    /// Answers query-end-session with 1, allowing the logoff or shutdown without waiting for the
    /// page. On end-session with a nonzero wParam, it marks endingSession and stops the backend
    /// before the base handling runs.
    /// </summary>
    protected override void WndProc(ref Message message)
    {
        const int WM_QUERYENDSESSION = 0x0011;
        const int WM_ENDSESSION = 0x0016;
        if (message.Msg == WM_QUERYENDSESSION)
        {
            message.Result = new IntPtr(1);
            return;
        }
        if (message.Msg == WM_ENDSESSION && message.WParam != IntPtr.Zero)
        {
            endingSession = true;
            backend.BestEffortStop();
        }
        base.WndProc(ref message);
    }

    /// <summary>
    /// Runs once. disposed is set first so that async callbacks resuming later return early. It
    /// then disposes both timers, hides and disposes the tray icon, and disposes the current view,
    /// which may be a replacement.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposed)
        {
            disposed = true;
            if (officialUpdateTimer != null) officialUpdateTimer.Dispose();
            if (updateDisplayTimer != null) updateDisplayTimer.Dispose();
            if (tray != null)
            {
                tray.Visible = false;
                tray.Dispose();
            }
            if (view != null) view.Dispose();
        }
        base.Dispose(disposing);
    }
}
