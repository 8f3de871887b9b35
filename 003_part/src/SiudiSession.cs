/*
 * One SIUDI7B device over an ISiudiSdk. Open initialises the SDK, requires exactly one device of the
 * right type, and discovers up to 32 DMX ports: a port needs output support (feature bit 1), a
 * valid, unique universe handle and live channels, capped at 512. Send checks the frame against the
 * port's live channels before any output, configures each port's handle once and sends only the
 * live slots. Any failure reads the SDK error first, then closes the device and deinitialises.
 */
using System;
using System.Collections.Generic;

internal sealed class SiudiSession : IDisposable {
    const int MaxPorts = 32;
    const int MaxChannels = 512;
    const ulong OutputFeature = 1;
    readonly ISiudiSdk sdk;
    bool initialized;
    bool deviceOpen;
    nuint device;
    Dictionary<string, object> info;
    readonly Dictionary<int, nuint> portHandles = new Dictionary<int, nuint>();
    readonly Dictionary<int, int> portChannels = new Dictionary<int, int>();
    readonly HashSet<ulong> configured = new HashSet<ulong>();

    internal SiudiSession(ISiudiSdk value) { sdk = value; }

    /// <summary>
    /// Both the 32-bit and the 64-bit all-ones values are the SDK's invalid handle; zero is valid.
    /// </summary>
    internal static bool Invalid(nuint handle) { return (ulong)handle == uint.MaxValue || (ulong)handle == ulong.MaxValue; }

    /// <summary>
    /// Reads LastError, then closes and deinitialises, and returns the failure for the caller to throw.
    /// </summary>
    SiudiFailure Fail(string code, string message, string details = null) {
        ulong error = (ulong)sdk.LastError();
        Close();
        return new SiudiFailure(code, message, error, details);
    }

    internal Dictionary<string, object> Open() {
        if (info != null) return info;
        sdk.Init(); initialized = true;
        if (!sdk.Enumerate()) throw Fail("siudi_enumerate_failed", "SIUDI devices could not be enumerated.");
        ulong count = (ulong)sdk.Count();
        if (count == 0) throw Fail("siudi_not_found", "No SIUDI device found.");
        if (count > 1) throw Fail("siudi_ambiguous", "More than one SIUDI device is connected; connect only one.");
        nuint handle = sdk.Device(0);
        if (Invalid(handle)) throw Fail("siudi_invalid_handle", "The SDK returned an invalid device handle.");
        if (!sdk.Open(handle)) throw Fail("siudi_open_failed", "The SIUDI device could not be opened.");
        device = handle; deviceOpen = true;
        string type = sdk.Name(device, 0);
        if (type != "SIUDI7B") throw Fail("siudi_wrong_device", "The connected device is not a SIUDI7B.", "name=" + type + "; protocol=" + (ulong)sdk.Protocol(device) + "; serial=" + (ulong)sdk.Serial(device));
        ulong universes = (ulong)sdk.UniverseCount(device);
        Dictionary<string, int> sizes = new Dictionary<string, int>();
        HashSet<ulong> seen = new HashSet<ulong>();
        ulong live = 0, firstFeatures = 0;
        int outputs = 0, channels = 0, firstIndex = -1;
        for (int index = 0; index < MaxPorts && (ulong)index < universes; index++) {
            nuint universe = sdk.Universe(device, (nuint)index);
            if (Invalid(universe) || !seen.Add((ulong)universe)) throw Fail("siudi_invalid_universe", "The SDK returned an invalid or duplicate universe handle for port " + (index + 1) + ".");
            ulong features = (ulong)sdk.Features(universe);
            if ((features & OutputFeature) == 0) continue;
            outputs++;
            ulong portLive = (ulong)sdk.LiveChannels(universe);
            live += portLive;
            if (portLive == 0) continue;
            int size = (int)Math.Min(portLive, (ulong)MaxChannels);
            if (firstIndex < 0) { firstIndex = index; firstFeatures = features; }
            sizes[(index + 1).ToString()] = size;
            portHandles[index + 1] = universe; portChannels[index + 1] = size;
            channels += size;
        }
        if (outputs == 0) throw Fail("siudi_output_unsupported", "The SIUDI device has no DMX output port.");
        if (sizes.Count == 0) throw Fail("siudi_no_live_channels", "The SIUDI device reports no live DMX channels.");
        info = new Dictionary<string, object> {
            { "output_channels", channels }, { "output_universes", sizes }, { "live_channels", live },
            { "universe_index", firstIndex }, { "features", firstFeatures }, { "universe_count", universes }
        };
        return info;
    }

    /// <summary>
    /// Sends one frame to a 1-based port and returns the number of channels sent.
    /// </summary>
    internal int Send(byte[] levels, int universe) {
        Open();
        int size;
        if (!portChannels.TryGetValue(universe, out size)) throw new SiudiFailure("siudi_output_unsupported", "DMX port " + universe + " cannot output.");
        for (int i = size; i < levels.Length; i++) {
            if (levels[i] != 0) throw new SiudiFailure("siudi_channel_limit", "Channel " + (i + 1) + " is beyond the " + size + " live channels of port " + universe + ".");
        }
        nuint handle = portHandles[universe];
        if (!configured.Contains((ulong)handle)) {
            if (!sdk.Configure(handle)) throw Fail("siudi_configure_failed", "DMX port " + universe + " could not be configured for output.");
            configured.Add((ulong)handle);
        }
        byte[] data = new byte[size];
        Array.Copy(levels, data, Math.Min(size, levels.Length));
        if (!sdk.Send(handle, data)) throw Fail("siudi_send_failed", "The frame for DMX port " + universe + " was not sent.");
        return size;
    }

    /// <summary>
    /// Opens and closes again, with no output.
    /// </summary>
    internal Dictionary<string, object> Probe() {
        Dictionary<string, object> opened = Open();
        Close();
        return opened;
    }

    /// <summary>
    /// Closes the device and deinitialises the SDK; no blackout frame is sent.
    /// </summary>
    internal void Close() {
        if (deviceOpen) { deviceOpen = false; sdk.Close(device); }
        if (initialized) { initialized = false; sdk.Deinit(); }
        info = null;
        portHandles.Clear(); portChannels.Clear(); configured.Clear();
    }

    public void Dispose() { Close(); }
}
