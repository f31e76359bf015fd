// Stand-in for the USB multiplexer (usbmuxd, or Apple Mobile Device Support on Windows): it
// listens on a TCP port and speaks the multiplexer protocol, and through Connect the lockdown and
// service protocols of the devices behind it.
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Claunia.PropertyList;

namespace UsbMux;

public class MuxServer : IDisposable
{
    private const int LockdownPort = 62078;
    private static readonly string[] Services = ["com.apple.mobile.MCInstall", "com.apple.mobile.diagnostics_relay"];

    private readonly TcpListener listener;
    private readonly string buid = Guid.NewGuid().ToString().ToUpperInvariant();
    /// <summary>The services started through lockdown, by port, with the host that started each.</summary>
    private readonly Dictionary<int, (Device Device, string Service, string HostID)> servicePorts = new();
    private int nextServicePort = 49152;

    public List<Device> Devices { get; }
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public MuxServer(IEnumerable<Device> devices, X509Certificate2 supervisor, IPEndPoint endpoint)
    {
        Devices = devices.ToList();
        for (var i = 0; i < Devices.Count; i++)
        {
            Devices[i].DeviceID = i + 1;
            Devices[i].Supervisor = Devices[i].Supervised ? supervisor : null;
        }
        listener = new TcpListener(endpoint);
        listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    public void Dispose() => listener.Stop();

    private void Accept()
    {
        try
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
        {
            // stopped
        }
    }

    private void Serve(TcpClient client)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            while (true)
            {
                var (request, tag) = ReadMux(stream);
                Device device;
                switch (request.ObjectForKey("MessageType")?.ToString())
                {
                    case "ListDevices":
                        WriteMux(stream, tag, new NSDictionary { { "DeviceList", new NSArray(Devices.Select(ListEntry).ToArray()) } });
                        break;
                    case "ReadBUID":
                        WriteMux(stream, tag, new NSDictionary { { "BUID", buid } });
                        break;
                    case "ReadPairRecord":
                        device = Devices.Find(d => d.SerialNumber == request.ObjectForKey("PairRecordID")?.ToString());
                        WriteMux(stream, tag, device?.PairRecord != null ? new NSDictionary { { "PairRecordData", new NSData(device.PairRecord) } } : Result(2));
                        break;
                    case "SavePairRecord":
                        device = Devices.Find(d => d.SerialNumber == request.ObjectForKey("PairRecordID")?.ToString());
                        if (device != null)
                            device.PairRecord = ((NSData)request.ObjectForKey("PairRecordData")).Bytes;
                        WriteMux(stream, tag, Result(device != null ? 0 : 2));
                        break;
                    case "Connect":
                        device = Devices.Find(d => d.DeviceID == ((NSNumber)request.ObjectForKey("DeviceID")).ToInt());
                        var port = BinaryPrimitives.ReverseEndianness((ushort)((NSNumber)request.ObjectForKey("PortNumber")).ToInt());
                        (Device Device, string Service, string HostID) service;
                        lock (servicePorts)
                            servicePorts.TryGetValue(port, out service);
                        if (device != null && port == LockdownPort)
                        {
                            WriteMux(stream, tag, Result(0));
                            Lockdown(device, stream);
                            return;
                        }
                        if (device != null && service.Device == device)
                        {
                            WriteMux(stream, tag, Result(0));
                            RunService(service, stream);
                            return;
                        }
                        WriteMux(stream, tag, Result(3));
                        break;
                    // Any message type not handled above gets result 1 here, Listen among them.
                    // usbmuxd instead takes Listen and then sends attach and detach events on that
                    // connection.
                    default:
                        WriteMux(stream, tag, Result(1));
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or AuthenticationException)
        {
            // the host closed the connection
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"UsbMux: {ex}");
        }
    }

    /// <summary>
    /// In this stub each entry carries only DeviceID, SerialNumber and ConnectionType. usbmuxd's
    /// device properties also include values such as ProductID and LocationID.
    /// </summary>
    private static NSDictionary ListEntry(Device device) => new()
    {
        { "DeviceID", device.DeviceID },
        { "MessageType", "Attached" },
        { "Properties", new NSDictionary { { "DeviceID", device.DeviceID }, { "SerialNumber", device.SerialNumber }, { "ConnectionType", "USB" } } }
    };

    private static NSDictionary Result(int number) => new() { { "MessageType", "Result" }, { "Number", number } };

    /// <summary>
    /// The device's lockdown service, plain until a session starts and TLS after that.
    /// </summary>
    private void Lockdown(Device device, Stream stream)
    {
        var session = stream;
        string sessionHostId = null;
        while (true)
        {
            var request = ReadPlist(session);
            var name = request.ObjectForKey("Request")?.ToString();
            var hostId = request.ObjectForKey("HostID")?.ToString();
            Pairing pairing = null;
            NSDictionary reply;
            lock (device)
            {
                // Of the GetValue requests, only the one for DevicePublicKey is answered. A real
                // lockdownd also answers GetValue for other keys or with no key, and answers
                // QueryType, which both get InvalidRequest here.
                reply = name switch
                {
                    "GetValue" when request.ObjectForKey("Key")?.ToString() == "DevicePublicKey" =>
                        new NSDictionary { { "Key", "DevicePublicKey" }, { "Value", new NSData(Encoding.UTF8.GetBytes(device.Key.ExportSubjectPublicKeyInfoPem())) } },
                    "Pair" => device.Pair((NSDictionary)request.ObjectForKey("PairRecord"), request.ObjectForKey("PairingOptions") as NSDictionary),
                    "StartSession" when !device.PairedHosts.TryGetValue(hostId ?? "", out pairing) => new NSDictionary { { "Error", "InvalidHostID" } },
                    "StartSession" => new NSDictionary { { "SessionID", Guid.NewGuid().ToString().ToUpperInvariant() }, { "EnableSessionSSL", true } },
                    "StartService" when sessionHostId != null && Services.Contains(request.ObjectForKey("Service")?.ToString()) => StartService(device, request.ObjectForKey("Service").ToString(), sessionHostId),
                    "StartService" => new NSDictionary { { "Error", "InvalidService" } },
                    "StopSession" => new NSDictionary(),
                    _ => new NSDictionary { { "Error", "InvalidRequest" } }
                };
            }
            reply.Add("Request", name);
            WritePlist(session, reply);
            if (pairing != null)
            {
                session = Tls(stream, device, pairing);
                sessionHostId = hostId;
            }
        }
    }

    private NSDictionary StartService(Device device, string service, string hostId)
    {
        lock (servicePorts)
        {
            var port = nextServicePort++;
            servicePorts[port] = (device, service, hostId);
            return new NSDictionary { { "Service", service }, { "Port", port }, { "EnableServiceSSL", true } };
        }
    }

    private static void RunService((Device Device, string Service, string HostID) service, Stream stream)
    {
        var tls = Tls(stream, service.Device, service.Device.PairedHosts[service.HostID]);
        while (true)
        {
            var request = ReadPlist(tls);
            NSDictionary reply;
            lock (service.Device)
            {
                reply = service.Service == "com.apple.mobile.MCInstall" ? service.Device.ProfileRequest(request) : service.Device.DiagnosticsRequest(request);
            }
            WritePlist(tls, reply);
        }
    }

    /// <summary>
    /// TLS 1.2 with the device certificate made at pairing; the host must present the host
    /// certificate it paired with.
    /// </summary>
    private static SslStream Tls(Stream stream, Device device, Pairing pairing)
    {
        var deviceCertificate = X509Certificate2.CreateFromPem(Encoding.UTF8.GetString(pairing.DeviceCertificate)).CopyWithPrivateKey(device.Key);
        var hostCertificate = X509Certificate2.CreateFromPem(Encoding.UTF8.GetString(pairing.HostCertificate));
        var tls = new SslStream(stream, true);
        tls.AuthenticateAsServer(new SslServerAuthenticationOptions
        {
            ServerCertificate = X509CertificateLoader.LoadPkcs12(deviceCertificate.Export(X509ContentType.Pkcs12), null),
            ClientCertificateRequired = true,
            EnabledSslProtocols = SslProtocols.Tls12,
            RemoteCertificateValidationCallback = (_, presented, _, _) => presented != null && presented.GetRawCertData().SequenceEqual(hostCertificate.RawData)
        });
        return tls;
    }

    private static (NSDictionary, int) ReadMux(Stream stream)
    {
        var header = ReadBytes(stream, 16);
        var body = ReadBytes(stream, BinaryPrimitives.ReadInt32LittleEndian(header) - 16);
        return ((NSDictionary)XmlPropertyListParser.Parse(body), BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12)));
    }

    private static void WriteMux(Stream stream, int tag, NSDictionary message)
    {
        var body = Encoding.UTF8.GetBytes(message.ToXmlPropertyList());
        var header = new byte[16];
        BinaryPrimitives.WriteInt32LittleEndian(header, 16 + body.Length);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), 1);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8), 8);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(12), tag);
        stream.Write(header);
        stream.Write(body);
    }

    private static NSDictionary ReadPlist(Stream stream) =>
        (NSDictionary)XmlPropertyListParser.Parse(ReadBytes(stream, BinaryPrimitives.ReadInt32BigEndian(ReadBytes(stream, 4))));

    private static void WritePlist(Stream stream, NSDictionary message)
    {
        var body = Encoding.UTF8.GetBytes(message.ToXmlPropertyList());
        var length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, body.Length);
        stream.Write(length);
        stream.Write(body);
        stream.Flush();
    }

    private static byte[] ReadBytes(Stream stream, int count)
    {
        var buffer = new byte[count];
        stream.ReadExactly(buffer);
        return buffer;
    }
}
