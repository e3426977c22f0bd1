using System;
using System.Linq;
using System.Net;
using BraviLin.Utils;
using System.Net.Sockets;

namespace BraviLin.Models
{
    /// <summary>
    /// Equality is by Device.MacAddress, so Device must be set before Equals is called. A Device
    /// without a MAC address, as a failed query leaves it, equals only its own Service.
    /// </summary>
    class Service : IEquatable<Service>
    {
        public string IPv4 { get; set; }
        public string IPv6 { get; set; }
        private string redirectURL;

        public string IP{
            get
            {
                if (IPv6 != null && IPv4 != null)
                {
                    // The two addresses are joined by a line feed so the bound text shows them on
                    // two lines.
                    return IPv6 + "\n" + IPv4;
                }
                else if(IPv6 != null)
                {
                    return IPv6;
                }else{
                    return IPv4;
                }
            }
        }

        public string Url
        {
            get
            {
                // A name from reverse DNS takes precedence over either address.
                if(redirectURL != null)
                {
                    return "http://" + redirectURL;
                }
                else if (IPv6 != null)
                {
                    // An IPv6 literal needs brackets in a URL; the zone suffix is stripped in the
                    // constructor.
                    return "http://[" + IPv6 + "]";
                }else
                {
                    return "http://" + IPv4;
                }
            }
        }

        public Device Device { get; set; }

        public Service(IPAddress ipv4, IPAddress ipv6)
        {
            this.IPv4 = ipv4.ToString();
            this.IPv6 = ipv6.ToString();
        }

        public Service(IPAddress IP)
        {
            //seeif this is a redirect
            try
            {
                // Reverse DNS name lookup
                IPHostEntry hostEntry;
                // If resolution fails, redirectURL stays null and Url falls back to the address.
                hostEntry = Dns.GetHostEntry(IP);
                if (hostEntry.HostName != null)
                {
                    this.redirectURL = hostEntry.HostName;
                }
                
            }
            catch // could not resolve the IP address
            {

            }

            if (IP.AddressFamily.Equals(AddressFamily.InterNetwork))
            { //InterNetwork indicates that an IP version 4 address is expected when a Socket connects to an endpoint.
                this.IPv4 = IP.ToString();
            }
            else if (IP.IsIPv4MappedToIPv6) // this is an IPv4-mapped IPv6 address
            {
                this.IPv4 = IP.MapToIPv4().ToString();
            }

            if (IP.AddressFamily.Equals(AddressFamily.InterNetworkV6))
            { //InterNetworkV6 indicates that an IP version 6 address is expected when a Socket connects to an endpoint.
                if (IP.ToString().Contains('%'))
                {
                    // Drops the zone index, e.g. "fe80::1%3" becomes "fe80::1".
                    this.IPv6 = IP.ToString().Substring(0, IP.ToString().IndexOf('%'));
                }else
                {
                    this.IPv6 = IP.ToString();
                }
               
            }
        }

        public RelayCommand<string> OpenUrlCmd
        {
            // Each read creates a new command.
            get { return new RelayCommand<string>(this.OnOpenUrl); }
        }

        private void OnOpenUrl(string url)
        {
            System.Diagnostics.Process.Start(url);
        }

        public bool Equals(Service other)
        {
            return ReferenceEquals(this, other) || (this.Device.MacAddress != null && this.Device.MacAddress == other.Device.MacAddress);
        }
    }
}
