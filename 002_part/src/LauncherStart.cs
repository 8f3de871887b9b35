/*
 * The launcher's start: parses the arguments against the exe's own folder, then either signals a
 * running instance to exit, starts the backend without a window, or runs the desktop window and
 * exits it when the instance's named exit event is set. Also holds the small types that the other
 * files share: the loopback probe's result and the desktop's input idle time.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal enum LoopbackReachability { Refused, Reachable, Unknown }

internal static class DesktopInputIdle {
    [StructLayout(LayoutKind.Sequential)]
    struct LastInputInfo { internal uint Size; internal uint Time; }

    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LastInputInfo info);

    /// <summary>
    /// True when keyboard and mouse have been idle for at least the given time. The subtraction is
    /// unsigned, so the tick count's wrap is harmless; a failed call counts as not idle.
    /// </summary>
    internal static bool ForAtLeast(uint milliseconds) {
        LastInputInfo info = new LastInputInfo { Size = (uint)Marshal.SizeOf(typeof(LastInputInfo)) };
        if (!GetLastInputInfo(ref info)) return false;
        return unchecked((uint)Environment.TickCount - info.Time) >= milliseconds;
    }
}

internal static class Launcher {
    /// <summary>
    /// Only the windowed start shows a message box; --request-exit and --no-browser report failure
    /// through exit code 1 alone.
    /// </summary>
    [STAThread]
    static int Main(string[] args) {
        bool windowed = Array.IndexOf(args, "--request-exit") < 0 && Array.IndexOf(args, "--no-browser") < 0;
        try {
            LaunchOptions options = LaunchOptions.Parse(args, AppDomain.CurrentDomain.BaseDirectory);
            if (options.RequestExit) return InstanceCommands.RequestExit(options.Key);
            if (options.NoBrowser) {
                new LocalBackend(options).EnsureReady().GetAwaiter().GetResult();
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (EventWaitHandle exit = new EventWaitHandle(false, EventResetMode.AutoReset, InstanceCommands.ExitEventName(options.Key)))
            using (DesktopWindow window = new DesktopWindow(options)) {
                RegisteredWaitHandle listener = null;
                // Registered once the window exists on screen, so the exit request can be handed to
                // its UI thread; a request made earlier stays set until then.
                window.Shown += delegate {
                    listener = ThreadPool.RegisterWaitForSingleObject(exit, delegate { window.BeginInvoke((MethodInvoker)delegate { window.ExitApplication(); }); }, null, Timeout.Infinite, false);
                };
                Application.Run(window);
                if (listener != null) listener.Unregister(null);
            }
            return 0;
        } catch (Exception exception) {
            if (windowed) MessageBox.Show(exception.Message, "简灯控制台", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 1;
        }
    }
}
