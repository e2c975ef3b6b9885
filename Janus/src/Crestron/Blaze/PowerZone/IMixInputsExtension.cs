/*
 * Declares a disposable contract for an extension bound to a mix id and core driver, told of
 * connection changes.
 */
using System;


namespace Janus.Crestron.Blaze.PowerZone
{
    public interface IMixInputsExtension : IDisposable
    {
        object PairedDeviceInformation { get; }
        ushort MixId { get; set; }
        BlazeWrapper CoreDriver { get; set; }
        bool Added { get; set; }
        void SetConnectionStatus(bool connected);
    }
}
