/*
 * The worker's JSON-lines protocol. ReadLine bounds a request line and drains the rest of an
 * over-long one. Execute validates the whole request (id, command, universe, levels) before it
 * touches the session, then runs open, probe, send or close and returns the response object.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

internal static class WorkerProtocol {
    const int MaxLine = 8192;
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    /// <summary>
    /// Returns null at the end of input. A line longer than MaxLine characters comes back cut, with
    /// truncated set, and the rest of it is consumed so the next call starts on the next line.
    /// </summary>
    internal static string ReadLine(TextReader reader, out bool truncated) {
        StringBuilder line = new StringBuilder();
        truncated = false;
        int next;
        while ((next = reader.Read()) != -1 && next != '\n') {
            if (line.Length < MaxLine) line.Append((char)next); else truncated = true;
        }
        if (next == -1 && line.Length == 0) return null;
        return line.ToString().TrimEnd('\r');
    }

    static SiudiFailure Invalid(string message) { return new SiudiFailure("siudi_invalid_request", message); }

    /// <summary>
    /// Accepts only an integral JSON number; a boolean or fractional value gives null.
    /// </summary>
    static long? Integer(object value) {
        if (value is int) return (int)value;
        if (value is long) return (long)value;
        return null;
    }

    internal static object Execute(SiudiSession session, Dictionary<string, object> request, out object id) {
        id = null;
        object value;
        if (!request.TryGetValue("id", out value) || Integer(value) == null) throw Invalid("The request id must be an integer.");
        id = value;
        string command = request.TryGetValue("command", out value) ? value as string : null;
        if (command != "open" && command != "probe" && command != "send" && command != "close") throw Invalid("Unknown command.");
        int universe = 1;
        if (request.TryGetValue("universe", out value)) {
            long? number = Integer(value);
            if (number == null || number < 1 || number > 32) throw Invalid("The universe must be a DMX port from 1 to 32.");
            universe = (int)number;
        }
        byte[] frame = null;
        if (command == "send") {
            IList levels = request.TryGetValue("levels", out value) ? value as IList : null;
            if (levels == null || levels.Count != 512) throw new SiudiFailure("siudi_invalid_frame", "levels must hold 512 values.");
            frame = new byte[512];
            for (int i = 0; i < 512; i++) {
                long? level = Integer(levels[i]);
                if (level == null || level < 0 || level > 255) throw new SiudiFailure("siudi_invalid_frame", "Level " + (i + 1) + " must be an integer from 0 to 255.");
                frame[i] = (byte)level;
            }
        }
        Dictionary<string, object> response = new Dictionary<string, object> { { "id", id }, { "ok", true } };
        if (command == "open" || command == "probe") {
            foreach (KeyValuePair<string, object> item in command == "open" ? session.Open() : session.Probe()) response[item.Key] = item.Value;
        } else if (command == "send") {
            response["universe"] = universe;
            response["channels"] = session.Send(frame, universe);
        } else {
            session.Close();
        }
        return response;
    }
}
