using System;

/// <summary>
/// A refused or failed SIUDI step. Code is the stable error name the worker reports; SdkError is the
/// SDK's LastError, read before any Deinit could reset it; Details carries diagnostics.
/// </summary>
internal sealed class SiudiFailure : Exception {
    internal readonly string Code;
    internal readonly ulong SdkError;
    internal readonly string Details;
    internal SiudiFailure(string code, string message, ulong sdkError = 0, string details = null) : base(message) { Code = code; SdkError = sdkError; Details = details; }
}
