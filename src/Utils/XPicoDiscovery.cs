/*
 * Finds devices on the local network by broadcasting a UDP discovery packet, collecting replies
 * until the socket stays quiet, and asking each replying address over HTTP for its getdata.json
 * details. IPv4Discovery drives the sequence: send, then WaitForResponses, then queryResponses,
 * which calls GetDeviceInfo for each reply. queryResponses keeps the caller's bound collection and
 * the private xpicoServices list in step. It replaces a known device in place by MAC address and,
 * when asked, drops devices that did not answer this round.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using BraviLin.Models;
using System.Threading.Tasks;
using System.Collections.ObjectModel;

namespace BraviLin.Utils
{
    class XpicoDiscovery
    {
        private byte[] DISCOVERY_PACKET = new byte[] { 0x00, 0x00, 0x00, 0xF6 }; // prop64.discover.reqSelf : 246 (0xF6)
        private const string SERVICE_PROTOCOL = "_http._tcp.local.";
        private const string VENDOR_NAME = "ElteTor";

        /// <summary>
        /// Used as the broadcast's destination port and as the local port of both sockets, which
        /// ReuseAddress lets share it.
        /// </summary>
        public const int DISCOVERY_PORT = 30718;

        /// <summary>
        /// Kept index for index with the caller's collection, because queryResponses removes and
        /// inserts in both at the index found in services.
        /// </summary>
        private List<Service> xpicoServices = new List<Service>();
        private const Int32 TIMEOUT = 10 * 1000;

        public async Task queryResponses(List<UDPResponse> responses, bool removeOld, ObservableCollection<Service> services)
        {
            List<Service> discoveredServices = new List<Service>();
            // The host's own addresses are skipped, so that its own broadcast, if received, is not
            // treated as a device.
            IPAddress[] localIPs = Dns.GetHostAddresses(Dns.GetHostName());

            Console.WriteLine("queryResponses");

            foreach (UDPResponse x in responses)
            {
                if (!localIPs.Contains(x.inEndpoint.Address))
                {
                    // The constructor does a reverse DNS lookup, so a resolvable name makes the
                    // device's Url use that name instead of the address.
                    Service new_service = new Service(x.inEndpoint.Address);
                    discoveredServices.Add(new_service);

                    try{
                        new_service.Device = await GetDeviceInfo(new_service);

                        // if the service already exists, retain it's ip addresses
                        // and replace the service with the new one
                        Service s = services.Single(serv => serv.Equals(new_service));
                        int i = services.IndexOf(s);
                        services.RemoveAt(i);
                        xpicoServices.RemoveAt(i);

                        if (s.IPv4 != null)
                        {
                            new_service.IPv4 = s.IPv4;
                        } else {
                            new_service.IPv6 = s.IPv6;
                        }

                        services.Insert(i, new_service);
                        xpicoServices.Insert(i, new_service);
                    } catch (Exception e) {
                        Console.WriteLine(e);
                        new_service.Device = await GetDeviceInfo(new_service);
                        services.Add(new_service);
                        xpicoServices.Add(new_service);
                    }
                }
            }

            // remove any devices that didn't respond
            if (removeOld){
                // determine if any services dropped off for successive UDP computations
                List<Service> removeServices = new List<Service>();
                // Only entries in xpicoServices are checked, so items put into services by other
                // code are never pruned here.
                foreach(Service service in xpicoServices)
                {
                    // List.Contains uses Service.Equals, so this matches by MAC address, and by
                    // reference only for a device without one.
                    if (!discoveredServices.Contains(service))
                    {
                        removeServices.Add(service);
                    }
                }
                foreach (Service removeService in removeServices)
                {
                    xpicoServices.Remove(removeService);
                    services.Remove(removeService);
                }
            }
        }

        public async Task IPv4Discovery(ObservableCollection<Service> services)
        {
            IPEndPoint broadcast = new IPEndPoint(IPAddress.Broadcast, XpicoDiscovery.DISCOVERY_PORT);
            IPEndPoint from = new IPEndPoint(IPAddress.Any, XpicoDiscovery.DISCOVERY_PORT);
            IPEndPoint inEndPoint = new IPEndPoint(IPAddress.Any, XpicoDiscovery.DISCOVERY_PORT);

            using (UdpClient udpServer = new UdpClient())
            {
                // ExclusiveAddressUse off and ReuseAddress on let this socket and the sender below
                // bind the same port, 30718.
                udpServer.ExclusiveAddressUse = false;
                udpServer.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udpServer.Client.Bind(from);
                // Receive throws after one second with no datagram, which is how WaitForResponses
                // ends its loop.
                udpServer.Client.ReceiveTimeout = 1000;

                List<UDPResponse> responses;

                using (UdpClient udpClient = new UdpClient())
                {

                    udpClient.ExclusiveAddressUse = false;
                    udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    udpClient.Client.Bind(from);
                    udpClient.Send(DISCOVERY_PACKET, 4, broadcast);
                    udpClient.Close();
                }

                Console.WriteLine("waiting for responses");
                responses = WaitForResponses(udpServer, inEndPoint);
                Console.WriteLine("received responses");
                await queryResponses(responses, true, services);
            }
        }

        private List<UDPResponse> WaitForResponses(UdpClient udpServer, IPEndPoint inEndPoint)
        {
            List<UDPResponse> responses = new List<UDPResponse>();
            try
            {
                while (true)
                {
                    byte[] receiveBytes = udpServer.Receive(ref inEndPoint);
                    Console.WriteLine(BitConverter.ToString(receiveBytes));
                    responses.Add(new UDPResponse(receiveBytes, inEndPoint));
                }
            }
            catch (Exception e)
            {
                // A timeout or any other error ends collection and keeps the replies gathered so
                // far.
                Console.WriteLine(e.Message);
                udpServer.Close();
            }
            return responses;
        }

        private async Task <Device> GetDeviceInfo(Service service)
        {
            Console.WriteLine("Get device info");
            string getDataUrl = service.Url + "/" + "getdata.json";
            try
            {
                // Each call creates its own client with a six-second limit; a timeout surfaces as
                // an exception and yields an empty Device.
                using (var client = new HttpClient{
                    DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } },
                    Timeout = new TimeSpan(0, 0, 6)
                })
                using (HttpResponseMessage response = await client.GetAsync(getDataUrl))
                {
                    string json = await response.Content.ReadAsStringAsync();
                    Console.WriteLine(json);
                    JObject o = JObject.Parse(json);

                    Device d = new Device();

                    // For devtype "57", the name, MAC and uptime are read from under mgt;
                    // otherwise they are top level.
                    if(o["devtype"].ToString() == "57")
                    {
                        d.Hostname = o["mgt"]["name"].ToString();
                        // Lower-casing makes the MAC comparison in Service.Equals ignore case.
                        d.MacAddress = o["macAddress"].ToString().ToLower();
                        d.SerialNumber = o["mgt"]["serialNo"].ToString();
                        d.Uptime = o["mgt"]["uptime"].ToString();
                        d.Tag = o["mgt"]["gatewayVer"].ToString();
                        d.DeviceType = "MGT500";
                    }else
                    {
                        d.Hostname = o["name"].ToString();
                        d.MacAddress = o["macaddr"].ToString().ToLower();
                        d.SerialNumber = o["mgt"]["serialNo"].ToString();
                        d.Uptime = o["uptime"].ToString();
                        d.Tag = o["mgt"]["gatewayVer"].ToString();
                        d.DeviceType = "MGT100";
                    }

                    return d;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                // Any failure, including a missing JSON key, gives a Device with a null
                // MacAddress, which Service.Equals matches only by reference.
                return new Device();
            }
        }
    }

}
