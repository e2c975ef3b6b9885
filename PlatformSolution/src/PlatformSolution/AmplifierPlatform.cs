using System;
using ExtensionSolution;
using Janus.Crestron.Blaze.PowerZone;

namespace PlatformSolution
{
  /// <summary>
  /// The gateway driver that the control system loads; each mixer is an Extension.
  /// </summary>
  public class AmplifierPlatform : Platform
  {
    protected override IMixInputsExtension createExtension(String id, String name)
    {
      return new Extension(id, name);
    }
  }
}
