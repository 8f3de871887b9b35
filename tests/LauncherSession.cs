/*
 * A harness that runs the launcher's non-public Main on the shared UI thread from Helpers while
 * test-thread code observes and drives the window. Every read or click goes through Window.Invoke,
 * so nothing touches controls off the UI thread. The constructor blocks until the window's handle
 * exists and only then starts the dialog watcher, which runs until Main returns. Ended waits for
 * that return, and Dispose forces it when a test leaves the instance running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Runs the launcher's Main on its own UI thread, as the exe would, and drives its window from the
/// test thread. Message boxes are closed and recorded by caption; a save dialog is answered with
/// SavePath.
/// </summary>
sealed class LauncherSession : IDisposable
{
    internal readonly LaunchOptions Options;
    internal DesktopWindow Window;
    internal int ExitCode = -1;
    internal string SavePath;
    internal readonly List<string> Dialogs = new List<string>();
    readonly ManualResetEvent ended = new ManualResetEvent(false);
    volatile bool done;

    internal static int Main(params string[] args)
    {
        // Calls the non-public static Launcher.Main through reflection and unboxes its int result.
        // Reflection wraps anything Main throws in TargetInvocationException.
        return (int)typeof(Launcher).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
    }

    internal LauncherSession(params string[] args)
    {
        Options = LaunchOptions.Parse(args, AppDomain.CurrentDomain.BaseDirectory);
        // Main is queued on the UI thread, so the constructor goes on while Main runs. done and
        // ended are set only after Main returns.
        Helpers.OnUiThreadAsync(delegate() { ExitCode = Main(args); done = true; ended.Set(); });
        // Waits up to 40 s for the first open DesktopWindow to have a handle, because Ui calls
        // Window.Invoke, which needs one.
        Wait(() => (Window = Application.OpenForms.OfType<DesktopWindow>().FirstOrDefault()) != null && Window.IsHandleCreated, "window");
        // Started only once Window is set, since each pass calls Ui.
        new Thread(CloseDialogs) { IsBackground = true }.Start();
    }

    void CloseDialogs()
    {
        // Polls every 200 ms until Main returns. An exception from one pass is swallowed so that
        // the next pass still runs.
        while (!done)
        {
            Thread.Sleep(200);
            try
            {
                Ui(delegate
                {
                    // Copies the form list first because closing a form changes
                    // Application.OpenForms during the loop.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (form is DesktopWindow || !form.Visible) continue;
                        Button save = All(form).OfType<Button>().FirstOrDefault(button => button.Text == "Save");
                        // A form with a Save button is answered as a save dialog only while
                        // SavePath is set. Otherwise it is recorded and closed like a message box.
                        if (save != null && SavePath != null)
                        {
                            // Mono's save dialog: the file name box is the plain combo box that is not the type filter.
                            All(form).OfType<ComboBox>().First(box => box.GetType() == typeof(ComboBox) && !box.Text.Contains("(*.")).Text = SavePath;
                            save.PerformClick();
                        }
                        else
                        {
                            // The caption is recorded before closing, so tests can wait on
                            // Dialogs.Contains.
                            Dialogs.Add(form.Text);
                            form.Close();
                        }
                    }
                    return 0;
                });
            }
            catch (Exception) { }
        }
    }

    static IEnumerable<Control> All(Control parent)
    {
        // Yields every descendant depth-first, each child before its own children, so links and
        // dialog fields are found at any nesting depth.
        return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
    }

    internal T Ui<T>(Func<T> body)
    {
        // Invoke runs the body on the UI thread and blocks until it ends; the result comes back as
        // object and is cast to T.
        return (T)Window.Invoke(body);
    }

    internal T Field<T>(string name)
    {
        return Ui(() => Helpers.Field<T>(Window, name));
    }

    internal string Status
    {
        // A hidden status bar reads as an empty string whatever text the label still holds, which
        // is why tests compare with "".
        get { return Ui(() => Helpers.Field<Panel>(Window, "statusBar").Visible ? Helpers.Field<Label>(Window, "statusLabel").Text : ""); }
    }

    internal string Page
    {
        // Null until the view has a source; otherwise the absolute URI that Loaded compares with
        // Options.Url plus the page.
        get { return Ui(() => { Uri source = Helpers.Field<Microsoft.Web.WebView2.WinForms.WebView2>(Window, "view").Source; return source == null ? null : source.AbsoluteUri; }); }
    }

    internal static void Wait(Func<bool> condition, string what, int timeout = 40000)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!condition())
        {
            // The condition is always tried once, then about every 100 ms, until more than the
            // timeout has passed.
            if (clock.ElapsedMilliseconds > timeout) throw new TimeoutException("Waiting for " + what);
            Thread.Sleep(100);
        }
    }

    /// <summary>Clicks the shown page's link with this text, as a user would.</summary>
    internal void Click(string text)
    {
        Ui(delegate
        {
            LinkLabel link = All(Window).OfType<LinkLabel>().First(label => label.Text == text);
            // Calls the protected OnLinkClicked with the label's first link, which raises
            // LinkClicked as a mouse click would. First throws if no label has exactly this text.
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
            return 0;
        });
    }

    /// <summary>Clicks the status bar's button with this text, as a user would; false when it is not shown.</summary>
    internal bool ClickStatusButton(string text)
    {
        return Ui(delegate
        {
            // First throws when no status-bar button has this text; a button that exists but is
            // hidden returns false without a click.
            Button button = Helpers.Field<Panel>(Window, "statusBar").Controls.OfType<Button>().First(control => control.Text == text);
            if (!button.Visible) return false;
            button.PerformClick();
            return true;
        });
    }

    internal void Loaded(string page)
    {
        // A page counts as loaded only when the view's address matches and the private document
        // state still reports Alive.
        Wait(() => Page == Options.Url + page && Helpers.Field<PageDocumentState>(Window, "document").Alive, page);
    }

    internal bool Ended(int timeout = 40000)
    {
        return ended.WaitOne(timeout);
    }

    internal Process Backend()
    {
        // Reads desktop-control.json from the data directory, checks it against this session's
        // port, and returns the process for its recorded pid.
        return Process.GetProcessById(ControlIdentity.Parse(File.ReadAllText(Path.Combine(Options.DataDirectory, "desktop-control.json")), Options.Port).Pid);
    }

    public void Dispose()
    {
        // When Main is still running, this removes the busy file that makes exit refuse. It then
        // sends an exit request for this key and waits up to 40 s for Main to return.
        if (Ended(0)) return;
        File.Delete(Path.Combine(Options.DataDirectory, "busy"));
        InstanceCommands.RequestExit(Options.Key);
        Ended();
    }
}
