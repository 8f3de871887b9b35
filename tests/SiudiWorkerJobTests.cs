/*
 * Tests the Siudi worker at three levels. First, its built-in self test. Second, the worker
 * executable, driven over standard input and output with one JSON object per line. Third,
 * WorkerProtocol.Execute, called directly against a FakeSiudiSdk. The process test sets
 * SIUDI_STUB_PORTS and SIUDI_STUB_FRAMES, then checks both the JSON answers and the frames file
 * the worker writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class SiudiWorkerJobTests
{
    [Fact]
    public void BuiltInSelfTestPasses()
    {
        Assert.Equal(0, SiudiWorkerTests.Run());
    }

    [Fact]
    public void WorkerDrivesDeviceOverJsonLines()
    {
        string frames = Path.Combine(Helpers.TempFolder(), "frames.txt");
        System.Diagnostics.ProcessStartInfo start = Helpers.StartInfo("SiudiWorker.exe");
        start.EnvironmentVariables["SIUDI_STUB_PORTS"] = "2";
        start.EnvironmentVariables["SIUDI_STUB_FRAMES"] = frames;
        using (System.Diagnostics.Process worker = System.Diagnostics.Process.Start(start))
        {
            // The levels count 0 to 255 twice, giving 512 values that each fit in a byte; the
            // frames file writes each one as two hex digits, e.g. 255 becomes "ff".
            string levels = string.Join(",", Enumerable.Range(0, 512).Select(i => (i % 256).ToString()));
            worker.StandardInput.WriteLine("{\"id\":1,\"command\":\"open\"}");
            worker.StandardInput.WriteLine("{\"id\":2,\"command\":\"send\",\"universe\":2,\"levels\":[" + levels + "]}");
            // Request 3 is cut off mid-object. The worker answers it with ok false and
            // siudi_invalid_request and goes on to request 4, so five answers come back.
            worker.StandardInput.WriteLine("{\"id\":3,\"command\":");
            // Request 4 gives no universe, and its answer reports universe 1.
            worker.StandardInput.WriteLine("{\"id\":4,\"command\":\"send\",\"levels\":[" + string.Join(",", Enumerable.Repeat("9", 512)) + "]}");
            worker.StandardInput.WriteLine("{\"id\":5,\"command\":\"close\"}");
            // Closing standard input ends the requests, so ReadLine returns null after the last
            // answer and the loop stops.
            worker.StandardInput.Close();
            List<Dictionary<string, object>> answers = new List<Dictionary<string, object>>();
            string line;
            while ((line = worker.StandardOutput.ReadLine()) != null) answers.Add((Dictionary<string, object>)WorkerProtocol.Json.DeserializeObject(line));
            Assert.True(worker.WaitForExit(30000));
            Assert.Equal(0, worker.ExitCode);
            Assert.Equal(5, answers.Count);
            // With SIUDI_STUB_PORTS set to 2, open reports 1024 output channels.
            Assert.Equal(1024, answers[0]["output_channels"]);
            Assert.Equal(2, answers[1]["universe"]);
            Assert.Equal(512, answers[1]["channels"]);
            Assert.Equal(false, answers[2]["ok"]);
            Assert.Equal("siudi_invalid_request", ((Dictionary<string, object>)answers[2]["error"])["code"]);
            Assert.Equal(1, answers[3]["universe"]);
            Assert.Equal(new object[] { 5, true }, new[] { answers[4]["id"], answers[4]["ok"] });
        }
        // Only the two valid sends produce frame lines: the universe number, a space, then 1024
        // hex digits.
        string[] received = File.ReadAllLines(frames);
        Assert.Equal(2, received.Length);
        Assert.Equal("2 " + string.Concat(Enumerable.Range(0, 512).Select(i => (i % 256).ToString("x2"))), received[0]);
        Assert.Equal("1 " + string.Concat(Enumerable.Repeat("09", 512)), received[1]);
    }

    [Fact]
    public void RequestsRefusedBeforeTheSdk()
    {
        FakeSiudiSdk sdk = new FakeSiudiSdk();
        using (SiudiSession session = new SiudiSession(sdk))
        {
            object id;
            Dictionary<string, object> request = new Dictionary<string, object> { { "id", 7 }, { "command", "reset" } };
            // Each refusal throws SiudiFailure carrying a code. An unknown command, a level of 256
            // and a 511-entry frame are all rejected, and Opens stays 0, so the fake SDK is never
            // opened.
            Assert.Equal("siudi_invalid_request", Assert.Throws<SiudiFailure>(() => WorkerProtocol.Execute(session, request, out id)).Code);
            request["command"] = "send";
            request["levels"] = Enumerable.Repeat(256, 512).ToArray();
            Assert.Equal("siudi_invalid_frame", Assert.Throws<SiudiFailure>(() => WorkerProtocol.Execute(session, request, out id)).Code);
            request["levels"] = new int[511];
            Assert.Equal("siudi_invalid_frame", Assert.Throws<SiudiFailure>(() => WorkerProtocol.Execute(session, request, out id)).Code);
            Assert.Equal(0, sdk.Opens);
        }
        bool truncated;
        // Empty input makes ReadLine return null.
        Assert.Null(WorkerProtocol.ReadLine(new StringReader(""), out truncated));
        Assert.Equal(1, Helpers.Run("SiudiWorker.exe", "--probe").ExitCode);
    }
}
