// Stand-in for the control system SDK's driver framework types (Crestron.RAD.*) that the gateway
// driver uses; the real ones come with the control system, which is not here. The gateway writes
// one line to standard output when a device is paired or removed and when its connection state
// changes, as the control system would show them.
using System;
using System.Collections.Generic;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Transports;

namespace Crestron.RAD.Common.Transports
{
    public interface ISerialTransport
    {
        void Stop();
    }

    public class GenericTransport : ISerialTransport
    {
        public void Stop()
        {
            // The stand-in opens nothing, so there is nothing to stop.
        }
    }
}

namespace Crestron.RAD.Common.BasicDriver
{
    /// <summary>
    /// A driver the control system loads; it holds the connection state the driver reports.
    /// </summary>
    public abstract class ABasicDriver : IDisposable
    {
        public bool IsConnected { get; private set; }

        protected void ConnectionChanged(bool connected)
        {
            IsConnected = connected;
        }

        public virtual void Dispose()
        {
            IsConnected = false;
        }
    }
}

namespace Crestron.RAD.DeviceTypes.Gateway
{
    public class GatewayPairedDeviceInformation
    {
        public GatewayPairedDeviceInformation(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; private set; }

        public string Name { get; private set; }
    }

    public abstract class AGateway
    {
        public ISerialTransport ConnectionTransport { get; set; }

        public byte Id { get; set; }

        public AGatewayProtocol Protocol { get; set; }
    }

    public abstract class AGatewayProtocol : IDisposable
    {
        private readonly List<GatewayPairedDeviceInformation> _devices = new List<GatewayPairedDeviceInformation>();

        protected AGatewayProtocol(ISerialTransport transport, byte id)
        {
        }

        public bool IsConnected { get; private set; }

        public GatewayPairedDeviceInformation[] Devices
        {
            get {
                lock (_devices) {
                    return _devices.ToArray();
                }
            }
        }

        public virtual void Initialize(object driverData)
        {
        }

        protected virtual void ConnectionChanged(bool connected)
        {
            IsConnected = connected;
            Console.WriteLine("Gateway: " + (connected ? "connected" : "disconnected"));
        }

        protected void AddPairedDevice(GatewayPairedDeviceInformation device, ABasicDriver driver)
        {
            lock (_devices) {
                if (_devices.Exists(d => d.Id == device.Id)) {
                    throw new InvalidOperationException(device.Id + " is already paired");
                }
                _devices.Add(device);
            }
            Console.WriteLine("Gateway: " + device.Name + " paired (" + device.Id + ")");
        }

        protected void RemovePairedDevice(string id)
        {
            foreach (GatewayPairedDeviceInformation device in Devices) {
                if (device.Id == id) {
                    lock (_devices) {
                        _devices.Remove(device);
                    }
                    Console.WriteLine("Gateway: " + device.Name + " removed");
                }
            }
        }

        public virtual void Dispose()
        {
            foreach (GatewayPairedDeviceInformation device in Devices) {
                RemovePairedDevice(device.Id);
            }
        }
    }
}
