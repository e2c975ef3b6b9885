// Does the control program's part: creates a BlazeWrapper for the amplifier at the given address
// and port, prints every event it raises, and passes each line typed on standard input to
// ConsoleCommand ("debug level 3", or a raw line such as "SET OUT-1.MUTE 1"). It also starts the
// gateway driver on the same address, which pairs one mixer sub-device per mixer the amplifier has.
// Run: dotnet run --project example -- 127.0.0.1 PORT
using System;
using System.Linq;
using Janus.Crestron.Blaze.PowerZone;
using PlatformSolution;

public static class Program
{
    public static void Main(string[] args)
    {
        string address = args[0];
        ushort port = ushort.Parse(args[1]);
        var wrapper = new BlazeWrapper();
        wrapper.ConnectionStatusChanged += (s, a) => print("ConnectionStatusChanged", a);
        wrapper.AnalogIn12IsStereoChanged += (s, a) => print("AnalogIn12IsStereoChanged", a);
        wrapper.AnalogIn34IsStereoChanged += (s, a) => print("AnalogIn34IsStereoChanged", a);
        wrapper.ZoneABIsStereoChanged += (s, a) => print("ZoneABIsStereoChanged", a);
        wrapper.ZoneCDIsStereoChanged += (s, a) => print("ZoneCDIsStereoChanged", a);
        wrapper.PowerStatusChanged += (s, a) => print("PowerStatusChanged", a);
        wrapper.SignalInStatusChanged += (s, a) => print("SignalInStatusChanged", a);
        wrapper.SignalOutStatusChanged += (s, a) => print("SignalOutStatusChanged", a);
        wrapper.AudioSwitchChanged += (s, a) => print("AudioSwitchChanged", a);
        wrapper.VolumeNativeChanged += (s, a) => print("VolumeNativeChanged", a);
        wrapper.VolumeAnalogChanged += (s, a) => print("VolumeAnalogChanged", a);
        wrapper.VolumePercentageChanged += (s, a) => print("VolumePercentageChanged", a);
        wrapper.MixCountChanged += (s, a) => print("MixCountChanged", a);
        wrapper.MixInputVolumeNativeChanged += (s, a) => print("MixInputVolumeNativeChanged", a);
        wrapper.MixInputVolumeAnalogChanged += (s, a) => print("MixInputVolumeAnalogChanged", a);
        wrapper.MixInputVolumePercentageChanged += (s, a) => print("MixInputVolumePercentageChanged", a);
        wrapper.DuckingModeChanged += (s, a) => print("DuckingModeChanged", a);
        wrapper.MuteChanged += (s, a) => print("MuteChanged", a);
        wrapper.InputSignalChanged += (s, a) => print("InputSignalChanged", a);
        wrapper.ZoneSignalChanged += (s, a) => print("ZoneSignalChanged", a);
        wrapper.InputClipChanged += (s, a) => print("InputClipChanged", a);
        wrapper.Initialize(address, port);
        var platform = new AmplifierPlatform();
        platform.Initialize(Crestron.SimplSharp.IPAddress.Parse(address), port);
        string line;
        while ((line = Console.ReadLine()) != null) {
            wrapper.ConsoleCommand(line);
        }
        platform.Protocol.Dispose();
        wrapper.Dispose();
    }

    private static void print(string name, EventArgs args)
    {
        Console.WriteLine(name + " " + string.Join(" ", args.GetType().GetProperties().Select(p => p.Name + "=" + p.GetValue(args))));
    }
}
