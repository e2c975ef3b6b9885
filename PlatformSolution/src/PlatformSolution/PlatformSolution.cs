/*
 * Bridges a gateway protocol to a core driver reached at a given address and port, and exposes up
 * to eight mixers as paired extension devices. A subclass of Platform supplies the factory, and
 * Platform.Initialize builds the transport and protocol and then calls InitializeCore.
 * InitializeCore creates an extension for each of mixers 1 to 8 and stores it by its paired-device
 * Id. It then registers with the gateway only those mixers whose number is within the core's
 * current mix count, and repeats this whenever the count changes. Connection changes, whether from
 * the core's event or from a delayed timer, go to the base gateway and then to every stored
 * extension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.SimplSharp;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.Gateway;
using Crestron.RAD.Common.BasicDriver;
using Janus.Crestron.Blaze.PowerZone;
using ExtensionSolution;
using Janus.Timer;

namespace PlatformSolution
{
  public class PlatformProtocol : AGatewayProtocol
  {
    private readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(PlatformProtocol).FullName);
    /// <summary>
    /// Created by startConnectionChangedTimer and cleared once its callback runs or on Dispose.
    /// </summary>
    private AsyncTimer _connectedTimer;
    protected String _ipAddress;
    protected int _port;
    /// <summary>
    /// Splits on single spaces and forwards only when the first word contains "debug", ignoring
    /// case; for example "setdebug on" passes both words on.
    /// </summary>
    public void ConsoleCommand(SimplSharpString cmd) {
        String[] args = cmd.ToString().Split(' ');
        if (args[0].ToLower().Contains("debug")) {
            Janus.Debug.Debug.ConsoleCommand(args);
        }
    }


    private BlazeWrapper _coreDriver = new BlazeWrapper();
    /// <summary>
    /// Holds every created extension, registered with the gateway or not, so connection status
    /// reaches all of them.
    /// </summary>
    private readonly Dictionary<String, IMixInputsExtension> _pairedExtensions = new Dictionary<String, IMixInputsExtension>();

    public PlatformProtocol(ISerialTransport transport, byte id, IPAddress ipAddress, ushort port)
      : base(transport, id)
    {
      DBG.d("new PlatformSolutionProtocol");
      _ipAddress = ipAddress.ToString();
      _port = port;
      // The supplied transport is stopped; device traffic goes through _coreDriver, which gets the
      // stored address and port in InitializeCore.
      transport.Stop();
    }

    /// <summary>
    /// Any pending timer is stopped before a new one is made, so only the latest one reports.
    /// </summary>
    private void startConnectionChangedTimer()
    {
      if (_connectedTimer != null)
      {
        _connectedTimer.Stop();
      }
      _connectedTimer = new AsyncTimer("ConnectionStatusChanged");
      _connectedTimer.Callback = ConnectionChanged;
      _connectedTimer.CreateTimer(1000);
    }

    /// <summary>
    /// Pushes the core's current Connected value through the bool overload, then stops and clears
    /// the timer so it reports only once.
    /// </summary>
    protected void ConnectionChanged(AsyncTimer firedBy)
    {
      ConnectionChanged(_coreDriver.Connected);

      if (_connectedTimer != null)
      {
        _connectedTimer.Stop();
        _connectedTimer = null;
      }
    }

    protected override void ConnectionChanged(bool connected)
    {
      DBG.i(string.Format("ConnectionChanged: {0}", connected));
      // The base status is updated before the extensions, so an extension that reads IsConnected
      // sees the new value.
      base.ConnectionChanged(connected);
      foreach (var ext in _pairedExtensions.Values)
      {
        ext.SetConnectionStatus(connected);
      }
    }

    private void _onConnectionStateFeedback(object sender, ConnectionStatusEventArgs args)
    {
      ConnectionChanged(args.State == BlazeWrapper.eConnectionStatus.Connected);
    }

    /// <summary>
    /// Registers mixers 1 to the new count; if the count goes from 2 to 4, mixers 3 and 4 are
    /// added, while 1 and 2 only get a status refresh.
    /// </summary>
    private void _onMixCountFeedback(object sender, IntegerEventArgs args)
    {
      _tryAddPairedExtensionDevices(args.Value);
    }

    public override void Initialize(object driverData)
    {
      DBG.i("PlatformSolutionProtocol - Initialize");
      base.Initialize(driverData);
    }

    /// <summary>
    /// Events are hooked before the extensions exist. The closing timer reports the core's
    /// Connected state even if no connection event has arrived.
    /// </summary>
    public void InitializeCore(Func<String, string, IMixInputsExtension> createExtension)
    {
      _coreDriver.Initialize(_ipAddress, (ushort)_port);
      _coreDriver.ConnectionStatusChanged += _onConnectionStateFeedback;
      _coreDriver.MixCountChanged += _onMixCountFeedback;
      for (ushort i = 1; i <= 8; ++i)
      {
        IMixInputsExtension ext = _createExtensionDevice(i, createExtension);
        if (ext != null)
        {
          _storeExtensionDevice(ext);
        }
        else
        {
          DBG.e(String.Format("InitializeCore - Could not create extension"));
        }
      }
      _tryAddPairedExtensionDevices();
      startConnectionChangedTimer();
    }

    public void Disconnect()
    {
      DBG.d("Disconnect");
      _coreDriver.Disconnect();
    }

    /// <summary>
    /// Builds the id and name from the mixer number; with IntegrationID 5 and mixer 3 this gives
    /// "Extension_5_Mixer_3" and "Mixer 3". The extension gets its MixId and shares this protocol's
    /// core driver.
    /// </summary>
    private IMixInputsExtension _createExtensionDevice(ushort mixId, Func<String, string, IMixInputsExtension> createExtension)
    {
      DBG.d(String.Format("_createExtensionDevice for mixer {0}", mixId));
      string extensionName = String.Format("Mixer {0}", mixId);
      string extensionId = String.Format("Extension_{0}_Mixer_{1}", _coreDriver.IntegrationID, mixId);
      DBG.d(String.Format("_createExtensionDevice extensionName {0}", extensionName));
      DBG.d(String.Format("_createExtensionDevice extensionId {0}", extensionId));
      if (createExtension == null)
        DBG.d(String.Format("createExtension null extensionId {0}", extensionId));
      // A null from the factory is passed back, so the caller skips this mixer.
      IMixInputsExtension newMixInputsExtension = createExtension(extensionId, extensionName);
      if (newMixInputsExtension != null)
        DBG.d(String.Format("_createExtensionDevice newInterfaceExtension Created", mixId));
      else
      {
        DBG.e(String.Format("_createExtensionDevice ERROR for newInterfaceExtension", mixId));
        return null;
      }
      newMixInputsExtension.MixId = mixId;
      newMixInputsExtension.CoreDriver = _coreDriver;
      DBG.d(String.Format("_createExtensionDevice for mixer {0} Extension Created 2", mixId));
      return newMixInputsExtension;
    }

    private void _storeExtensionDevice(IMixInputsExtension extensionDevice)
    {
      DBG.d("_storeExtensionDevice " + extensionDevice);
      var extensionDeviceInfo = extensionDevice.PairedDeviceInformation as GatewayPairedDeviceInformation;
      var id = extensionDeviceInfo.Id;
      // When an Id is already present, the first stored extension is kept and the later one is
      // ignored.
      if (_pairedExtensions.ContainsKey(id))
      {
        return;
      }
      _pairedExtensions.Add(id, extensionDevice);
    }

    /// <summary>
    /// A count of zero or less adds nothing. Only ids stored by InitializeCore match, so a count of
    /// 10 still registers at most mixers 1 to 8.
    /// </summary>
    private void _tryAddPairedExtensionDevices(int mixers)
    {
      DBG.d("_tryAddPairedExtensionDevices Num of Mixers" + mixers.ToString());
      for (ushort i = 1; i <= mixers; ++i)
      {
        String id = String.Format("Extension_{0}_Mixer_{1}", _coreDriver.IntegrationID, i);
        if (_pairedExtensions.ContainsKey(id))
        {
          _addPairedExtensionDevice(_pairedExtensions[id]);
        }
      }
    }

    private void _tryAddPairedExtensionDevices()
    {
      _tryAddPairedExtensionDevices(_coreDriver.MixCount);
    }

    /// <summary>
    /// An extension already marked Added only gets a status refresh. If its Id is already in the
    /// base Devices, it is marked Added without being registered again. Otherwise any old
    /// registration is removed and the device is added.
    /// </summary>
    private void _addPairedExtensionDevice(IMixInputsExtension pairedDevice)
    {
      var extensionDeviceInfo = pairedDevice.PairedDeviceInformation as GatewayPairedDeviceInformation;
      var id = extensionDeviceInfo.Id;

            
      if (pairedDevice.Added)
      {
        DBG.d("Device " + id + " already added");
        pairedDevice.SetConnectionStatus(IsConnected);
        return;
      }
      DBG.d("_addPairedExtensionDevice " + id);
      bool found = false;

      foreach (var device in Devices)
      {
        if (device.Id == id)
        {
          found = true;
          break;
        }
      }

      if (found) //connection dropped
      {
        DBG.w("Device " + id + " already registered");
        pairedDevice.Added = true;

      }
      else           //connection is new
      {
        try
        {
          // The removal has its own try, so a failed removal is logged and the add still runs.
          try
          {
            RemovePairedDevice(id);
          }
          catch (Exception ex)
          {
            DBG.w("Didn't like removing device " + id + ": " + ex.ToString());
          }
          // Each extension must derive from ABasicDriver for this cast to succeed.
          AddPairedDevice(pairedDevice.PairedDeviceInformation as GatewayPairedDeviceInformation, (ABasicDriver)pairedDevice);
          pairedDevice.SetConnectionStatus(IsConnected);
          DBG.i("Device " + id + " now added");
          pairedDevice.Added = true;
        }
        catch (Exception)
        {
          // Added stays false here, so the next mix count change tries this device again.
          DBG.w("Paired device " + id + " apparently already registered");
        }
      }
      pairedDevice.SetConnectionStatus(IsConnected);
    }

    public override void Dispose()
    {
      DBG.d("GatewayProtocol Dispose");
      // The timer is stopped first, so its callback cannot run against a core driver that is being
      // disposed.
      if (_connectedTimer != null)
      {
        _connectedTimer.Stop();
        _connectedTimer = null;
      }
      // Each stored value must be an Extension, or this loop throws an InvalidCastException.
      foreach (Extension ext in _pairedExtensions.Values)
      {
        ext.Dispose();
      }
      if (_coreDriver != null)
      {
        // Handlers are detached before the core is disposed, so no further events reach this
        // protocol.
        _coreDriver.ConnectionStatusChanged -= _onConnectionStateFeedback;
        _coreDriver.MixCountChanged -= _onMixCountFeedback;
        _coreDriver.Dispose();
        _coreDriver = null;
      }
      base.Dispose();
    }
  }

  public abstract class Platform : AGateway
  {
    protected abstract IMixInputsExtension createExtension(String id, String name);

    public Platform()
      : base()
    { }

    public void Initialize(IPAddress ipAddress, int port)
    {
      ConnectionTransport = new GenericTransport();
      // The port is narrowed to ushort without a check, so 65536 becomes 0.
      var protocol = new PlatformProtocol(ConnectionTransport, Id, ipAddress, (ushort)port);
      // Protocol is assigned before InitializeCore, so the gateway already holds the protocol when
      // the extensions are registered through it.
      Protocol = protocol;
      protocol.InitializeCore(createExtension);
    }
  }
}
