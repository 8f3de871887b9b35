/*
 * The simulated SDK of the built-in self-test. It counts every native step, keeps the frames it is
 * sent per universe handle, and reports LastError 14 until Deinit resets it, so a case can tell
 * whether the error was read in time. By default it has one SIUDI7B device with one output port of
 * 512 live channels; each property changes one part of that picture.
 */
using System.Collections.Generic;

internal sealed class FakeSiudiSdk : ISiudiSdk {
    internal int DeviceCount = 1;
    internal string Type = "SIUDI7B";
    internal ulong DeviceHandle = 1;
    /// <summary>
    /// Port i's handle is UniverseHandle + i unless PortHandles gives it.
    /// </summary>
    internal ulong UniverseHandle;
    internal int UniverseTotal = 1;
    internal ulong[] PortHandles;
    internal ulong FeatureBits = 1;
    internal ulong[] PortFeatures;
    internal ulong Live = 512;
    internal ulong[] PortLiveChannels;
    internal bool ConfigureResult = true;
    internal bool SendResult = true;
    internal int Opens, Closes, Deinitializes, Configures, Sends;
    internal byte[] Sent;
    internal readonly Dictionary<ulong, byte[]> SentByPort = new Dictionary<ulong, byte[]>();
    internal readonly List<ulong> ConfiguredPorts = new List<ulong>();
    readonly Dictionary<ulong, int> ports = new Dictionary<ulong, int>();
    ulong error;

    public void Init() { error = 14; }
    public void Deinit() { Deinitializes++; error = 0; }
    public bool Enumerate() { return true; }
    public nuint Count() { return (nuint)DeviceCount; }
    public nuint Device(nuint index) { return (nuint)DeviceHandle; }
    public bool Open(nuint device) { Opens++; return true; }
    public void Close(nuint device) { Closes++; }
    public nuint Protocol(nuint device) { return 1; }
    public string Name(nuint device, int kind) { return Type; }
    public nuint Serial(nuint device) { return 1234; }
    public nuint UniverseCount(nuint device) { return (nuint)UniverseTotal; }
    public nuint Universe(nuint device, nuint index) {
        ulong handle = PortHandles != null ? PortHandles[(int)index] : UniverseHandle + (ulong)index;
        ports[handle] = (int)index;
        return (nuint)handle;
    }
    public nuint Features(nuint universe) { return (nuint)(PortFeatures != null ? PortFeatures[ports[universe]] : FeatureBits); }
    public nuint LiveChannels(nuint universe) { return (nuint)(PortLiveChannels != null ? PortLiveChannels[ports[universe]] : Live); }
    public bool Configure(nuint universe) { Configures++; ConfiguredPorts.Add(universe); return ConfigureResult; }
    public bool Send(nuint universe, byte[] data) { Sends++; Sent = (byte[])data.Clone(); SentByPort[universe] = Sent; return SendResult; }
    public nuint LastError() { return (nuint)error; }
}
