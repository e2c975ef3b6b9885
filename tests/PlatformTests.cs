/*
 * Tests an AmplifierPlatform against a local Amplifier stub on the loopback address. Each test
 * starts with the platform's protocol already connected. RecordingPlatform keeps the extensions
 * built through createExtension so that assertions can inspect them by index. A second Blaze
 * client changes the stub's mix count to drive pairing of new mixers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;
using ExtensionSolution;
using Janus.Crestron.Blaze.PowerZone;
using PlatformSolution;
using Stubs;
using Xunit;

public class PlatformTests : IDisposable
{
    /// <summary>
    /// Records every extension the base factory builds, in creation order. It returns null for the
    /// mixer whose name equals Refused, which exercises the refusal path.
    /// </summary>
    private class RecordingPlatform : AmplifierPlatform
    {
        public readonly List<Extension> Extensions = new List<Extension>();
        public string Refused;

        protected override IMixInputsExtension createExtension(string id, string name)
        {
            if (name == Refused) {
                return null;
            }
            // Test indices such as Extensions[2] rely on the order of this list.
            var extension = (Extension)base.createExtension(id, name);
            Extensions.Add(extension);
            return extension;
        }
    }

    private readonly Amplifier _amp = new Amplifier(0);
    private readonly RecordingPlatform _platform = new RecordingPlatform();

    public PlatformTests()
    {
        _platform.Initialize(IPAddress.Parse("127.0.0.1"), _amp.Port);
        // Blocks until the connection is up, so no test begins while still connecting.
        Wait.Until(() => Protocol.IsConnected);
    }

    private PlatformProtocol Protocol
    {
        get { return (PlatformProtocol)_platform.Protocol; }
    }

    private string[] Paired()
    {
        return Protocol.Devices.Select(d => d.Name).ToArray();
    }

    public void Dispose()
    {
        Protocol.Dispose();
        _amp.Dispose();
    }

    [Fact]
    public void InitializePairsTheReportedMixersAndReportsThemConnected()
    {
        Wait.Until(() => Paired().Length == 2);
        Assert.Equal(new[] { "Mixer 1", "Mixer 2" }, Paired());
        Assert.Equal("Extension_127.0.0.1:" + _amp.Port + "_Mixer_2", Protocol.Devices[1].Id);
        // Eight extensions exist even though the stub reports two mixers. The third one is created
        // but not Added.
        Assert.Equal(8, _platform.Extensions.Count);
        Assert.True(_platform.Extensions[0].IsConnected && _platform.Extensions[1].IsConnected);
        Assert.False(_platform.Extensions[2].Added);
    }

    [Fact]
    public void AMixerTheFactoryRefusesIsSkippedAndTheOthersArePaired()
    {
        var platform = new RecordingPlatform { Refused = "Mixer 1" };
        platform.Initialize(IPAddress.Parse("127.0.0.1"), _amp.Port);
        Wait.Until(() => platform.Protocol.Devices.Length == 1);
        Assert.Equal("Mixer 2", platform.Protocol.Devices[0].Name);
        // Refusing Mixer 1 leaves seven of the eight extensions.
        Assert.Equal(7, platform.Extensions.Count);
        platform.Protocol.Dispose();
    }

    [Fact]
    public void ARiseOfTheMixCountPairsTheNewMixersOnce()
    {
        Wait.Until(() => Paired().Length == 2);
        using (var console = new ConsoleCapture())
        using (var other = new Blaze()) {
            other.Initialize("127.0.0.1", (ushort)_amp.Port);
            // The repeated 4 must not pair Mixers 3 and 4 twice, and the drop to 3 must not remove
            // any mixer.
            other.ConsoleCommand("SET MIX.COUNT 4; SET MIX.COUNT 4; SET MIX.COUNT 3");
            // Waiting for MixCount 3 ensures that all three commands have been applied.
            Wait.Until(() => _platform.Extensions[0].CoreDriver.MixCount == 3);
            Assert.Equal(new[] { "Mixer 1", "Mixer 2", "Mixer 3", "Mixer 4" }, Paired());
            Assert.True(_platform.Extensions[3].IsConnected);
            // The text " paired " appears twice: once for Mixer 3 and once for Mixer 4.
            Assert.Equal(2, Regex.Matches(console.Text, " paired ").Count);
            Assert.DoesNotContain("removed", console.Text);
        }
    }

    [Fact]
    public void DisconnectReachesTheGatewayAndEverySubDevice()
    {
        Protocol.Disconnect();
        Wait.Until(() => !Protocol.IsConnected);
        Assert.All(_platform.Extensions, e => Assert.False(e.IsConnected));
    }

    [Fact]
    public void DisposeDisposesTheSubDevicesAndReleasesTheConnection()
    {
        Protocol.Dispose();
        Assert.All(_platform.Extensions, e => Assert.True(e.CoreDriver == null && !e.IsConnected));
        // A client count of zero shows that the stub saw the connection close.
        Wait.Until(() => _amp.Clients == 0);
    }
}
