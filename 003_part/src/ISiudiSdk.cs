/// <summary>
/// Native operations the session performs on the lighting interface, with devices and universes as
/// native-sized handles; boolean results report success, and LastError gives the SDK's error code.
/// </summary>
internal interface ISiudiSdk {
 void Init(); void Deinit(); bool Enumerate(); nuint Count(); nuint Device(nuint index);
 bool Open(nuint device); void Close(nuint device); nuint Protocol(nuint device); string Name(nuint device,int kind);
 nuint Serial(nuint device); nuint UniverseCount(nuint device); nuint Universe(nuint device,nuint index);
 nuint Features(nuint universe); nuint LiveChannels(nuint universe); bool Configure(nuint universe);
 bool Send(nuint universe,byte[] data); nuint LastError();
}
