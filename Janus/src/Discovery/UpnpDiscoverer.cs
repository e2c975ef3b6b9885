/*
 * Finds UPnP devices with SSDP over the multicast UDP group. Once the socket reports it is
 * connected, an M-SEARCH goes out and is repeated every 10 seconds until the socket disconnects.
 * Each "200 OK" reply with a LOCATION header has the host taken from that URL. The device
 * description XML is then fetched over HTTP and read into a UpnpDevice, which is handed to
 * RaiseDiscovery.
 */
namespace Janus.Discovery
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Janus.Comms;
    using Janus.Debug;
    using Janus.Timer;
    using Janus.Xml;

    public class UpnpDiscoverer : Discoverer<UpnpDevice>
    {
        /// <summary>
        /// Set when the UDP socket reports CONNECTED and cleared when it reports DISCONNECTED.
        /// </summary>
        private bool _discoveryOn;
        private string _serviceType;
        /// <summary>
        /// Replaced on every search, and stopped and cleared when the socket disconnects.
        /// </summary>
        private AsyncTimer _PollingTimer;

        private Janus.Comms.UDP udp = new Comms.UDP();
        private Janus.Comms.HTTPClient httpFetch = new Comms.HTTPClient();
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Discoverer<UpnpDevice>).FullName);

        public UpnpDiscoverer() { }
        public override void StartDiscovery()
        {
            // Searches with an empty service type.
            StartDiscovery("");
        }

        public virtual void StartDiscovery(string serviceType)
        {
            DBG.i("Starting discovery");
            
            _serviceType = serviceType;

            udp.DataRX += DataReceive;
            udp.SocketStatusChange += OnConnectionChange;
            // The SSDP multicast group and port. Searching starts only when the status callback
            // reports the socket connected.
            udp.ConnectTo("239.255.255.250", 1900);
        }

        private void OnConnectionChange(Janus.Comms.Socket socket, Comms.Socket.J_SocketStatus status)
        {
            if (Comms.Socket.J_SocketStatus.CONNECTED == status)
            {
                _discoveryOn = true;
                MSearch();
            } 
            else if (Comms.Socket.J_SocketStatus.DISCONNECTED == status)
            {
                _discoveryOn = false;
                if (_PollingTimer != null)
                {
                    _PollingTimer.Stop();
                    _PollingTimer = null;
                }
            }

        }

        public bool DiscoveryOn { get { return _discoveryOn; } }

        public override void StopDiscovery()
        {
            DBG.i("Stopping discovery");
            // The flag and the polling timer are cleared in the status callback when the socket
            // reports it has disconnected.
            udp.Disconnect();
        }

        private void MSearch()
        {
            DBG.d("Sending M-SEARCH");
            // MX:3 lets devices spread their replies over up to 3 seconds; ST carries the service
            // type given to StartDiscovery.
            var mSearch = "M-SEARCH * HTTP/1.1\r\n" +
                             "HOST: 239.255.255.250:1900\r\n" +
                             "ST: " + _serviceType + "\r\n" +
                             "MAN:\"ssdp:discover\"\r\n" +
                             "MX:3\r\n" +
                             "\r\n";
            var sdata = ASCIIEncoding.ASCII.GetBytes(mSearch);

            udp.SendData(sdata);

            // The timer that calls back into MSearch is itself stopped here and replaced, so
            // searches go out every 10 seconds while the socket is connected.
            if (_PollingTimer != null)
            {
                // cancel the current timer
                _PollingTimer.Stop();
            }

            // start a new timer
            StartNewPollTimer();
        }

        private void StartNewPollTimer()
        {
            _PollingTimer = new AsyncTimer("DiscoveryPollingTimer");
            _PollingTimer.Callback = TimerCalledBack;
            _PollingTimer.Start(10000);  // 10 seconds
        }

        private void TimerCalledBack(AsyncTimer from)
        {
            MSearch();
        }

        private void DataReceive(Janus.Comms.Socket socket, byte[] theData)
        {
            string inData = Encoding.ASCII.GetString(theData, 0, theData.Length);

            // Only datagrams holding a "200 OK" status line are handled; all others are ignored.
            if (inData.Contains("HTTP/1.1 200 OK")) 
            {
                // Searching a lower-cased copy matches the header in any case; ASCII lower-casing
                // keeps every position, so the index is valid in inData.
                var idx = inData.ToLower().IndexOf("location:");

                DBG.d("DataReceive: " + inData);

                if (-1 != idx)
                {
                    // Skips the nine characters of "location:" and any spaces after them.
                    var loc = inData.Substring(idx + 9).TrimStart();

                    DBG.d("location: " + loc);
                    
                    idx = loc.IndexOf("\r\n");
                    if (-1 != idx)
                    {
                        // The header value ends at the first CR LF.
                        loc = loc.Substring(0, idx).Trim();
                    }
                    
                    if (loc.Length > 7)
                    {
                        var ips = loc.Substring(7);  // strip off the "http://"

                        if (-1!=ips.IndexOf(":"))
                        {
                            ips = ips.Substring(0, ips.IndexOf(":"));  // strip off the port

                            string responseData = null;
                            try
                            {
                                // The GET blocks the thread that delivered the datagram. A failure
                                // is logged, and this reply is dropped.
                                responseData = httpFetch.GetRequest(loc, (Dictionary<string, string>)null);  // GET the UPNP device's description XML
                            }
                            catch (Exception e)
                            {
                                Janus.Debug.Debug.LogException(e);
                                DBG.w("Unable to GET uPnP device at location: " + loc);
                            }

                            if (responseData != null)
                            {
                                DBG.d("Returning: " + ips);

                                UpnpDevice device = null;
                                try
                                {
                                    // A failure while parsing is logged.
                                    Element xmlDocument = Element.Parse(responseData);

                                    Element deviceEle = xmlDocument.GetElement("device");
                                    device = new UpnpDevice();
                                    device.DeviceType = deviceEle.GetElement("deviceType").GetValueAsString();
                                    device.FriendlyName = deviceEle.GetElement("friendlyName").GetValueAsString();
                                    device.Manufacturer = deviceEle.GetElement("manufacturer").GetValueAsString();
                                    device.ManufacturerUrl = deviceEle.GetElement("manufacturerURL").GetValueAsString();
                                    device.ModelDescription = deviceEle.GetElement("modelDescription").GetValueAsString();
                                    device.ModelName = deviceEle.GetElement("modelName").GetValueAsString();
                                    device.ModelNumber = deviceEle.GetElement("modelNumber").GetValueAsString();
                                    device.SerialNumber = deviceEle.GetElement("serialNumber").GetValueAsString();
                                    device.Udn = deviceEle.GetElement("UDN").GetValueAsString();
                                    device.Ip = ips;

                                    DBG.i("Found " + device.Manufacturer + " " + device.ModelName);
                                }
                                catch (Exception e)
                                {
                                    Janus.Debug.Debug.LogException(e);
                                }

                                // A device is raised only if it was created before any exception.
                                if (device != null)
                                {
                                    RaiseDiscovery(device);
                                }
                            }
                        }   
                    }
                }
            }
        }
    }
}
