using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using BraviLin.Models;
using BraviLin.Utils;
using Xunit;

namespace BraviLin.Tests
{
    /// <summary>
    /// Runs the program's discovery against device stand-ins (stubs/Device) in the network
    /// namespace that DEVICE_NETNS names (see tests/run). The tests share the discovery ports, so
    /// they stay in this one class, which xunit runs one test at a time.
    /// </summary>
    public class DiscoveryTests : IDisposable
    {
        private readonly List<Process> devices = new List<Process>();
        private readonly string ns = Environment.GetEnvironmentVariable("DEVICE_NETNS");

        public DiscoveryTests()
        {
            // Outside the private namespace, a test would send to the machine's own network.
            Assert.False(string.IsNullOrEmpty(ns), "DEVICE_NETNS is unset: run the tests with tests/run");
        }

        private Process StartDevice(params string[] args)
        {
            // The command becomes "ip netns exec NS dotnet Device.dll ARGS"; standard output is
            // redirected so the ready line can be read.
            var start = new ProcessStartInfo("ip") { RedirectStandardOutput = true };
            foreach (string arg in new[] { "netns", "exec", ns, "dotnet", Path.Combine(AppContext.BaseDirectory, "Device.dll") }.Concat(args))
            {
                start.ArgumentList.Add(arg);
            }
            Process device = Process.Start(start);
            devices.Add(device);
            Assert.Equal("listening", device.StandardOutput.ReadLine());
            return device;
        }

        public void Dispose()
        {
            foreach (Process device in devices)
            {
                device.Kill();
                device.WaitForExit();
            }
        }

        private static Service Find(IEnumerable<Service> services, string mac)
        {
            // Single throws on zero or on several matches, so each lookup also checks that the
            // board is listed exactly once.
            return services.Single(s => s.Device.MacAddress == mac);
        }

        [Fact]
        public async Task OlimexIPv4DiscoveryListsEachBoard()
        {
            StartDevice("olimex", "10.77.0.2", "etx", "10390001", "00:11:22:33:44:02", "90061", "tag2");
            StartDevice("olimex", "10.77.0.3", "mgt", "10610001", "00:11:22:33:44:03", "60", "tag3");
            StartDevice("olimex", "10.77.0.4", "other", "20000001", "00:11:22:33:44:04", "0", "tag4");
            var services = new ObservableCollection<Service>();

            await new OlimexDiscovery().IPv4Discovery(services);

            Assert.Equal(3, services.Count);
            Service etx = Find(services, "00:11:22:33:44:02");
            Device d = etx.Device;
            // Uptime 90061 seconds is 86400 + 3600 + 60 + 1, which is expected to show as "1d
            // 01:01:01"; each board's serial differs and is expected to give the listed device
            // type, or none for the third.
            Assert.Equal(("etx", "10390001", "1d 01:01:01", "tag2", "ETX8"), (d.Hostname, d.SerialNumber, d.Uptime, d.Tag, d.DeviceType));
            Assert.Equal("http://10.77.0.2", etx.Url);
            Assert.Equal("MGT501", Find(services, "00:11:22:33:44:03").Device.DeviceType);
            Assert.Null(Find(services, "00:11:22:33:44:04").Device.DeviceType);
        }

        [Fact]
        public async Task OlimexRediscoveryDropsSilentBoardAndReplacesAnsweringOneInPlace()
        {
            StartDevice("olimex", "10.77.0.2", "stays", "10390002", "00:11:22:33:44:02", "1", "t");
            Process gone = StartDevice("olimex", "10.77.0.3", "goes", "10390003", "00:11:22:33:44:03", "1", "t");
            var services = new ObservableCollection<Service>();
            var discoverer = new OlimexDiscovery();
            await discoverer.IPv4Discovery(services);
            Service before = Find(services, "00:11:22:33:44:02");
            int index = services.IndexOf(before);
            // With this board stopped, only the first board answers the second discovery.
            gone.Kill();
            gone.WaitForExit();
            var addedAt = new List<int>();
            // Subscribed after the first discovery, so only additions made by the rediscovery are
            // recorded.
            services.CollectionChanged += (sender, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    addedAt.Add(e.NewStartingIndex);
                }
            };

            await discoverer.IPv4Discovery(services);

            Service after = Assert.Single(services);
            Assert.NotSame(before, after);
            Assert.Equal("00:11:22:33:44:02", after.Device.MacAddress);
            // A single addition at the old index shows that the new Service took the old one's
            // place rather than being appended.
            Assert.Equal(new[] { index }, addedAt);
        }

        [Fact]
        public async Task OlimexIPv6DiscoveryAfterIPv4KeepsBothAddresses()
        {
            StartDevice("olimex", "10.77.0.2,fd77::2", "dual", "10390002", "00:11:22:33:44:02", "1", "t");
            var services = new ObservableCollection<Service>();
            var discoverer = new OlimexDiscovery();

            await discoverer.IPv4Discovery(services);
            await discoverer.IPv6Discovery(services);

            Service board = Assert.Single(services);
            // After both passes the IPv6 address comes first, joined to the IPv4 one by a newline,
            // and the URL uses the bracketed IPv6 form.
            Assert.Equal("fd77::2\n10.77.0.2", board.IP);
            Assert.Equal("http://[fd77::2]", board.Url);
        }

        [Fact]
        public async Task OlimexRepliesOtherThanServerAreIgnoredAndAnUnreadableBoardListsEmpty()
        {
            var services = new ObservableCollection<Service>();
            var from = new IPEndPoint(IPAddress.Parse("10.77.0.5"), OlimexDiscovery.DISCOVERY_PORT);
            var replies = new List<UDPResponse>
            {
                new UDPResponse(Encoding.UTF8.GetBytes("Volt"), from),
                new UDPResponse(Encoding.UTF8.GetBytes("Server!"), from),
                new UDPResponse(Encoding.UTF8.GetBytes("Server"), from),
            };

            await new OlimexDiscovery().queryResponses(replies, true, services);

            Service board = Assert.Single(services);
            Assert.Equal("10.77.0.5", board.IPv4);
            Assert.Null(board.Device.MacAddress);
        }

        [Fact]
        public async Task XpicoDiscoveryListsEachGateway()
        {
            StartDevice("xpico", "10.77.0.2", "gw500", "5001", "00:80:A3:00:00:02", "3600", "v5", "57");
            StartDevice("xpico", "10.77.0.3", "gw100", "1001", "00:80:A3:00:00:03", "7200", "v1", "71");
            var services = new ObservableCollection<Service>();

            await new XpicoDiscovery().IPv4Discovery(services);

            Device d = Find(services, "00:80:a3:00:00:02").Device;
            Assert.Equal(("gw500", "5001", "3600", "v5", "MGT500"), (d.Hostname, d.SerialNumber, d.Uptime, d.Tag, d.DeviceType));
            d = Find(services, "00:80:a3:00:00:03").Device;
            Assert.Equal(("gw100", "1001", "7200", "v1", "MGT100"), (d.Hostname, d.SerialNumber, d.Uptime, d.Tag, d.DeviceType));
        }

        [Fact]
        public async Task XpicoGatewaysThatCannotBeReadStayListedOnceEach()
        {
            var services = new ObservableCollection<Service>();
            var discoverer = new XpicoDiscovery();
            var replies = new List<UDPResponse>
            {
                new UDPResponse(new byte[] { 0x00, 0x00, 0x00, 0xF7 }, new IPEndPoint(IPAddress.Parse("10.77.0.4"), XpicoDiscovery.DISCOVERY_PORT)),
                new UDPResponse(new byte[] { 0x00, 0x00, 0x00, 0xF7 }, new IPEndPoint(IPAddress.Parse("10.77.0.5"), XpicoDiscovery.DISCOVERY_PORT)),
            };

            await discoverer.queryResponses(replies, true, services);
            // Passing the same replies twice must not add duplicates: each unreadable gateway
            // stays listed once, in reply order.
            await discoverer.queryResponses(replies, true, services);

            Assert.Equal(new[] { "10.77.0.4", "10.77.0.5" }, services.Select(s => s.IPv4));
        }
    }
}
