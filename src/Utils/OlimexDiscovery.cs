/*
 * Finds devices on the local network by sending a short UDP discovery datagram, by IPv4 broadcast
 * or IPv6 all-nodes multicast, and collecting replies for as long as they keep arriving within a
 * second of each other. Each reply whose payload equals DISCOVERY_RESPONSE and that comes from a
 * non-local address becomes a Service, whose details are then fetched over HTTP from its /info
 * endpoint. Results are merged into an observable collection shared with the caller, while
 * olimexServices tracks the entries this class added so that only those are pruned when an IPv4
 * pass no longer sees them.
 */
namespace BraviLin.Utils
{
    using log4net;
    using Models;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// Pairs a received datagram's payload with the endpoint it came from.
    /// </summary>
    class UDPResponse
    {
        public byte[] data;
        public IPEndPoint inEndpoint;
        public UDPResponse(byte[] data, IPEndPoint inEndpoint)
        {
            this.data = data;
            this.inEndpoint = inEndpoint;
        }

    };





    class OlimexDiscovery
    {
        private const string SERVICE_PROTOCOL = "_http._tcp.local.";
        private const string VENDOR_NAME = "ElteTor";
        private const string DISCOVERY_STRING = "Volt";
        private const string DISCOVERY_RESPONSE = "Server";
        public const int DISCOVERY_PORT = 22099;
        private const int TIMEOUT = 10000;

        /// <summary>
        /// Meant to stay index-aligned with the caller's collection: queryResponses removes and
        /// inserts here at an index found in services, and pruning removes only entries listed
        /// here, so entries added to the shared collection by other code stay.
        /// </summary>
        private List<Service> olimexServices = new List<Service>();

        public async Task queryResponses(List<UDPResponse> responses, bool removeOld, ObservableCollection<Service> services) {
            List<Service> discoveredServices = new List<Service>();
            var localIPs = Dns.GetHostAddresses(Dns.GetHostName());


            foreach (UDPResponse res in responses)
            {
                // Local addresses are skipped so the host never lists itself; the sender's own
                // outgoing datagram also fails the payload comparison.
                if (Encoding.UTF8.GetString(res.data).Equals(DISCOVERY_RESPONSE) && !localIPs.Contains(res.inEndpoint.Address))
                {
                    var new_service = new Service(res.inEndpoint.Address);
                    discoveredServices.Add(new_service);

                    try
                    {
                        new_service.Device = await GetDeviceInfo(new_service);

                        // Single throws when no listed device has this MAC (a device without one
                        // matches none), or more than one does.
                        // The catch then appends the device as new, otherwise it replaces the old
                        // entry in place.
                        var oldService = services.Single(serv => serv.Equals(new_service));

                        var index = services.IndexOf(oldService);
                        services.RemoveAt(index);
                        olimexServices.RemoveAt(index);

                        // The replacement keeps the old entry's IPv4 address if it had one,
                        // otherwise its IPv6 address.
                        if (oldService.IPv4 != null)
                        {
                            new_service.IPv4 = oldService.IPv4;
                        }
                        else
                        {
                            new_service.IPv6 = oldService.IPv6;
                        }

                        services.Insert(index, new_service);
                        olimexServices.Insert(index, new_service);

                       

                    }
                    catch (Exception e)
                    {
                        // GetDeviceInfo catches its own errors, so this call returns an empty
                        // Device instead of throwing out of the catch.
                        new_service.Device = await GetDeviceInfo(new_service);
                        services.Add(new_service);
                        olimexServices.Add(new_service);
                    }
                }
            }


            // Only IPv4Discovery asks for pruning; removals are collected first because removing
            // from olimexServices while enumerating it would throw.
            if (removeOld)
            {
                var removeList = new List<Service>();
                foreach(Service serv in olimexServices)
                {
                    if (!discoveredServices.Contains(serv))
                    {
                        removeList.Add(serv);
                    }
                }
                foreach (Service serv in removeList)
                {
                    services.Remove(serv);
                    olimexServices.Remove(serv);
                }
               
            }
            
           
        }
        public async Task IPv4Discovery(ObservableCollection<Service> services)
        {
            byte[] data = Encoding.UTF8.GetBytes(DISCOVERY_STRING);
            IPEndPoint ep = new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, DISCOVERY_PORT);
            var localEp = new IPEndPoint(IPAddress.Any, DISCOVERY_PORT);
            var inEndPoint = new IPEndPoint(IPAddress.Any, DISCOVERY_PORT);
            using (var udpServer = new UdpClient()) {
                // Both clients bind the same port with address reuse, so replies to a datagram
                // sent from DISCOVERY_PORT reach the listener bound there. The listener is bound
                // before sending so early replies are not missed.
                udpServer.ExclusiveAddressUse = false;
                udpServer.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udpServer.Client.Bind(localEp);
                udpServer.Client.ReceiveTimeout = 1000;

                using (var client = new UdpClient())
                {
                    client.ExclusiveAddressUse = false;
                    client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    client.Client.Bind(localEp);
                    // The count 4 is the byte length of DISCOVERY_STRING; it must change if the
                    // string does.
                    client.Send(data, 4, ep);
                    client.Close();
                }
                var result = WaitForResponses(udpServer, inEndPoint);
                await queryResponses(result, true, services);
            };
        }

        public async Task IPv6Discovery(ObservableCollection<Service> services)
        {
            byte[] data = Encoding.UTF8.GetBytes(DISCOVERY_STRING);

            // Stays IPv6Any when no local IPv6 address qualifies; otherwise the first address that
            // is neither link-local nor Teredo is used for binding.
            IPEndPoint localEp = new IPEndPoint(IPAddress.IPv6Any, DISCOVERY_PORT);
            var inEndPoint = new IPEndPoint(IPAddress.IPv6Any, DISCOVERY_PORT);
            // check for local ipv6 address
            foreach(var ipAddress in Dns.GetHostAddresses(Dns.GetHostName())) {
                if (ipAddress.AddressFamily.Equals(AddressFamily.InterNetworkV6))
                {
                    if (!ipAddress.IsIPv6LinkLocal && !ipAddress.IsIPv6Teredo)
                    {
                        localEp = new IPEndPoint(ipAddress, DISCOVERY_PORT);
                        break;
                    }
                }
            }


            // FF02::1 is the link-local all-nodes multicast group, so the datagram reaches every
            // IPv6 host on the segment.
            var ipAdd = IPAddress.Parse("FF02::1");
            var multicastOption = new IPv6MulticastOption(ipAdd);
            var index = multicastOption.InterfaceIndex;
            var group = multicastOption.Group;

            using (var udpServer = new UdpClient(AddressFamily.InterNetworkV6))
            {
                udpServer.ExclusiveAddressUse = false;
                udpServer.JoinMulticastGroup((int)index, group);
                udpServer.Client.Close();
                // The joined socket is replaced by a fresh dual-mode socket (IPv6Only off) with
                // address reuse, bound to the chosen local endpoint with a one-second receive
                // timeout.
                udpServer.Client = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp);
                udpServer.Client.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
                udpServer.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udpServer.Client.Bind(localEp);
                udpServer.Client.ReceiveTimeout = 1000;

                UdpClient producer = new UdpClient(System.Net.Sockets.AddressFamily.InterNetworkV6);
                producer.JoinMulticastGroup((int)index, group);
                IPEndPoint prod_endpoint = new IPEndPoint(ipAdd, DISCOVERY_PORT);

                producer.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                producer.Client.Bind(localEp);
                producer.Send(data, 4, prod_endpoint);
                producer.Close();

                var result = WaitForResponses(udpServer, inEndPoint);
                // removeOld is false here, so an IPv6 pass only adds or refreshes entries and
                // never prunes them.
                await queryResponses(result, false, services);
            };
        }
         /// <summary>
         /// Blocks, receiving datagrams until Receive throws, normally once ReceiveTimeout passes
         /// with no new datagram; every exception ends the loop the same way. The client is closed
         /// here, and the responses gathered so far are returned.
         /// </summary>
         private List<UDPResponse> WaitForResponses(UdpClient udpServer, IPEndPoint inEndPoint) {
            var responses = new List<UDPResponse>();
            try { 
                while (true)
                {
                    byte[] receiveBuffer = udpServer.Receive(ref inEndPoint);
                    responses.Add(new UDPResponse(receiveBuffer, inEndPoint));
                }
            }
            catch (Exception e) {
                Console.WriteLine(e.Message);
                udpServer.Close();
            }
            return responses;
        }

        /// <summary>
        /// Requests JSON from the service's /info URL with a six-second timeout and turns the reply
        /// into a Device. Any failure along the way, including a network error, bad JSON or a
        /// missing serial number, yields a new empty Device instead of an exception.
        /// </summary>
        private async Task<Device> GetDeviceInfo(Service service) {
            var url = service.Url + "/info";
            try {
                using (var request = new HttpClient() { DefaultRequestHeaders = { Accept = { new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json") } }, Timeout = new TimeSpan(0, 0, 6) })
                using (var response = await request.GetAsync(url))
                {
                    var jsonString = await response.Content.ReadAsStringAsync();
                    var device = JsonConvert.DeserializeObject<Device>(jsonString);
                    // Uptime arrives as a number of seconds and is rewritten for display: 93784
                    // seconds becomes 1d 02:03:04.
                    device.Uptime = (TimeSpan.FromSeconds(Convert.ToDouble(device.Uptime))).ToString(@"d\d\ hh\:mm\:ss");

                    // Serial prefix 1039 marks an ETX8, 1060 or 1061 an MGT501; other serials
                    // leave DeviceType as deserialized.
                    if (device.SerialNumber.StartsWith("1039"))
                    {
                        device.DeviceType = "ETX8";
                    }
                    else if (device.SerialNumber.StartsWith("1060") || device.SerialNumber.StartsWith("1061"))
                    {
                        device.DeviceType = "MGT501";
                    }

                    return device;
                }
            } catch (Exception e) {
                Console.WriteLine(e);
                return new Device();
            } 
        }
    }
}
