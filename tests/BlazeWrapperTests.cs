using System;
using System.Threading;
using Janus.Crestron.Blaze.PowerZone;
using Stubs;
using Xunit;

public class BlazeWrapperTests : IDisposable
{
    private readonly Amplifier _amp = new Amplifier(0);
    private readonly BlazeWrapper _wrapper = new BlazeWrapper();
    private readonly Seen _seen = new Seen();

    /// <summary>
    /// Every event is subscribed before Initialize so that the state read on connecting is
    /// recorded, and the constructor blocks until that read is complete, so each test starts from
    /// the defaults.
    /// </summary>
    public BlazeWrapperTests()
    {
        _wrapper.ConnectionStatusChanged += (s, a) => _seen.Add("connection " + a.State);
        _wrapper.AnalogIn12IsStereoChanged += (s, a) => _seen.Add("stereo in12 " + a.Value);
        _wrapper.AnalogIn34IsStereoChanged += (s, a) => _seen.Add("stereo in34 " + a.Value);
        _wrapper.ZoneABIsStereoChanged += (s, a) => _seen.Add("stereo zoneab " + a.Value);
        _wrapper.ZoneCDIsStereoChanged += (s, a) => _seen.Add("stereo zonecd " + a.Value);
        _wrapper.PowerStatusChanged += (s, a) => _seen.Add("power " + a.Value);
        _wrapper.SignalInStatusChanged += (s, a) => _seen.Add("signal in " + a.Value);
        _wrapper.SignalOutStatusChanged += (s, a) => _seen.Add("signal out " + a.Value);
        _wrapper.AudioSwitchChanged += (s, a) => _seen.Add(string.Format("source {0} {1}", a.Output, a.Value));
        _wrapper.VolumeNativeChanged += (s, a) => _seen.Add(string.Format("native {0} {1}", a.Output, a.Value));
        _wrapper.VolumeAnalogChanged += (s, a) => _seen.Add(string.Format("analog {0} {1}", a.Output, a.Value));
        _wrapper.VolumePercentageChanged += (s, a) => _seen.Add(string.Format("percent {0} {1}", a.Output, a.Value));
        _wrapper.MixCountChanged += (s, a) => _seen.Add("mix count " + a.Value);
        _wrapper.MixInputVolumeNativeChanged += (s, a) => _seen.Add(string.Format("mix native {0} {1} {2}", a.Mix, a.Input, a.Value));
        _wrapper.MixInputVolumeAnalogChanged += (s, a) => _seen.Add(string.Format("mix analog {0} {1} {2}", a.Mix, a.Input, a.Value));
        _wrapper.MixInputVolumePercentageChanged += (s, a) => _seen.Add(string.Format("mix percent {0} {1} {2}", a.Mix, a.Input, a.Value));
        _wrapper.DuckingModeChanged += (s, a) => _seen.Add(string.Format("ducking {0} {1}", a.Output, a.Value));
        _wrapper.MuteChanged += (s, a) => _seen.Add(string.Format("mute {0} {1}", a.Output, a.Value));
        _wrapper.InputSignalChanged += (s, a) => _seen.Add(string.Format("input signal {0} {1}", a.Input, a.Value));
        _wrapper.ZoneSignalChanged += (s, a) => _seen.Add(string.Format("zone signal {0} {1}", a.Output, a.Value));
        _wrapper.InputClipChanged += (s, a) => _seen.Add(string.Format("clip {0} {1}", a.Input, a.Value));
        _wrapper.Initialize("127.0.0.1", (ushort)_amp.Port);
        // The last register that GET ALL reports.
        _seen.WaitFor("mix native 8 8 40");
    }

    public void Dispose()
    {
        _wrapper.Dispose();
        _amp.Dispose();
    }

    [Fact]
    public void ConnectsAndReadsTheInitialState()
    {
        Assert.True(_wrapper.Connected);
        Assert.Equal("127.0.0.1:" + _amp.Port, _wrapper.IntegrationID);
        Assert.True(_seen.Has("connection Connected"));
        Assert.True(_seen.Has("power STANDBY"));
        Assert.True(_seen.Has("source 3 3"));
        // The default gain of -40 is expected to read as native 40, half of the 0 to 80 scale: 50
        // percent, and 65535 / 2 = 32767.5 expected as 32768 analog.
        Assert.True(_seen.Has("percent 4 50"));
        Assert.True(_seen.Has("analog 4 32768"));
        Assert.Equal(40, _wrapper.GetVolumeNative(4));
        Assert.Equal(40, _wrapper.GetMixInputVolumeNative(8, 8));
        Assert.Equal(2, _wrapper.MixCount);
        Assert.True(_wrapper.GetInputVisible(8));
    }

    [Fact]
    public void SetsOutputLevelsInTheThreeScalesAndReadsThemBack()
    {
        // 75 percent of 80 is native 60, and 75 percent of 65535 is 49151.25, expected as 49151.
        _seen.After(() => _wrapper.SetVolumePercentageLevel(1, 75), "native 1 60");
        Assert.True(_seen.Has("percent 1 75"));
        Assert.True(_seen.Has("analog 1 49151"));
        // The full analog scale is expected to give 100 percent and native 80, as read back below.
        _seen.After(() => _wrapper.SetVolumeAnalogLevel(2, 65535), "percent 2 100");
        _seen.After(() => _wrapper.SetVolumeNativeLevel(3, 0), "analog 3 0");
        // Above the range: the amplifier refuses it and nothing changes.
        _wrapper.SetVolumeNativeLevel(4, 81);
        // Waiting for this later echo gives the refused command time to reach the amplifier before
        // output 4 is checked.
        _seen.After(() => _wrapper.SetVolumeNativeLevel(3, 1), "native 3 1");
        Assert.Equal(60, _wrapper.GetVolumeNative(1));
        Assert.Equal(80, _wrapper.GetVolumeNative(2));
        Assert.Equal(40, _wrapper.GetVolumeNative(4));
    }

    [Fact]
    public void RampsUpUntilStopped()
    {
        _wrapper.VolumeUp(1);
        // The ramp must raise output 1 by at least 3 from its default of 40 before it is stopped.
        Wait.Until(() => _wrapper.GetVolumeNative(1) >= 43);
        _wrapper.VolumeStop(1);
        // The pause lets a step already under way land; the later read must match, showing the
        // ramp has ended.
        Thread.Sleep(250);
        int stopped = _wrapper.GetVolumeNative(1);
        Thread.Sleep(300);
        Assert.Equal(stopped, _wrapper.GetVolumeNative(1));
    }

    [Fact]
    public void MutesOnOffAndToggles()
    {
        _seen.After(() => _wrapper.MuteOn(2), "mute 2 1");
        _seen.After(() => _wrapper.MuteToggle(2), "mute 2 0");
        _seen.After(() => _wrapper.MuteToggle(2), "mute 2 1");
        _seen.After(() => _wrapper.MuteOff(2), "mute 2 0");
    }

    [Fact]
    public void RoutesAndSetsDucking()
    {
        _seen.After(() => _wrapper.SetOutputToInput(1, 5), "source 1 5");
        _seen.After(() => _wrapper.SetOutputDucking(3, 2), "ducking 3 2");
    }

    [Fact]
    public void SetsPowerAndAlignsItAfterAChangeAtTheAmplifier()
    {
        _seen.After(() => _wrapper.SetPower(1), "power ON");
        using (var other = new Blaze()) {
            other.Initialize("127.0.0.1", (ushort)_amp.Port);
            _seen.After(() => other.SetPower(0), "power STANDBY");
        }
        // AlignPower is expected to bring the amplifier back to ON, the power this wrapper last
        // set.
        _seen.After(() => _wrapper.AlignPower(), "power ON");
    }

    [Fact]
    public void SetsMixInputLevelsAndFollowsTheMixCount()
    {
        // The full analog scale for mix 2 input 3 is expected to give native 80 and 100 percent;
        // 25 percent is native 20, and 65535 / 4 = 16383.75 is expected as 16384.
        _seen.After(() => _wrapper.SetMixInputVolumeAnalogLevel(2, 3, 65535), "mix native 2 3 80");
        Assert.True(_seen.Has("mix percent 2 3 100"));
        _seen.After(() => _wrapper.SetMixInputVolumePercentageLevel(1, 1, 25), "mix analog 1 1 16384");
        Assert.Equal(80, _wrapper.GetMixInputVolumeNative(2, 3));
        Assert.Equal(20, _wrapper.GetMixInputVolumeNative(1, 1));
        // A raw SET line changes the count, and MixCount is expected to follow the feedback.
        _seen.After(() => _wrapper.ConsoleCommand("SET MIX.COUNT 5"), "mix count 5");
        Assert.Equal(5, _wrapper.MixCount);
    }

    [Fact]
    public void ReportsSignalClipStereoAndStatusFeedback()
    {
        // The commands separated by "; " go out in order on one connection, so once the feedback
        // of the last one arrives, the earlier lines are checked without waiting.
        _seen.After(() => _wrapper.ConsoleCommand("SET IN-3.SIGNAL 1; SET IN-3.CLIP 1; SET OUT-4.SIGNAL 1; SET STEREO.IN12 1; "
            + "SET STEREO.IN34 1; SET STEREO.ZONEAB 1; SET STEREO.ZONECD 1; SET SIGNAL_IN DIGITAL; SET SIGNAL_OUT ANALOG"), "signal out ANALOG");
        foreach (string line in new[] { "input signal 3 1", "clip 3 1", "zone signal 4 1", "stereo in12 1", "stereo in34 1",
                "stereo zoneab 1", "stereo zonecd 1", "signal in DIGITAL" }) {
            Assert.True(_seen.Has(line), line);
        }
        // No recorded event covers visibility, so the getter is polled instead.
        _wrapper.ConsoleCommand("SET IN-2.VISIBLE 0");
        Wait.Until(() => !_wrapper.GetInputVisible(2));
    }

    [Fact]
    public void ConsoleCommandSetsDebugAndSendsOtherCommandsRaw()
    {
        using (var console = new ConsoleCapture()) {
            // At level 3, each line sent to the amplifier is expected to be printed with a TX
            // prefix.
            _seen.After(() => _wrapper.ConsoleCommand("debug level 3; SET OUT-1.MUTE 1"), "mute 1 1");
            // Sets the shared debug level back to 1 before the capture ends, since the debug state
            // outlives this test.
            _wrapper.ConsoleCommand("debug level 1");
            Assert.Contains("[DEBUG] Janus.Crestron.Blaze.PowerZone.Blaze: TX SET OUT-1.MUTE 1", console.Text);
        }
    }

    [Fact]
    public void DisconnectsReconnectsAndReportsADroppedOrRefusedConnection()
    {
        _seen.After(() => _wrapper.Disconnect(), "connection Disconnected");
        Assert.False(_wrapper.Connected);
        // Dropped while not connected.
        _wrapper.SetPower(1);
        _seen.After(() => _wrapper.Reconnect(), "power STANDBY");
        Assert.True(_seen.Has("connection Connected"));
        _seen.After(() => _amp.Dispose(), "connection Disconnected");
        _seen.After(() => _wrapper.Reconnect(), "connection Disconnected");
        Assert.False(_wrapper.Connected);
    }

    [Fact]
    public void ASecondInitializeOnTheSameAddressRaisesEachEventOnce()
    {
        // Initialising again on the same address must not double the handlers: the two changes
        // below must raise MuteChanged exactly twice.
        _seen.After(() => _wrapper.Initialize("127.0.0.1", (ushort)_amp.Port), "mix native 8 8 40");
        int mutes = 0;
        _wrapper.MuteChanged += (s, a) => Interlocked.Increment(ref mutes);
        _seen.After(() => _wrapper.MuteOn(2), "mute 2 1");
        _seen.After(() => _wrapper.MuteOff(2), "mute 2 0");
        Assert.Equal(2, mutes);
    }

    [Fact]
    public void TwoWrappersOnOneAddressShareOneConnectionUntilTheLastDispose()
    {
        var second = new BlazeWrapper();
        var seen = new Seen();
        second.MuteChanged += (s, a) => seen.Add(string.Format("mute {0} {1}", a.Output, a.Value));
        second.Initialize("127.0.0.1", (ushort)_amp.Port);
        seen.WaitFor("mute 4 0");
        Assert.Equal(1, _amp.Clients);
        _wrapper.Dispose();
        seen.After(() => second.MuteOn(4), "mute 4 1");
        Assert.Equal(1, _amp.Clients);
        second.Dispose();
        // Only the last Dispose closes the connection and drops the entry keyed by the integration
        // ID from the shared _instances table.
        Wait.Until(() => _amp.Clients == 0);
        Assert.False(BlazeWrapper._instances.ContainsKey(_wrapper.IntegrationID));
    }
}
