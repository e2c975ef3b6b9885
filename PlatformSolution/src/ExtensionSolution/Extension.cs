using System;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.DeviceTypes.Gateway;
using Janus.Crestron.Blaze.PowerZone;

namespace ExtensionSolution
{
  /// <summary>
  /// The sub-device for one amplifier mixer, paired with the control system through the gateway.
  /// </summary>
  public class Extension : ABasicDriver, IMixInputsExtension
  {
    public Extension(String id, String name)
    {
      PairedDeviceInformation = new GatewayPairedDeviceInformation(id, name);
    }

    public object PairedDeviceInformation { get; private set; }

    public ushort MixId { get; set; }

    public BlazeWrapper CoreDriver { get; set; }

    public bool Added { get; set; }

    public void SetConnectionStatus(bool connected)
    {
      ConnectionChanged(connected);
    }

    public override void Dispose()
    {
      CoreDriver = null;
      base.Dispose();
    }
  }
}
