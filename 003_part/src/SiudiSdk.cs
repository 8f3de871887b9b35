/*
 * The SIUDI SDK's native library, one entry point for each ISiudiSdk member. Handles are
 * native-sized, booleans are 32-bit ints, and names are borrowed C strings that the SDK keeps.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Every member only forwards, with no check of its own, so a false return, an invalid handle or a
/// null name reaches SiudiSession unchanged, and LastError is read through this class after the
/// call that failed.
/// </summary>
internal sealed class SiudiSdk : ISiudiSdk {
    /// <summary>
    /// The name has no extension, so on Windows the runtime appends .dll when it loads the library.
    /// </summary>
    const string Library = "SiudiSdk";
    [DllImport(Library)] static extern void SiudiInit();
    [DllImport(Library)] static extern void SiudiDeinit();
    [DllImport(Library)] static extern bool SiudiEnumerate();
    [DllImport(Library)] static extern nuint SiudiCount();
    [DllImport(Library)] static extern nuint SiudiDevice(nuint index);
    [DllImport(Library)] static extern bool SiudiOpen(nuint device);
    [DllImport(Library)] static extern void SiudiClose(nuint device);
    [DllImport(Library)] static extern nuint SiudiProtocol(nuint device);
    /// <summary>
    /// This is declared as IntPtr rather than string because a string return would make the
    /// marshaler free the SDK's buffer after copying it.
    /// </summary>
    [DllImport(Library)] static extern IntPtr SiudiName(nuint device, int kind);
    [DllImport(Library)] static extern nuint SiudiSerial(nuint device);
    [DllImport(Library)] static extern nuint SiudiUniverseCount(nuint device);
    [DllImport(Library)] static extern nuint SiudiUniverse(nuint device, nuint index);
    [DllImport(Library)] static extern nuint SiudiFeatures(nuint universe);
    [DllImport(Library)] static extern nuint SiudiLiveChannels(nuint universe);
    [DllImport(Library)] static extern bool SiudiConfigure(nuint universe);
    [DllImport(Library)] static extern bool SiudiSend(nuint universe, byte[] data, nuint length);
    [DllImport(Library)] static extern nuint SiudiLastError();

    public void Init() { SiudiInit(); }
    public void Deinit() { SiudiDeinit(); }
    public bool Enumerate() { return SiudiEnumerate(); }
    public nuint Count() { return SiudiCount(); }
    public nuint Device(nuint index) { return SiudiDevice(index); }
    public bool Open(nuint device) { return SiudiOpen(device); }
    public void Close(nuint device) { SiudiClose(device); }
    public nuint Protocol(nuint device) { return SiudiProtocol(device); }
    /// <summary>
    /// PtrToStringAnsi gives null for a zero pointer, so a device without a name comes back as null
    /// and fails SiudiSession's SIUDI7B comparison.
    /// </summary>
    public string Name(nuint device, int kind) { return Marshal.PtrToStringAnsi(SiudiName(device, kind)); }
    public nuint Serial(nuint device) { return SiudiSerial(device); }
    public nuint UniverseCount(nuint device) { return SiudiUniverseCount(device); }
    public nuint Universe(nuint device, nuint index) { return SiudiUniverse(device, index); }
    public nuint Features(nuint universe) { return SiudiFeatures(universe); }
    public nuint LiveChannels(nuint universe) { return SiudiLiveChannels(universe); }
    public bool Configure(nuint universe) { return SiudiConfigure(universe); }
    /// <summary>
    /// The length is the array's own, so the session's buffer, sized to the port's live channels
    /// and capped at 512, decides how many slots go out; for example, a port with 170 live channels
    /// gets a 170-byte array, and 170 is sent.
    /// </summary>
    public bool Send(nuint universe, byte[] data) { return SiudiSend(universe, data, (nuint)data.Length); }
    public nuint LastError() { return SiudiLastError(); }
}
