/*
 * Lets several wrapper objects share one Blaze connection per IP address and port. A static
 * registry maps each "ip:port" key to a single Blaze instance, and a static count records how many
 * wrappers use that key. Initialize either creates and connects the instance or reuses it and asks
 * it to resend its state; in both cases it subscribes this wrapper's handlers. Each handler
 * re-raises the Blaze event with the wrapper as sender. Every command and getter falls back to a
 * no-op or a default until Initialize has run, and Dispose tears the shared instance down only for
 * the last wrapper on its key.
 */
namespace Janus.Crestron.Blaze.PowerZone
{
    /// <summary>
    /// Callers talk only to this wrapper, never to Blaze directly, so many wrappers can drive and
    /// observe one device over one connection.
    /// </summary>
    public class BlazeWrapper : System.IDisposable
    {
        public enum eConnectionStatus
        {
            Disconnected,
            Connected
        }
        /// <summary>
        /// Address, port and the key built from them are set by Initialize and stay null or zero
        /// until it runs, which Dispose relies on.
        /// </summary>
        private string _ipAddress;
        private ushort _port;
        private string _instanceId;
        /// <summary>
        /// Shared with every other wrapper using the same key, so commands and property changes
        /// sent through it affect all of them.
        /// </summary>
        private Blaze _instance;
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(BlazeWrapper).FullName);
        /// <summary>
        /// Registry of live Blaze instances keyed by "ip:port"; Initialize and Dispose read and
        /// change it only while holding its Acquire lock.
        /// </summary>
        public static Janus.ThreadSafe.TSDictionary<string, Blaze> _instances = new Janus.ThreadSafe.TSDictionary<string, Blaze>();
        /// <summary>
        /// Number of wrappers initialized per key, read by Dispose to decide whether the shared
        /// Blaze must be disposed; after the last dispose the key stays with a value of 0.
        /// </summary>
        public static Janus.ThreadSafe.TSDictionary<string, int> _wrapperCount = new Janus.ThreadSafe.TSDictionary<string, int>();
        /// <summary>
        /// Each event mirrors the Blaze event of the same name and is raised by the matching on...
        /// handler below with this wrapper as sender.
        /// </summary>
        public event ConnectionStatusHandler ConnectionStatusChanged;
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
        /// Nothing is connected here; Initialize must be called before commands, getters or events
        /// do anything.
        /// </summary>
        public BlazeWrapper() {
            DBG.i("new BlazeWrapper");
        }
        /// <summary>
        /// Before Initialize the getter returns the fixed text "BlazeWrapper" and the setter
        /// discards the value; after it, the ID lives on the shared Blaze instance.
        /// </summary>
        public string IntegrationID
        {
            get {
                if (_instance == null) {
                    return "BlazeWrapper";
                }
                return _instance.IntegrationID;
            }
            set {
                if (_instance == null) {
                    return;
                }
                _instance.IntegrationID = value;
            }
        }
        public bool Connected
        {
            get {
                if (_instance == null) {
                    return false;
                }
                return _instance.Connected;
            }
        }
        /// <summary>
        /// With port 23 the key is the IP text followed by ":23", so two wrappers given the same IP
        /// and port land on one Blaze instance.
        /// </summary>
        public void Initialize(global::Crestron.SimplSharp.SimplSharpString ipAddress, ushort port)
        {
            _ipAddress = ipAddress.ToString();
            _port = port;
            _instanceId = string.Format("{0}:{1}", _ipAddress, _port);
            DBG.d(string.Format("BlazeWrapper Initialize - {0}", _instanceId));
            // Remembers which instance this wrapper was subscribed to before, so that the
            // subscribe step below runs only when the instance changes.
            Blaze subscribed = _instance;
            // The count goes up only on this wrapper's first Initialize, so calling Initialize
            // again does not count the same wrapper twice.
            if (_instance == null) {
                using (_wrapperCount.Acquire()) {
                    _wrapperCount[_instanceId] = (_wrapperCount.ContainsKey(_instanceId) ? _wrapperCount[_instanceId] : 0) + 1;
                }
            }
            using (_instances.Acquire()) {
                // True when no wrapper has used this key yet, so this call must build the instance
                // and open the connection.
                bool created = !_instances.ContainsKey(_instanceId);
                if (!created) {
                    DBG.d(string.Format("BlazeWrapper Instance {0} already exists", _instanceId));
                    _instance = _instances[_instanceId];
                } else {
                    DBG.d(string.Format("BlazeWrapper Creating instance {0}", _instanceId));
                    _instance = new Blaze();
                    _instances.Add(_instanceId, _instance);
                }
                // A second Initialize on the same address finds this wrapper already subscribed,
                // so its handlers are not added again.
                if (_instance != subscribed) {
                    DBG.d(string.Format("BlazeWrapper Adding event listeners - {0}", _instanceId));
                    _instance.ConnectionStatusChanged += onConnectionStatusChanged;
                    _instance.AnalogIn12IsStereoChanged += onAnalogIn12IsStereoChanged;
                    _instance.AnalogIn34IsStereoChanged += onAnalogIn34IsStereoChanged;
                    _instance.ZoneABIsStereoChanged += onZoneABIsStereoChanged;
                    _instance.ZoneCDIsStereoChanged += onZoneCDIsStereoChanged;
                    _instance.PowerStatusChanged += onPowerStatusChanged;
                    _instance.SignalInStatusChanged += onSignalInStatusChanged;
                    _instance.SignalOutStatusChanged += onSignalOutStatusChanged;
                    _instance.AudioSwitchChanged += onAudioSwitchChanged;
                    _instance.VolumeNativeChanged += onVolumeNativeChanged;
                    _instance.VolumeAnalogChanged += onVolumeAnalogChanged;
                    _instance.VolumePercentageChanged += onVolumePercentageChanged;
                    _instance.MixCountChanged += onMixCountChanged;
                    _instance.MixInputVolumeNativeChanged += onMixInputVolumeNativeChanged;
                    _instance.MixInputVolumeAnalogChanged += onMixInputVolumeAnalogChanged;
                    _instance.MixInputVolumePercentageChanged += onMixInputVolumePercentageChanged;
                    _instance.DuckingModeChanged += onDuckingModeChanged;
                    _instance.MuteChanged += onMuteChanged;
                    _instance.InputSignalChanged += onInputSignalChanged;
                    _instance.ZoneSignalChanged += onZoneSignalChanged;
                    _instance.InputClipChanged += onInputClipChanged;
                }
                // Only the creator connects; a joining wrapper asks the already connected device
                // to resend its state, so its freshly added handlers receive current values.
                if (created) {
                    DBG.d(string.Format("BlazeWrapper Connecting to {0}", _instanceId));
                    _instance.Initialize(_ipAddress, port);
                } else {
                    _instance.SendGetState();
                }
            }
        }
        /// <summary>
        /// With an instance, the whole string goes to Blaze. Without one, it is split on ';', each
        /// part trimmed and split on spaces, and only parts whose first word contains "debug" in
        /// any letter case reach the debug console, so "Debug on; foo" passes only its first part.
        /// </summary>
        public void ConsoleCommand(global::Crestron.SimplSharp.SimplSharpString cmdString)
        {
            if (_instance != null) {
                _instance.ConsoleCommand(cmdString);
            } else {
                var cmdStrings = cmdString.ToString().Split(';');
                foreach (var c in cmdStrings) {
                    var cmd = c.Trim().Split(' ');
                    if (cmd[0].ToLower().Contains("debug")) {
                        Janus.Debug.Debug.ConsoleCommand(cmd);
                    }
                }
            }
        }
        /// <summary>
        /// This and the commands that follow forward to the shared instance and quietly do nothing
        /// if Initialize has not run.
        /// </summary>
        public void SetOutputDucking(int output, int duckingMode)
        {
            if (_instance == null) {
                return;
            }
            _instance.SetOutputDucking(output, duckingMode);
        }
        public void SetOutputToInput(int output, int input)
        {
            if (_instance == null) {
                return;
            }
            _instance.SetOutputToInput(output, input);
        }
        public void SetVolumeNativeLevel(ushort output, ushort value)
        {
            if (_instance == null) {
                return;
            }
            _instance.SetVolumeNativeLevel(output, value);
        }
        public void SetVolumePercentageLevel(ushort output, ushort value)
        {
            if (_instance == null) {
                return;
            }
            _instance.SetVolumePercentageLevel(output, value);
        }
        public void SetVolumeAnalogLevel(ushort output, ushort value)
        {
            if (_instance == null) {
                return;
            }
            _instance.SetVolumeAnalogLevel(output, value);
        }
        public void VolumeUp(ushort output)
        {
            if (_instance == null) {
                return;
            }
            _instance.VolumeUp(output);
        }
        public void VolumeDown(ushort output)
        {
            if (_instance == null) {
                return;
            }
            _instance.VolumeDown(output);
        }
        public void VolumeStop(ushort output)
        {
            if (_instance == null) {
                return;
            }
            _instance.VolumeStop(output);
        }
        public void MuteOn(ushort output)
        {
            if (_instance == null) {
                return;
            }
            _instance.MuteOn(output);
        }
        public void MuteOff(ushort output)
        {
            if (_instance == null) {
                return;
            }
            _instance.MuteOff(output);
        }
        public void MuteToggle(ushort output)
        {
            if (_instance == null) {
                return;
            }
            _instance.MuteToggle(output);
        }
        /// <summary>
        /// Power, identify and connection commands act on the one shared instance, so they affect
        /// every wrapper on the same address.
        /// </summary>
        public void SetPower(ushort state)
        {
            if (_instance == null) {
                return;
            }
            _instance.SetPower(state);
        }
        public void AlignPower()
        {
            if (_instance == null) {
                return;
            }
            _instance.AlignPower();
        }
        public void SetMixInputVolumeNativeLevel(ushort mix, ushort input, ushort value)
        {
            if (_instance == null) {
                return;
            }
            _instance.SetMixInputVolumeNativeLevel(mix, input, value);
        }
        public void SetMixInputVolumePercentageLevel(ushort mix, ushort input, ushort value)
        {
            if (_instance == null) {
                return;
            }
            _instance.SetMixInputVolumePercentageLevel(mix, input, value);
        }
        public void SetMixInputVolumeAnalogLevel(ushort mix, ushort input, ushort value)
        {
            if (_instance == null) {
                return;
            }
            _instance.SetMixInputVolumeAnalogLevel(mix, input, value);
        }
        public void IdentifyUnit(ushort state)
        {
            if (_instance == null) {
                return;
            }
            _instance.IdentifyUnit(state);
        }
        public void Connect()
        {
            if (_instance == null) {
                return;
            }
            _instance.Connect();
        }
        public void Disconnect()
        {
            if (_instance == null) {
                return;
            }
            _instance.Disconnect();
        }
        public void Reconnect()
        {
            if (_instance == null) {
                return;
            }
            _instance.Reconnect();
        }
        /// <summary>
        /// The getters return 0 or false before Initialize, so a caller cannot tell a missing
        /// instance from a real zero level.
        /// </summary>
        public ushort GetMixInputVolumeNative(ushort mixId, ushort inputId)
        {
            if (_instance == null) {
                return 0;
            }
            return _instance.GetMixInputVolumeNative(mixId, inputId);
        }
        public ushort GetVolumeNative(ushort outputId)
        {
            if (_instance == null) {
                return 0;
            }
            return _instance.GetVolumeNative(outputId);
        }
        public bool GetInputVisible(ushort inputId)
        {
            if (_instance == null) {
                return false;
            }
            return _instance.GetInputVisible(inputId);
        }
        /// <summary>
        /// Reads the mix count from the shared instance; 0 before Initialize.
        /// </summary>
        public ushort MixCount
        {
            get {
                if (_instance == null) {
                    return 0;
                }
                return _instance.MixCount;
            }
        }
        /// <summary>
        /// Every on... handler re-raises with this wrapper as sender instead of the Blaze object,
        /// and the null check skips raising when nobody has subscribed.
        /// </summary>
        private void onConnectionStatusChanged(object sender, ConnectionStatusEventArgs args)
        {
            if (this.ConnectionStatusChanged != null) {
                this.ConnectionStatusChanged(this, args);
            }
        }
        private void onAnalogIn12IsStereoChanged(object sender, IntegerEventArgs args)
        {
            if (this.AnalogIn12IsStereoChanged != null) {
                this.AnalogIn12IsStereoChanged(this, args);
            }
        }
        private void onAnalogIn34IsStereoChanged(object sender, IntegerEventArgs args)
        {
            if (this.AnalogIn34IsStereoChanged != null) {
                this.AnalogIn34IsStereoChanged(this, args);
            }
        }
        private void onZoneABIsStereoChanged(object sender, IntegerEventArgs args)
        {
            if (this.ZoneABIsStereoChanged != null) {
                this.ZoneABIsStereoChanged(this, args);
            }
        }
        private void onZoneCDIsStereoChanged(object sender, IntegerEventArgs args)
        {
            if (this.ZoneCDIsStereoChanged != null) {
                this.ZoneCDIsStereoChanged(this, args);
            }
        }
        /// <summary>
        /// String status events pass the Blaze arguments through unchanged.
        /// </summary>
        private void onPowerStatusChanged(object sender, StringEventArgs args)
        {
            if (this.PowerStatusChanged != null) {
                this.PowerStatusChanged(this, args);
            }
        }
        private void onSignalInStatusChanged(object sender, StringEventArgs args)
        {
            if (this.SignalInStatusChanged != null) {
                this.SignalInStatusChanged(this, args);
            }
        }
        private void onSignalOutStatusChanged(object sender, StringEventArgs args)
        {
            if (this.SignalOutStatusChanged != null) {
                this.SignalOutStatusChanged(this, args);
            }
        }
        /// <summary>
        /// Output events carry the zone or output the change applies to, again passed through
        /// unchanged.
        /// </summary>
        private void onAudioSwitchChanged(object sender, OutputEventArgs args)
        {
            if (this.AudioSwitchChanged != null) {
                this.AudioSwitchChanged(this, args);
            }
        }
        private void onVolumeNativeChanged(object sender, OutputEventArgs args)
        {
            if (this.VolumeNativeChanged != null) {
                this.VolumeNativeChanged(this, args);
            }
        }
        private void onVolumeAnalogChanged(object sender, OutputEventArgs args)
        {
            if (this.VolumeAnalogChanged != null) {
                this.VolumeAnalogChanged(this, args);
            }
        }
        private void onVolumePercentageChanged(object sender, OutputEventArgs args)
        {
            if (this.VolumePercentageChanged != null) {
                this.VolumePercentageChanged(this, args);
            }
        }
        private void onMixCountChanged(object sender, IntegerEventArgs args)
        {
            if (this.MixCountChanged != null) {
                this.MixCountChanged(this, args);
            }
        }
        /// <summary>
        /// Mix input events carry both mix and input identifiers from Blaze.
        /// </summary>
        private void onMixInputVolumeNativeChanged(object sender, MixInputEventArgs args)
        {
            if (this.MixInputVolumeNativeChanged != null) {
                this.MixInputVolumeNativeChanged(this, args);
            }
        }
        private void onMixInputVolumeAnalogChanged(object sender, MixInputEventArgs args)
        {
            if (this.MixInputVolumeAnalogChanged != null) {
                this.MixInputVolumeAnalogChanged(this, args);
            }
        }
        private void onMixInputVolumePercentageChanged(object sender, MixInputEventArgs args)
        {
            if (this.MixInputVolumePercentageChanged != null) {
                this.MixInputVolumePercentageChanged(this, args);
            }
        }
        private void onDuckingModeChanged(object sender, OutputEventArgs args)
        {
            if (this.DuckingModeChanged != null) {
                this.DuckingModeChanged(this, args);
            }
        }
        private void onMuteChanged(object sender, OutputEventArgs args)
        {
            if (this.MuteChanged != null) {
                this.MuteChanged(this, args);
            }
        }
        /// <summary>
        /// Input events are forwarded the same way for signal and clip changes.
        /// </summary>
        private void onInputSignalChanged(object sender, InputEventArgs args)
        {
            if (this.InputSignalChanged != null) {
                this.InputSignalChanged(this, args);
            }
        }
        private void onZoneSignalChanged(object sender, OutputEventArgs args)
        {
            if (this.ZoneSignalChanged != null) {
                this.ZoneSignalChanged(this, args);
            }
        }
        private void onInputClipChanged(object sender, InputEventArgs args)
        {
            if (this.InputClipChanged != null) {
                this.InputClipChanged(this, args);
            }
        }
        /// <summary>
        /// Runs the managed teardown and stops the finalizer, which this class does not define
        /// anyway.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
        /// <summary>
        /// With disposing false nothing is touched, because the registry and the shared instance
        /// are managed objects.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing) {
                return;
            }
            DBG.d(string.Format("BlazeWrapper Dispose - {0}", _instanceId));
            // The decision, the teardown and the count change hold the registry lock, so a wrapper
            // disposing or initializing on the same address at the same time cannot cross them.
            using (_instances.Acquire()) {
                // With a count of 2 this wrapper is not last; with 1 or no entry it is. If
                // Initialize never ran, the key is null and this is false, so nothing shared is
                // disposed or removed.
                bool lastWrapper = (_instanceId != null) && (!_wrapperCount.ContainsKey(_instanceId) || !(_wrapperCount[_instanceId] > 1));
                // Handlers are always removed, so a disposed wrapper stops raising events even
                // while other wrappers keep the instance alive.
                if (_instance != null) {
                    _instance.ConnectionStatusChanged -= onConnectionStatusChanged;
                    _instance.AnalogIn12IsStereoChanged -= onAnalogIn12IsStereoChanged;
                    _instance.AnalogIn34IsStereoChanged -= onAnalogIn34IsStereoChanged;
                    _instance.ZoneABIsStereoChanged -= onZoneABIsStereoChanged;
                    _instance.ZoneCDIsStereoChanged -= onZoneCDIsStereoChanged;
                    _instance.PowerStatusChanged -= onPowerStatusChanged;
                    _instance.SignalInStatusChanged -= onSignalInStatusChanged;
                    _instance.SignalOutStatusChanged -= onSignalOutStatusChanged;
                    _instance.AudioSwitchChanged -= onAudioSwitchChanged;
                    _instance.VolumeNativeChanged -= onVolumeNativeChanged;
                    _instance.VolumeAnalogChanged -= onVolumeAnalogChanged;
                    _instance.VolumePercentageChanged -= onVolumePercentageChanged;
                    _instance.MixCountChanged -= onMixCountChanged;
                    _instance.MixInputVolumeNativeChanged -= onMixInputVolumeNativeChanged;
                    _instance.MixInputVolumeAnalogChanged -= onMixInputVolumeAnalogChanged;
                    _instance.MixInputVolumePercentageChanged -= onMixInputVolumePercentageChanged;
                    _instance.DuckingModeChanged -= onDuckingModeChanged;
                    _instance.MuteChanged -= onMuteChanged;
                    _instance.InputSignalChanged -= onInputSignalChanged;
                    _instance.ZoneSignalChanged -= onZoneSignalChanged;
                    _instance.InputClipChanged -= onInputClipChanged;
                    // Only the last wrapper disposes the Blaze object; earlier ones leave it
                    // running for the others.
                    if (lastWrapper) {
                        _instance.Dispose();
                        _instance = null;
                    }
                }
                // Removing the key lets a later Initialize on the same address create and connect
                // a new instance.
                if (lastWrapper) {
                    _instances.Remove(_instanceId);
                }
                // Example with two wrappers on one key: the counts after Initialize are 1 then 2;
                // the first Dispose sees 2, keeps the instance and lowers it to 1; the second sees
                // 1, disposes it, removes the key and lowers the count to 0.
                using (_wrapperCount.Acquire()) {
                    if (_instanceId != null) {
                        _wrapperCount[_instanceId] = (_wrapperCount.ContainsKey(_instanceId) ? _wrapperCount[_instanceId] : 0) - 1;
                    }
                }
            }
        }
    }
}
