/*
 * Exercises the session and the worker's JSON protocol against a simulated SDK that counts its
 * calls, so each case can assert which native steps ran. Run executes the cases in order and turns
 * the first failed Check or unexpected exception into exit code 1. A new fake is built for every
 * scenario so its counters start at zero. Failure expects one SiudiFailure code and returns it so
 * a case can inspect SdkError or Details. TestMultipleOutputs covers discovery and addressing
 * across several DMX ports, including ports that are skipped or rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal static class SiudiWorkerTests {
    static int checks;
    /// <summary>
    /// Counts only passed conditions; the total is printed on success.
    /// </summary>
    static void Check(bool condition, string reason) { if (!condition) throw new Exception(reason); checks++; }
    /// <summary>
    /// Any exception other than SiudiFailure propagates to Run's catch; returning normally without
    /// throwing is itself a failure.
    /// </summary>
    static SiudiFailure Failure(Action action, string code) {
        try { action(); } catch (SiudiFailure error) { Check(error.Code == code, "Wrong error: " + error.Code); return error; }
        throw new Exception("Expected failure: " + code);
    }
    internal static int Run() {
        try {
            // Handles are 64-bit, so a 32-bit process would fail the handle checks below.
            Check(UIntPtr.Size == 8, "Worker must be x64.");
            // Both the 32-bit and 64-bit all-ones values count as invalid handles.
            Check(SiudiSession.Invalid(new UIntPtr(uint.MaxValue)) && SiudiSession.Invalid(new UIntPtr(ulong.MaxValue)), "Both invalid sentinels.");
            // Zero is a usable handle, and so is a value whose low 32 bits are all zero.
            Check(!SiudiSession.Invalid(UIntPtr.Zero) && !SiudiSession.Invalid(new UIntPtr(1UL << 32)), "Valid zero / 64 bit handles.");
            FakeSiudiSdk sdk = new FakeSiudiSdk();
            using (SiudiSession session = new SiudiSession(sdk)) {
                Dictionary<string, object> first = session.Open();
                Check((int)first["output_channels"] == 512, "Live channels.");
                // A second Open must reuse the open device rather than reopen it, hence Opens
                // stays 1.
                session.Open();
                Check(sdk.Opens == 1 && sdk.Configures == 0 && sdk.Sends == 0, "Open never configures or sends.");
                byte[] bytes = new byte[512]; bytes[511] = 255;
                // The first Send configures the output; the repeated Send must not configure it
                // again.
                session.Send(bytes, 1); session.Send(bytes, 1);
                Check(sdk.Configures == 1 && sdk.Sends == 2 && sdk.Sent.Length == 512 && sdk.Sent[511] == 255, "Configure once / all slots.");
                // Close must not send an all-zero frame; Sends stays at 2.
                session.Close(); Check(sdk.Closes == 1 && sdk.Deinitializes == 1 && sdk.Sends == 2, "Close no blackout.");
            }
            sdk = new FakeSiudiSdk { DeviceCount = 2 };
            using (SiudiSession session = new SiudiSession(sdk)) {
                // With two devices present, Open refuses to pick one.
                Failure(() => session.Open(), "siudi_ambiguous");
                Check(sdk.Opens == 0, "No arbitrary open.");
            }
            sdk = new FakeSiudiSdk { DeviceCount = 0 };
            using (SiudiSession session = new SiudiSession(sdk)) Failure(() => session.Open(), "siudi_not_found");
            sdk = new FakeSiudiSdk { Type = "SIUDI7B OTHER" };
            using (SiudiSession session = new SiudiSession(sdk)) {
                SiudiFailure error = Failure(() => session.Open(), "siudi_wrong_device");
                // A wrong device type must still close the device it opened and carry diagnostic
                // details.
                Check(error.Details != null && sdk.Closes == 1 && sdk.Configures == 0, "Wrong identity diagnostic + cleanup.");
            }
            sdk = new FakeSiudiSdk { Live = 0 };
            using (SiudiSession session = new SiudiSession(sdk)) Failure(() => session.Open(), "siudi_no_live_channels");
            sdk = new FakeSiudiSdk { FeatureBits = 2 };
            using (SiudiSession session = new SiudiSession(sdk)) Failure(() => session.Open(), "siudi_output_unsupported");
            sdk = new FakeSiudiSdk { DeviceHandle = uint.MaxValue };
            using (SiudiSession session = new SiudiSession(sdk)) {
                SiudiFailure error = Failure(() => session.Open(), "siudi_invalid_handle");
                // The SDK error must be read before deinitialisation, which could reset it.
                Check(error.SdkError == 14, "Capture SDK error before deinit.");
            }
            sdk = new FakeSiudiSdk { UniverseHandle = ulong.MaxValue };
            using (SiudiSession session = new SiudiSession(sdk)) Failure(() => session.Open(), "siudi_invalid_universe");
            sdk = new FakeSiudiSdk { Live = 128 };
            using (SiudiSession session = new SiudiSession(sdk)) {
                session.Open();
                // Channel 129 (index 128) is beyond the 128 live channels, so a nonzero value
                // there is rejected before anything is configured.
                byte[] frame = new byte[512]; frame[128] = 1;
                Failure(() => session.Send(frame, 1), "siudi_channel_limit");
                Check(sdk.Configures == 0 && sdk.Sends == 0, "Reject high nonzero before output.");
                // Zeros beyond the limit are accepted; only the first 128 bytes reach the SDK.
                frame[128] = 0; frame[127] = 80; session.Send(frame, 1);
                Check(sdk.Sent.Length == 128 && sdk.Sent[127] == 80, "Respect live channel limit.");
            }
            TestMultipleOutputs();
            sdk = new FakeSiudiSdk { ConfigureResult = false };
            using (SiudiSession session = new SiudiSession(sdk)) {
                session.Open();
                SiudiFailure error = Failure(() => session.Send(new byte[512], 1), "siudi_configure_failed");
                Check(error.SdkError == 14 && sdk.Sends == 0 && sdk.Closes == 1, "Configure failure closed.");
            }
            sdk = new FakeSiudiSdk { SendResult = false };
            using (SiudiSession session = new SiudiSession(sdk)) {
                session.Open();
                SiudiFailure error = Failure(() => session.Send(new byte[512], 1), "siudi_send_failed");
                Check(error.SdkError == 14 && sdk.Closes == 1, "Send failure closes.");
            }
            sdk = new FakeSiudiSdk();
            using (SiudiSession session = new SiudiSession(sdk)) {
                session.Probe(); Check(sdk.Opens == 1 && sdk.Closes == 1 && sdk.Configures == 0 && sdk.Sends == 0, "Probe no output.");
            }
            sdk = new FakeSiudiSdk();
            using (SiudiSession session = new SiudiSession(sdk)) {
                object id;
                // A levels array of 512 nulls is a bad frame; it must fail before the SDK is
                // opened.
                Dictionary<string, object> request = new Dictionary<string, object> { { "id", 1 }, { "command", "send" }, { "levels", new object[512] } };
                Failure(() => WorkerProtocol.Execute(session, request, out id), "siudi_invalid_frame");
                // A non-numeric id makes the request invalid.
                request["id"] = true;
                Failure(() => WorkerProtocol.Execute(session, request, out id), "siudi_invalid_request");
                Check(sdk.Opens == 0 && sdk.Sends == 0, "Invalid requests cannot touch SDK.");
            }
            // The line is longer than the read bound, so ReadLine reports truncation and must
            // consume the rest of it.
            bool truncated; StringReader reader = new StringReader(new string('x', 8202) + "\nnext\n");
            WorkerProtocol.ReadLine(reader, out truncated); Check(truncated, "Oversize bounded.");
            Check(WorkerProtocol.ReadLine(reader, out truncated) == "next" && !truncated, "Oversize line drained.");
            Console.WriteLine("SiudiWorker self-test PASS: " + checks + " checks; fake SDK only.");
            return 0;
        } catch (Exception error) { Console.Error.WriteLine("Self-test failed: " + error.Message); return 1; }
    }

    /// <summary>
    /// Ports are numbered from 1, and each port maps to its own SDK universe handle.
    /// </summary>
    static void TestMultipleOutputs() {
        // One handle is above 32 bits, to show handles are not narrowed.
        FakeSiudiSdk sdk = new FakeSiudiSdk { UniverseTotal = 3, PortHandles = new ulong[] { 8, 47, 1UL << 32 } };
        using (SiudiSession session = new SiudiSession(sdk)) {
            Dictionary<string, object> opened = session.Open();
            Dictionary<string, int> sizes = (Dictionary<string, int>)opened["output_universes"];
            // Three full ports give 3 × 512 = 1536 output channels.
            Check((int)opened["output_channels"] == 1536 && (ulong)opened["live_channels"] == 1536 && sizes.Count == 3 && sizes["1"] == 512 && sizes["2"] == 512 && sizes["3"] == 512, "Three SDK outputs exposed.");
            Check(sdk.Configures == 0 && sdk.Sends == 0, "Multi-port discovery has no output side effects.");
            // Sending to ports 3, 2, 1 in that order makes the configured handles appear as 1<<32,
            // 47, 8. Port u's last byte is 10·u.
            for (int u = 3; u >= 1; u--) { byte[] bytes = new byte[512]; bytes[511] = (byte)(10 * u); session.Send(bytes, u); }
            // A repeat send to port 2 adds a fourth Send but no fourth Configure.
            session.Send(new byte[512], 2);
            Check(System.Linq.Enumerable.SequenceEqual(sdk.ConfiguredPorts, new ulong[] { 1UL << 32, 47, 8 }) && sdk.Sends == 4, "Configure only the requested handle and only once.");
            Check(sdk.SentByPort[8][511] == 10 && sdk.SentByPort[47][511] == 0 && sdk.SentByPort[1UL << 32][511] == 30, "Each DMX port uses its SDK handle.");
            session.Close(); Check(sdk.Sends == 4 && sdk.Closes == 1, "Multi-port close sends no blackout.");
        }
        // Port 1 lacks output support (feature 2), and port 2 has no live channels. Port 3 has 128
        // live channels and port 4 has 512. Port 5 reports 1024 live channels but is capped at
        // 512.
        sdk = new FakeSiudiSdk {
            UniverseTotal = 5,
            PortFeatures = new ulong[] { 2, 1, 3, 1, 1 },
            PortLiveChannels = new ulong[] { ulong.MaxValue, 0, 128, 512, 1024 }
        };
        using (SiudiSession session = new SiudiSession(sdk)) {
            Dictionary<string, object> opened = session.Open();
            Dictionary<string, int> sizes = (Dictionary<string, int>)opened["output_universes"];
            // Output channels are 128 + 512 + 512 = 1152. Live channels sum the raw counts of the
            // output-capable ports: 0 + 128 + 512 + 1024 = 1664. The reported index 2 and features
            // 3 belong to port 3, the first usable one.
            Check((int)opened["universe_index"] == 2 && (ulong)opened["features"] == 3 && sizes.Count == 3 && sizes["3"] == 128 && sizes["4"] == 512 && sizes["5"] == 512 && (int)opened["output_channels"] == 1152 && (ulong)opened["live_channels"] == 1664, "Input-only and unlicensed indices stay unavailable.");
            // Both unusable ports fail with the same code, and nothing is configured.
            Failure(() => session.Send(new byte[512], 1), "siudi_output_unsupported");
            Failure(() => session.Send(new byte[512], 2), "siudi_output_unsupported");
            byte[] frame = new byte[512]; frame[128] = 7;
            Failure(() => session.Send(frame, 3), "siudi_channel_limit");
            Check(sdk.Configures == 0 && sdk.Sends == 0, "Invalid port or value leaves outputs untouched.");
            frame[128] = 0; frame[127] = 10;
            // Levels are ints, the form a JSON client sends.
            Dictionary<string, object> request = new Dictionary<string, object> { { "id", 2 }, { "command", "send" }, { "universe", 3 }, { "levels", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(frame, value => (int)value)) } };
            // The response goes through a serialize/deserialize round trip, so the checks see it
            // as a client would.
            Dictionary<string, object> response = (Dictionary<string, object>)WorkerProtocol.Json.DeserializeObject(WorkerProtocol.Json.Serialize(WorkerProtocol.Execute(session, request, out object id)));
            // SentByPort is keyed by the handle the fake gives port 3; only its 128 channels are
            // sent.
            Check((int)id == 2 && (int)response["universe"] == 3 && (int)response["channels"] == 128 && sdk.SentByPort[2].Length == 128 && sdk.SentByPort[2][127] == 10, "JSON request and acknowledgement preserve partial port identity.");
            // A boolean universe and port 33 are both invalid requests.
            request["universe"] = true; Failure(() => WorkerProtocol.Execute(session, request, out _), "siudi_invalid_request");
            request["universe"] = 33; Failure(() => WorkerProtocol.Execute(session, request, out _), "siudi_invalid_request");
        }
        sdk = new FakeSiudiSdk { UniverseTotal = 33 };
        using (SiudiSession session = new SiudiSession(sdk)) {
            Dictionary<string, object> opened = session.Open();
            Dictionary<string, int> sizes = (Dictionary<string, int>)opened["output_universes"];
            // Thirty-three SDK universes are reported, but only 32 are exposed: 32 × 512 = 16384
            // channels.
            Check((ulong)opened["universe_count"] == 33 && sizes.Count == 32 && (int)opened["output_channels"] == 16384, "Discovery is bounded to supported DMX port numbers.");
        }
        // Two ports sharing one handle fail Open, and the device is closed.
        sdk = new FakeSiudiSdk { UniverseTotal = 2, PortHandles = new ulong[] { 7, 7 } };
        using (SiudiSession session = new SiudiSession(sdk)) {
            Failure(() => session.Open(), "siudi_invalid_universe");
            Check(sdk.Sends == 0 && sdk.Configures == 0 && sdk.Closes == 1, "Reject duplicate SDK output handles.");
        }
    }
}
