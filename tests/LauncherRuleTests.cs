/*
 * Unit tests that call the launcher's rules directly, without a window or backend. They cover
 * option parsing and the instance key, link and update policies, control-file and error parsing,
 * shutdown ordering, quoting, socket error classes and page document state. The shared Test
 * options use port 40000 and a relative data directory resolved against the test output folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Xunit;

public class LauncherRuleTests
{
    static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Parsed once and shared by the tests below; the policy tests append page paths to its Url.
    /// </summary>
    static readonly LaunchOptions Test = LaunchOptions.Parse(new[] { "--port", "40000", "--data-dir", "test", "--offline" }, Root);

    [Fact]
    public void ParseRefusesBadInputAndKeepsKeyStable()
    {
        // Each of these must throw. Port 0 and 65536 lie just outside the accepted range, x is not
        // a number, --offline before --port is refused, and --data-dir with no value is refused.
        foreach (string[] args in new[] { new[] { "--port", "0" }, new[] { "--port", "65536" }, new[] { "--port", "x" }, new[] { "--offline", "--port", "40000" }, new[] { "--data-dir" } })
            Assert.ThrowsAny<Exception>(() => LaunchOptions.Parse(args, Root));
        Assert.Equal(Path.Combine(Root, "test"), Test.DataDirectory);
        Assert.True(Test.IsTest);
        Assert.False(LaunchOptions.Parse(new string[0], Root).IsTest);
        // The key must stay the same when the data directory differs only in letter case or the
        // root lacks a trailing slash. A different port without --offline must give a different
        // key.
        string[] same = { "--port", "40000", "--data-dir", Test.DataDirectory.ToUpperInvariant(), "--offline" };
        Assert.Equal(Test.Key, LaunchOptions.Parse(same, Root.TrimEnd('/')).Key);
        Assert.NotEqual(Test.Key, LaunchOptions.Parse(new[] { "--port", "40001", "--data-dir", "test" }, Root).Key);
    }

    [Fact]
    public void PoliciesNeedExactSourceTargetAndGesture()
    {
        string drivers = Test.Url + "drivers.html", ftdi = "https://ftdichip.com/drivers/vcp-drivers/";
        // Driver links open only from the drivers page, only to the exact target string (dropping
        // its trailing slash fails), and only with a user gesture. The same target is refused from
        // the root page.
        Assert.True(DriverDownloadPolicy.CanOpen(Test, drivers, ftdi, true));
        Assert.False(DriverDownloadPolicy.CanOpen(Test, drivers, ftdi.TrimEnd('/'), true));
        Assert.False(DriverDownloadPolicy.CanOpen(Test, drivers, ftdi, false));
        Assert.False(DriverDownloadPolicy.CanOpen(Test, Test.Url, ftdi, true));
        Assert.True(DriverDownloadPolicy.CanOpen(Test, Test.Url + "#preferences", DriverDownloadPolicy.T0PlusDriverUrl, true));
        // Offline download matching is exact: adding even a ?x query makes the same path fail.
        Assert.True(DriverDownloadPolicy.Offline(Test, Test.Url + "api/driver-packages/t0-plus/download"));
        Assert.False(DriverDownloadPolicy.Offline(Test, Test.Url + "api/driver-packages/t0-plus/download?x"));
        // Account links are accepted from index.html even with a fragment, but not from the
        // drivers page. A page on port 40001 cannot open this backend's desktop account start URL.
        Assert.True(AccountLinkPolicy.CanOpen(Test, Test.Url + "index.html#x", "https://vendor.example/?account=password", true));
        Assert.False(AccountLinkPolicy.CanOpen(Test, drivers, "https://vendor.example/?account=password", true));
        Assert.False(AccountLinkPolicy.CanOpen(Test, "http://127.0.0.1:40001/", Test.Url + "api/account/desktop/start", true));
        // An update-check message must carry exactly the type key; one extra key such as x makes
        // CanCheck refuse it.
        Assert.True(OfficialUpdateRequest.CanCheck(Test, Test.Url, new Dictionary<string, object> { { "type", OfficialUpdateRequest.Type } }));
        Assert.False(OfficialUpdateRequest.CanCheck(Test, Test.Url, new Dictionary<string, object> { { "type", OfficialUpdateRequest.Type }, { "x", 1 } }));
    }

    [Fact]
    public void ControlFileAndErrorEnvelopeParsing()
    {
        // A valid control file holds version 1, a 64-character token, a boot id, pid 7 and port
        // 40000. Parsing also checks the port. Replacing aaa with aa turns 21 of the 64 a's into
        // 42, leaving a 43-character token that must be rejected, as must a JSON array.
        string file = "{\"version\":1,\"token\":\"" + new string('a', 64) + "\",\"boot_id\":\"b\",\"pid\":7,\"port\":40000}";
        Assert.Equal(7, ControlIdentity.Parse(file, 40000).Pid);
        Assert.ThrowsAny<Exception>(() => ControlIdentity.Parse(file, 40001));
        Assert.ThrowsAny<Exception>(() => ControlIdentity.Parse(file.Replace("aaa", "aa"), 40000));
        Assert.ThrowsAny<Exception>(() => ControlIdentity.Parse("[]", 40000));
        // A JSON error envelope yields its status, code and message. A non-JSON 409 body gives no
        // code and a fixed busy-backend message, and an empty 500 body gives a message containing
        // 500.
        BackendHttpException error = BackendHttpException.FromResponse(403, "{\"error\":{\"code\":\"forbidden\",\"message\":\"no\"}}");
        Assert.Equal(new object[] { 403, "forbidden", "no" }, new object[] { error.Status, error.Code, error.Message });
        error = BackendHttpException.FromResponse(409, "<html>");
        Assert.Null(error.Code);
        Assert.Equal("后台正在处理任务，请等待完成后再退出。", error.Message);
        Assert.Contains("500", BackendHttpException.FromResponse(500, "").Message);
    }

    [Fact]
    public void StopSkipsOrRethrowsByWhatIsLeft()
    {
        bool stopped = false;
        // With the second and third arguments returning true and false, the stop action is never
        // run; with both true, Stop throws.
        ShutdownPolicy.Stop(() => stopped = true, () => true, () => false);
        Assert.False(stopped);
        Assert.ThrowsAny<Exception>(() => ShutdownPolicy.Stop(() => { }, () => true, () => true));
        int probes = 0;
        // probes++ > 0 is false on its first call and true on any later one. In that case the
        // exception from the stop action does not escape, while with both predicates false the
        // original InvalidOperationException is rethrown unchanged.
        ShutdownPolicy.Stop(() => throw new Exception("gone"), () => probes++ > 0, () => false);
        Assert.Throws<InvalidOperationException>(() => ShutdownPolicy.Stop(() => throw new InvalidOperationException(), () => false, () => false));
    }

    [Fact]
    public async Task ExitSavesBeforeStopAndWaitsForStartup()
    {
        List<string> steps = new List<string>();
        // The startup task faults, yet Exit does not throw and still runs save and then stop, in
        // that order.
        await ShutdownPolicy.Exit(Task.Run(() => throw new Exception("failed start")), () => true, async () => steps.Add("save"), async () => steps.Add("stop"));
        Assert.Equal(new[] { "save", "stop" }, steps);
        // With a startup task that never completes and a 50 ms limit, Exit throws and never runs
        // the stop action, so steps stays at two.
        await Assert.ThrowsAnyAsync<Exception>(() => ShutdownPolicy.Exit(new TaskCompletionSource<bool>().Task, () => false, null, async () => steps.Add("late"), 50));
        Assert.Equal(2, steps.Count);
    }

    [Fact]
    public void QuoteProbeAndDocumentState()
    {
        // Quote wraps the value in double quotes and doubles a backslash that would precede the
        // closing quote. A backslash before an embedded quote becomes three backslashes plus the
        // escaped quote, so a\"b turns into "a\\\"b".
        Assert.Equal("\"C:\\a b\\\\\"", LocalBackend.Quote("C:\\a b\\"));
        Assert.Equal("\"a\\\\\\\"b\"", LocalBackend.Quote("a\\\"b"));
        // Only a refused connection is classed as Refused; a timeout stays Unknown.
        Assert.Equal(LoopbackReachability.Refused, LoopbackProbe.Classify(SocketError.ConnectionRefused));
        Assert.Equal(LoopbackReachability.Unknown, LoopbackProbe.Classify(SocketError.TimedOut));
        PageDocumentState document = new PageDocumentState();
        // A failed navigation after a successful one leaves the document alive, and so does a GPU
        // process exit, for which ProcessFailed returns false. A render process exit returns true
        // and marks the document dead, and later content loading, even with true, does not revive
        // it.
        document.NavigationCompleted(true);
        document.NavigationCompleted(false);
        Assert.True(document.Alive);
        Assert.False(document.ProcessFailed(CoreWebView2ProcessFailedKind.GpuProcessExited));
        Assert.True(document.Alive);
        Assert.True(document.ProcessFailed(CoreWebView2ProcessFailedKind.RenderProcessExited));
        Assert.False(document.Alive);
        document.ContentLoading(false);
        document.ContentLoading(true);
        Assert.False(document.Alive);
    }
}
