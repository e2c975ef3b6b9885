/*
 * Keeps one TCP connection to the amplifier, writes protocol lines under a lock, and turns each
 * reported register into cached state and typed events. Connect opens the socket, starts a
 * background thread that reads lines until the stream closes, and then asks for every register so
 * the cache and listeners fill in. The getters, the mute toggle and the volume ramps read the
 * register cache, so they see the last value the amplifier reported rather than the last value
 * sent. A lost connection is reported by whichever thread notices it, and drop lets only one of
 * them report it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Janus.Timer;

namespace Janus.Crestron.Blaze.PowerZone
{
    /// <summary>
    /// Drives one amplifier over TCP in its line protocol: "GET ALL" asks for every register,
    /// "SET register value" changes one, and the amplifier reports each value to every client as
    /// "+register value", or answers "#ERROR line" to a line it cannot take. The amplifier speaks
    /// levels in dB from -80 to 0; the native level is dB + 80, and percentage (0 to 100) and
    /// analog (0 to 65535) are scaled from native, rounded to the nearest.
    /// </summary>
    public class Blaze : IDisposable
    {
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Blaze).FullName);
        /// <summary>
        /// Native levels span 0 to 80, one step per dB; adding or subtracting 80 converts between
        /// native and the amplifier's -80 to 0 dB.
        /// </summary>
        private const int MaxNative = 80;
        private const int Percent = 100;
        private const int Analog = 65535;
        /// <summary>
        /// Interval between ramp steps: one native step every 100 ms moves a held level by up to 10
        /// dB per second.
        /// </summary>
        private const int RampMs = 100;
        // IN-i.NAME, OUT-o.NAME and MIX-m.IN-i.NAME
        private static readonly Regex IndexedRegister = new Regex(@"^(IN|OUT|MIX)-(\d+)\.(?:IN-(\d+)\.)?([A-Z]+)$");
        /// <summary>
        /// Raised on the thread that called Connect or Disconnect, or on the receive thread when
        /// the stream ends.
        /// </summary>
        public event ConnectionStatusHandler ConnectionStatusChanged;
        /// <summary>
        /// The register events below are raised on the receive thread, after the cache has taken
        /// the new value.
        /// </summary>
        public event IntegerHandler AnalogIn12IsStereoChanged;
        public event IntegerHandler AnalogIn34IsStereoChanged;
        public event IntegerHandler ZoneABIsStereoChanged;
        public event IntegerHandler ZoneCDIsStereoChanged;
        public event StringHandler PowerStatusChanged;
        public event StringHandler SignalInStatusChanged;
        public event StringHandler SignalOutStatusChanged;
        public event OutputHandler AudioSwitchChanged;
        public event OutputHandler VolumeNativeChanged;
        public event OutputHandler VolumeAnalogChanged;
        public event OutputHandler VolumePercentageChanged;
        public event IntegerHandler MixCountChanged;
        public event MixInputHandler MixInputVolumeNativeChanged;
        public event MixInputHandler MixInputVolumeAnalogChanged;
        public event MixInputHandler MixInputVolumePercentageChanged;
        public event OutputHandler DuckingModeChanged;
        public event OutputHandler MuteChanged;
        public event InputHandler InputSignalChanged;
        public event OutputHandler ZoneSignalChanged;
        public event InputHandler InputClipChanged;
        /// <summary>
        /// Guards _client only. send holds it for the whole write, so lines sent from different
        /// threads never interleave on the stream.
        /// </summary>
        private readonly object _lock = new object();
        // The last value the amplifier reported for each register.
        private readonly Dictionary<string, string> _registers = new Dictionary<string, string>();
        /// <summary>
        /// At most one ramp timer per output, guarded by locking this dictionary itself.
        /// </summary>
        private readonly Dictionary<ushort, AsyncTimer> _ramps = new Dictionary<ushort, AsyncTimer>();
        private string _address;
        private int _port;
        /// <summary>
        /// Null while disconnected. Connected, send and drop read or change it only under _lock.
        /// </summary>
        private TcpClient _client;
        /// <summary>
        /// The last state asked for by SetPower, kept so AlignPower can resend it.
        /// </summary>
        private string _power;

        /// <summary>
        /// Set to "address:port" by Initialize and used in log lines and in the receive thread's
        /// name.
        /// </summary>
        public string IntegrationID { get; set; }

        public bool Connected
        {
            get {
                lock (_lock) {
                    return _client != null;
                }
            }
        }

        public ushort MixCount
        {
            // Reads 0 until the amplifier has reported MIX.COUNT.
            get { return (ushort)register("MIX.COUNT", 0); }
        }

        /// <summary>
        /// Connect and every later Reconnect use the address and port stored here, so this must run
        /// first.
        /// </summary>
        public void Initialize(string address, ushort port)
        {
            _address = address;
            _port = port;
            IntegrationID = string.Format("{0}:{1}", address, port);
            Connect();
        }

        public void Connect()
        {
            // While a client is open, Connect does nothing.
            if (Connected) {
                return;
            }
            var client = new TcpClient();
            try {
                // Blocks the caller until the TCP connect succeeds or fails. On failure,
                // Disconnected is raised and no receive thread is started.
                client.Connect(_address, _port);
            } catch (SocketException e) {
                DBG.w(string.Format("Cannot connect to {0}: {1}", IntegrationID, e.Message));
                client.Dispose();
                raiseConnectionStatus(BlazeWrapper.eConnectionStatus.Disconnected);
                return;
            }
            lock (_lock) {
                _client = client;
            }
            // The thread gets this client rather than the field, so an old thread left over after
            // Reconnect can only drop its own connection.
            new Thread(() => receive(client)) { IsBackground = true, Name = "Blaze " + IntegrationID }.Start();
            DBG.i("Connected to " + IntegrationID);
            raiseConnectionStatus(BlazeWrapper.eConnectionStatus.Connected);
            // Sent after listeners have heard Connected; the replies refill the register cache and
            // raise the register events.
            SendGetState();
        }

        public void Disconnect()
        {
            // drop returns false when nothing is open, so Disconnect on a closed driver raises no
            // event. Disposing the client also ends the receive thread's read, and that thread's
            // own drop then finds nothing to report.
            if (drop(_client)) {
                DBG.i("Disconnected from " + IntegrationID);
                raiseConnectionStatus(BlazeWrapper.eConnectionStatus.Disconnected);
            }
        }

        public void Reconnect()
        {
            Disconnect();
            Connect();
        }

        public void SendGetState()
        {
            send("GET ALL");
        }

        public void ConsoleCommand(global::Crestron.SimplSharp.SimplSharpString cmdString)
        {
            // Several commands can be joined with ';'. A segment whose first word holds "debug",
            // in any case, goes split on spaces to the logger's console handler. Any other
            // non-empty segment goes to the amplifier as typed. For example, "debug level 3; GET
            // ALL" sets the log level and then asks for every register.
            foreach (string c in cmdString.ToString().Split(';')) {
                string command = c.Trim();
                string[] words = command.Split(' ');
                if (words[0].ToLower().Contains("debug")) {
                    Janus.Debug.Debug.ConsoleCommand(words);
                } else if (command.Length > 0) {
                    send(command);
                }
            }
        }

        public void SetOutputDucking(int output, int duckingMode)
        {
            send(string.Format("SET OUT-{0}.DUCKING {1}", output, duckingMode));
        }

        public void SetOutputToInput(int output, int input)
        {
            send(string.Format("SET OUT-{0}.SOURCE {1}", output, input));
        }

        public void SetVolumeNativeLevel(ushort output, ushort value)
        {
            // Native 0 to 80 becomes -80 to 0 dB; for example, 60 sends "SET OUT-1.GAIN -20". The
            // value is not range-checked here.
            send(string.Format("SET OUT-{0}.GAIN {1}", output, value - MaxNative));
        }

        public void SetVolumePercentageLevel(ushort output, ushort value)
        {
            // Rounds to the nearest native step: 50 percent gives (50 * 80 + 50) / 100 = 40, which
            // is -40 dB.
            SetVolumeNativeLevel(output, toNative(value, Percent));
        }

        public void SetVolumeAnalogLevel(ushort output, ushort value)
        {
            // Full scale 65535 gives (65535 * 80 + 32767) / 65535 = 80, which is 0 dB.
            SetVolumeNativeLevel(output, toNative(value, Analog));
        }

        public void VolumeUp(ushort output)
        {
            ramp(output, 1);
        }

        public void VolumeDown(ushort output)
        {
            ramp(output, -1);
        }

        public void VolumeStop(ushort output)
        {
            // Stops and forgets the ramp for this output; if no ramp is running, nothing happens.
            lock (_ramps) {
                AsyncTimer timer;
                if (_ramps.TryGetValue(output, out timer)) {
                    timer.Stop();
                    _ramps.Remove(output);
                }
            }
        }

        public void MuteOn(ushort output)
        {
            send(string.Format("SET OUT-{0}.MUTE 1", output));
        }

        public void MuteOff(ushort output)
        {
            send(string.Format("SET OUT-{0}.MUTE 0", output));
        }

        public void MuteToggle(ushort output)
        {
            // Reads the cached mute; before the amplifier has reported it, 0 is assumed, so the
            // first toggle mutes.
            if (register(string.Format("OUT-{0}.MUTE", output), 0) == 1) {
                MuteOff(output);
            } else {
                MuteOn(output);
            }
        }

        public void SetPower(ushort state)
        {
            // Any non-zero state asks for ON.
            _power = state != 0 ? "ON" : "STANDBY";
            AlignPower();
        }

        /// <summary>
        /// Sends the last requested power state again; nothing before the first SetPower.
        /// </summary>
        public void AlignPower()
        {
            if (_power != null) {
                send("SET POWER " + _power);
            }
        }

        public void SetMixInputVolumeNativeLevel(ushort mix, ushort input, ushort value)
        {
            send(string.Format("SET MIX-{0}.IN-{1}.GAIN {2}", mix, input, value - MaxNative));
        }

        public void SetMixInputVolumePercentageLevel(ushort mix, ushort input, ushort value)
        {
            SetMixInputVolumeNativeLevel(mix, input, toNative(value, Percent));
        }

        public void SetMixInputVolumeAnalogLevel(ushort mix, ushort input, ushort value)
        {
            SetMixInputVolumeNativeLevel(mix, input, toNative(value, Analog));
        }

        public void IdentifyUnit(ushort state)
        {
            send("SET IDENTIFY " + state);
        }

        public ushort GetMixInputVolumeNative(ushort mixId, ushort inputId)
        {
            // An unreported gain reads as -80 dB, which is native 0.
            return (ushort)(register(string.Format("MIX-{0}.IN-{1}.GAIN", mixId, inputId), -MaxNative) + MaxNative);
        }

        public ushort GetVolumeNative(ushort outputId)
        {
            return (ushort)(register(string.Format("OUT-{0}.GAIN", outputId), -MaxNative) + MaxNative);
        }

        public bool GetInputVisible(ushort inputId)
        {
            return register(string.Format("IN-{0}.VISIBLE", inputId), 0) == 1;
        }

        public void Dispose()
        {
            // Ramps are stopped first, so no timer keeps stepping once the connection is closed.
            lock (_ramps) {
                foreach (var timer in _ramps.Values) {
                    timer.Stop();
                }
                _ramps.Clear();
            }
            Disconnect();
        }

        private void ramp(ushort output, int step)
        {
            // Replaces any ramp already running on this output, so a change of direction never
            // leaves two timers stepping the same output.
            VolumeStop(output);
            var timer = new AsyncTimer("Ramp OUT-" + output);
            timer.Callback = t => {
                // Each tick steps from the last level the amplifier reported, not the last one
                // sent. For example, going up from native 79, one tick sends 80 (0 dB); the next
                // tick computes 81 and stops the timer, which stays in _ramps until VolumeStop.
                int level = GetVolumeNative(output) + step;
                if (level < 0 || level > MaxNative) {
                    t.Stop();
                } else {
                    SetVolumeNativeLevel(output, (ushort)level);
                }
            };
            lock (_ramps) {
                _ramps[output] = timer;
            }
            // The first step comes one interval after the call, then one step per interval.
            timer.Start(RampMs);
        }

        private static ushort toNative(ushort value, int full)
        {
            // Adding half the full scale before dividing rounds to the nearest step; the
            // arithmetic is done in int, so value * 80 does not wrap.
            return (ushort)((value * MaxNative + full / 2) / full);
        }

        private static ushort fromNative(int native, int full)
        {
            // Native 40 gives (40 * 100 + 40) / 80 = 50 percent, and (40 * 65535 + 40) / 80 =
            // 32768 analog.
            return (ushort)((native * full + MaxNative / 2) / MaxNative);
        }

        private int register(string name, int absent)
        {
            lock (_registers) {
                string value;
                // Values are kept as text and parsed on every read, so a stored value that is not
                // an integer makes int.Parse throw.
                return _registers.TryGetValue(name, out value) ? int.Parse(value) : absent;
            }
        }

        private void send(string line)
        {
            lock (_lock) {
                if (_client == null) {
                    DBG.d("Not connected, dropped: " + line);
                    return;
                }
                DBG.d("TX " + line);
                try {
                    // Each line ends in CR LF.
                    byte[] bytes = Encoding.ASCII.GetBytes(line + "\r\n");
                    _client.GetStream().Write(bytes, 0, bytes.Length);
                } catch (IOException e) {
                    // The receive thread reports the dropped connection.
                    DBG.w("Send failed: " + e.Message);
                }
            }
        }

        private void receive(TcpClient client)
        {
            try {
                var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                string line;
                // ReadLine returns null when the amplifier closes the stream. A local close or
                // dispose surfaces as IOException or ObjectDisposedException. All three cases
                // leave the loop the same way.
                while ((line = reader.ReadLine()) != null) {
                    try {
                        // A line that throws while being handled is logged and skipped, so one bad
                        // value does not end the connection.
                        onLine(line);
                    } catch (Exception e) {
                        Janus.Debug.Debug.LogException(e);
                    }
                }
            } catch (IOException) {
            } catch (ObjectDisposedException) {
            }
            // Reports the loss only if this thread's client is still the current one; after
            // Disconnect or Reconnect it has already been cleared.
            if (drop(client)) {
                DBG.w("Connection to " + IntegrationID + " dropped");
                raiseConnectionStatus(BlazeWrapper.eConnectionStatus.Disconnected);
            }
        }

        /// <summary>
        /// Closes the connection if it is still the current one; true when this call closed it.
        /// </summary>
        private bool drop(TcpClient client)
        {
            lock (_lock) {
                // Clearing the field under the lock means only one caller gets true for a given
                // client; Dispose then runs outside the lock.
                if (client == null || client != _client) {
                    return false;
                }
                _client = null;
            }
            client.Dispose();
            return true;
        }

        private void raiseConnectionStatus(BlazeWrapper.eConnectionStatus state)
        {
            // With no handlers attached, nothing happens.
            ConnectionStatusChanged?.Invoke(this, new ConnectionStatusEventArgs(state));
        }

        private void onLine(string line)
        {
            DBG.d("RX " + line);
            // A refused line is logged, and the cache is left unchanged.
            if (line.StartsWith("#ERROR")) {
                DBG.w("Amplifier refused: " + line);
                return;
            }
            int space = line.IndexOf(' ');
            // Only "+name value" lines change state. Any other line, or a "+" line with no space,
            // is ignored.
            if (!line.StartsWith("+") || space < 0) {
                return;
            }
            // For example, "+OUT-1.GAIN -20" gives the name "OUT-1.GAIN" and the value "-20";
            // everything after the first space is the value.
            string name = line.Substring(1, space - 1);
            string value = line.Substring(space + 1);
            lock (_registers) {
                // Cached before any event or parse, so the getters see the value even when parsing
                // it below throws.
                _registers[name] = value;
            }
            // POWER and the two SIGNAL registers pass their value on as text; the STEREO registers
            // and MIX.COUNT must parse as ushort.
            switch (name) {
            case "POWER":
                PowerStatusChanged?.Invoke(this, new StringEventArgs(value));
                return;
            case "SIGNAL_IN":
                SignalInStatusChanged?.Invoke(this, new StringEventArgs(value));
                return;
            case "SIGNAL_OUT":
                SignalOutStatusChanged?.Invoke(this, new StringEventArgs(value));
                return;
            case "STEREO.IN12":
                AnalogIn12IsStereoChanged?.Invoke(this, new IntegerEventArgs(ushort.Parse(value)));
                return;
            case "STEREO.IN34":
                AnalogIn34IsStereoChanged?.Invoke(this, new IntegerEventArgs(ushort.Parse(value)));
                return;
            case "STEREO.ZONEAB":
                ZoneABIsStereoChanged?.Invoke(this, new IntegerEventArgs(ushort.Parse(value)));
                return;
            case "STEREO.ZONECD":
                ZoneCDIsStereoChanged?.Invoke(this, new IntegerEventArgs(ushort.Parse(value)));
                return;
            case "MIX.COUNT":
                MixCountChanged?.Invoke(this, new IntegerEventArgs(ushort.Parse(value)));
                return;
            }
            // Names that match neither list, or that match but have no case below (such as
            // IN-1.VISIBLE), are only cached.
            Match m = IndexedRegister.Match(name);
            if (!m.Success) {
                return;
            }
            ushort n = ushort.Parse(m.Groups[2].Value);
            // Every indexed value must be an integer; if it is not, int.Parse throws here and the
            // receive loop logs it.
            int number = int.Parse(value);
            // The switch keys on block and register name, so OUT-3.MUTE becomes "OUT.MUTE"; the
            // index travels in the event instead.
            switch (m.Groups[1].Value + "." + m.Groups[4].Value) {
            case "IN.SIGNAL":
                InputSignalChanged?.Invoke(this, new InputEventArgs(n, (ushort)number));
                break;
            case "IN.CLIP":
                InputClipChanged?.Invoke(this, new InputEventArgs(n, (ushort)number));
                break;
            case "OUT.SOURCE":
                AudioSwitchChanged?.Invoke(this, new OutputEventArgs(n, (ushort)number));
                break;
            case "OUT.MUTE":
                MuteChanged?.Invoke(this, new OutputEventArgs(n, (ushort)number));
                break;
            case "OUT.DUCKING":
                DuckingModeChanged?.Invoke(this, new OutputEventArgs(n, (ushort)number));
                break;
            case "OUT.SIGNAL":
                ZoneSignalChanged?.Invoke(this, new OutputEventArgs(n, (ushort)number));
                break;
            case "OUT.GAIN":
                // For example, -20 dB gives native 60, analog (60 * 65535 + 40) / 80 = 49151, and
                // percent (6000 + 40) / 80 = 75.
                int native = number + MaxNative;
                VolumeNativeChanged?.Invoke(this, new OutputEventArgs(n, (ushort)native));
                VolumeAnalogChanged?.Invoke(this, new OutputEventArgs(n, fromNative(native, Analog)));
                VolumePercentageChanged?.Invoke(this, new OutputEventArgs(n, fromNative(native, Percent)));
                break;
            case "MIX.GAIN":
                // The mix number is n, and the input within that mix comes from group 3.
                ushort input = ushort.Parse(m.Groups[3].Value);
                int mixNative = number + MaxNative;
                MixInputVolumeNativeChanged?.Invoke(this, new MixInputEventArgs(n, input, (ushort)mixNative));
                MixInputVolumeAnalogChanged?.Invoke(this, new MixInputEventArgs(n, input, fromNative(mixNative, Analog)));
                MixInputVolumePercentageChanged?.Invoke(this, new MixInputEventArgs(n, input, fromNative(mixNative, Percent)));
                break;
            }
        }
    }
}
