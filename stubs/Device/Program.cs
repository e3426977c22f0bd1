// Stand-in for one network device, for the tests: an Olimex board or an xPico gateway as far as
// BraviLin's discovery sees it. It answers the UDP discovery query and serves the device's JSON
// over HTTP on port 80 of each of its addresses.
// Usage: Device olimex|xpico ADDRESSES HOSTNAME SERIAL MAC UPTIME TAG [DEVTYPE]
// ADDRESSES is a comma-separated list of this device's IPv4 and IPv6 addresses.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

string kind = args[0];
IPAddress[] addresses = args[1].Split(',').Select(IPAddress.Parse).ToArray();
string hostname = args[2], serial = args[3], mac = args[4], uptime = args[5], tag = args[6];
string devtype = args.Length > 7 ? args[7] : "57";

bool olimex = kind == "olimex";
int port = olimex ? 22099 : 30718;
byte[] query = olimex ? Encoding.UTF8.GetBytes("Volt") : new byte[] { 0x00, 0x00, 0x00, 0xF6 };
// The program reads no field of the xPico reply, only where it came from.
byte[] reply = olimex ? Encoding.UTF8.GetBytes("Server") : new byte[] { 0x00, 0x00, 0x00, 0xF7 };

string path = olimex ? "/info" : "/getdata.json";
object info;
if (olimex)
{
    info = new { hostname, serialNumber = serial, macAddress = mac, uptime = long.Parse(uptime), tag };
}
else if (devtype == "57")
{
    info = new { devtype, macAddress = mac, mgt = new { name = hostname, serialNo = serial, uptime, gatewayVer = tag } };
}
else
{
    info = new { devtype, name = hostname, macaddr = mac, uptime, mgt = new { serialNo = serial, gatewayVer = tag } };
}
byte[] json = JsonSerializer.SerializeToUtf8Bytes(info);

foreach (IPAddress address in addresses)
{
    var listener = new TcpListener(address, 80);
    listener.Start();
    _ = Task.Run(async () =>
    {
        while (true)
        {
            TcpClient client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(client));
        }
    });
}

// Reads one request and answers it, then closes the connection.
void Serve(TcpClient client)
{
    using (client)
    using (NetworkStream stream = client.GetStream())
    {
        var reader = new StreamReader(stream, Encoding.ASCII);
        string[] request = (reader.ReadLine() ?? "").Split(' ');
        while (!string.IsNullOrEmpty(reader.ReadLine()))
        {
        }
        bool found = request.Length > 1 && request[1] == path;
        byte[] body = found ? json : Array.Empty<byte>();
        string head = (found ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") + "\r\nContent-Type: application/json\r\nContent-Length: "
            + body.Length + "\r\nConnection: close\r\n\r\n";
        stream.Write(Encoding.ASCII.GetBytes(head));
        stream.Write(body);
    }
}

void Listen(IPAddress any)
{
    var socket = new Socket(any.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
    if (any.AddressFamily == AddressFamily.InterNetworkV6)
    {
        socket.DualMode = false;
    }
    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
    socket.Bind(new IPEndPoint(any, port));
    IPAddress own = addresses.FirstOrDefault(a => a.AddressFamily == any.AddressFamily);
    var thread = new Thread(() =>
    {
        var buffer = new byte[1500];
        while (true)
        {
            EndPoint from = new IPEndPoint(any, 0);
            int length = socket.ReceiveFrom(buffer, ref from);
            if (own == null || !buffer.AsSpan(0, length).SequenceEqual(query))
            {
                continue;
            }
            // A device answers after a short pause; an answer sent at once can reach the program
            // before it has closed its sending socket, and be lost there.
            Thread.Sleep(100);
            using var sender = new Socket(any.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            sender.Bind(new IPEndPoint(own, 0));
            sender.SendTo(reply, from);
        }
    }) { IsBackground = true };
    thread.Start();
}

Listen(IPAddress.Any);
Listen(IPAddress.IPv6Any);
Console.WriteLine("listening");
Thread.Sleep(Timeout.Infinite);
