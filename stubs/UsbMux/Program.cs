// Stand-in for the USB multiplexer and the iOS devices behind it. Usage:
//   UsbMux [host:port] [devices.json]
// The address defaults to the setting USBMUXD_SOCKET_ADDRESS, else 127.0.0.1:27015; the devices
// to the devices.json beside this program. Supervised devices trust the supervisor identity that
// this program keeps in CurrentUser/My, making it at the first start; its thumbprint is printed.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using UsbMux;

var address = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("USBMUXD_SOCKET_ADDRESS");
if (string.IsNullOrEmpty(address))
    address = "127.0.0.1:27015";
var devices = Device.Load(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "devices.json"));
var supervisor = Supervisor.Identity();
using var server = new MuxServer(devices, supervisor, IPEndPoint.Parse(address));
Console.WriteLine($"supervisor thumbprint: {supervisor.Thumbprint}");
Console.WriteLine($"listening on {address}");
foreach (var device in devices)
    Console.WriteLine($"  device {device.DeviceID}: {device.SerialNumber}, battery {device.BatteryLevel}%{(device.Supervised ? ", supervised" : "")}");
Thread.Sleep(Timeout.Infinite);

public static class Supervisor
{
    public const string Name = "CN=UsbMux stand-in supervisor";

    /// <summary>
    /// The supervisor certificate with its key in CurrentUser/My, made there when missing.
    /// </summary>
    public static X509Certificate2 Identity()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        var existing = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, Name, false).FirstOrDefault(c => c.HasPrivateKey);
        if (existing != null)
            return existing;
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(Name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        var identity = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        store.Add(identity);
        return identity;
    }
}
