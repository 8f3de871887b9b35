/*
 * The worker's start. --self-test runs the built-in self-test. With no argument it answers one JSON
 * line on standard output for each request line on standard input, and closes the session at the
 * end of input. Any other argument exits 1.
 */
using System;
using System.Collections.Generic;

internal static class SiudiWorker {
    static int Main(string[] args) {
        if (args.Length == 1 && args[0] == "--self-test") return SiudiWorkerTests.Run();
        if (args.Length != 0) return 1;
        using (SiudiSession session = new SiudiSession(new SiudiSdk())) {
            string line; bool truncated;
            while ((line = WorkerProtocol.ReadLine(Console.In, out truncated)) != null) {
                object id = null, response;
                try {
                    Dictionary<string, object> request = null;
                    try { if (!truncated) request = WorkerProtocol.Json.DeserializeObject(line) as Dictionary<string, object>; } catch (ArgumentException) { }
                    if (request == null) throw new SiudiFailure("siudi_invalid_request", truncated ? "The request line is too long." : "The request is not a JSON object.");
                    response = WorkerProtocol.Execute(session, request, out id);
                } catch (SiudiFailure error) {
                    response = new Dictionary<string, object> { { "id", id }, { "ok", false }, { "error", new Dictionary<string, object> { { "code", error.Code }, { "message", error.Message }, { "sdk_error", error.SdkError }, { "details", error.Details } } } };
                }
                Console.Out.WriteLine(WorkerProtocol.Json.Serialize(response));
                Console.Out.Flush();
            }
        }
        return 0;
    }
}
