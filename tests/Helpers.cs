using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

static class Helpers
{
    internal static string TempFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "jd-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    internal static string Output(string name)
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
    }

    /// <summary>Starts one of the built programs under mono and waits for it.</summary>
    internal static Process Run(string exe, params string[] args)
    {
        Process process = Start(exe, args);
        process.StandardInput.Close();
        Assert(process.WaitForExit(60000), exe + " did not exit");
        return process;
    }

    internal static Process Start(string exe, params string[] args)
    {
        return Process.Start(StartInfo(exe, args));
    }

    internal static ProcessStartInfo StartInfo(string exe, params string[] args)
    {
        return new ProcessStartInfo("mono", "\"" + Output(exe) + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
    }

    internal static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    static readonly System.Collections.Concurrent.BlockingCollection<Action> uiWork = new System.Collections.Concurrent.BlockingCollection<Action>();

    /// <summary>
    /// Queues a body for the one STA thread that every window of the tests runs on, as a Forms
    /// program's Main would: Mono's Forms synchronization context stays bound to the first UI thread.
    /// </summary>
    internal static void OnUiThreadAsync(Action body)
    {
        lock (uiWork)
        {
            if (uiThread == null)
            {
                uiThread = new Thread(delegate() { foreach (Action work in uiWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
            }
        }
        uiWork.Add(body);
    }

    static Thread uiThread;

    /// <summary>Runs a body on the UI thread and rethrows its failure.</summary>
    internal static void OnUiThread(Action body)
    {
        Exception failure = null;
        ManualResetEvent finished = new ManualResetEvent(false);
        OnUiThreadAsync(delegate() { try { body(); } catch (Exception error) { failure = error; } finally { finished.Set(); } });
        Assert(finished.WaitOne(120000), "UI thread did not finish");
        if (failure != null) throw new Exception("UI thread failed", failure);
    }

    /// <summary>Polls on the UI thread until the condition holds, then runs the action once.</summary>
    internal static void Until(Func<bool> condition, Action then, int timeout = 60000)
    {
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        Stopwatch clock = Stopwatch.StartNew();
        timer.Tick += delegate
        {
            if (!condition() && clock.ElapsedMilliseconds < timeout) return;
            timer.Stop();
            then();
        };
        timer.Start();
    }

    static void Assert(bool condition, string message)
    {
        if (!condition) throw new Exception(message);
    }
}
