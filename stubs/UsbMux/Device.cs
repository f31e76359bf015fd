// Stand-in for an iOS device behind the USB multiplexer: its key pair, pairings, pair record,
// configuration profiles, front app and battery level, and the rules it applies to each request.
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using Claunia.PropertyList;

namespace UsbMux;

public record Pairing(byte[] DeviceCertificate, byte[] HostCertificate);

public class Device
{
    public string SerialNumber { get; set; }
    public int BatteryLevel { get; set; }
    public bool Supervised { get; set; }

    [JsonIgnore] public int DeviceID { get; set; }
    [JsonIgnore] public X509Certificate2 Supervisor { get; set; }
    [JsonIgnore] public RSA Key { get; } = RSA.Create(2048);
    /// <summary>The hosts this device has paired with, by host id.</summary>
    [JsonIgnore] public Dictionary<string, Pairing> PairedHosts { get; } = new();
    /// <summary>The pair record the host saved with the multiplexer for this device.</summary>
    [JsonIgnore] public byte[] PairRecord { get; set; }
    /// <summary>Installed profiles by identifier, in the order installed.</summary>
    [JsonIgnore] public List<NSDictionary> Profiles { get; } = new();
    [JsonIgnore] public string FrontApp { get; set; }
    private byte[] challenge;

    public static List<Device> Load(string path) => JsonSerializer.Deserialize<List<Device>>(File.ReadAllText(path));

    /// <summary>
    /// A supervised device first sends a challenge, then pairs only when it comes back signed by
    /// its supervisor.
    /// </summary>
    public NSDictionary Pair(NSDictionary record, NSDictionary options)
    {
        if (Supervised)
        {
            if (options?.ObjectForKey("ChallengeResponse") is not NSData response)
            {
                challenge = RandomNumberGenerator.GetBytes(32);
                return new NSDictionary { { "Error", "MCChallengeRequired" }, { "ExtendedResponse", new NSDictionary { { "PairingChallenge", new NSData(challenge) } } } };
            }
            var signed = SignedContent(response.Bytes);
            if (challenge == null || signed == null || !signed.SequenceEqual(challenge))
                return new NSDictionary { { "Error", "MCChallengeResponseInvalid" } };
            challenge = null;
        }
        PairedHosts[record.ObjectForKey("HostID").ToString()] = new Pairing(((NSData)record.ObjectForKey("DeviceCertificate")).Bytes, ((NSData)record.ObjectForKey("HostCertificate")).Bytes);
        return new NSDictionary { { "EscrowBag", new NSData(RandomNumberGenerator.GetBytes(32)) } };
    }

    /// <summary>
    /// The content of a CMS message with a valid signature, or null. A supervised device takes
    /// only what its supervisor signed.
    /// </summary>
    private byte[] SignedContent(byte[] message)
    {
        try
        {
            var cms = new SignedCms();
            cms.Decode(message);
            cms.CheckSignature(true);
            if (Supervised && cms.SignerInfos[0].Certificate?.Thumbprint != Supervisor?.Thumbprint)
                return null;
            return cms.ContentInfo.Content;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// A request to com.apple.mobile.MCInstall.
    /// </summary>
    public NSDictionary ProfileRequest(NSDictionary request)
    {
        switch (request.ObjectForKey("RequestType")?.ToString())
        {
            case "GetProfileList":
                var metadata = new NSDictionary();
                foreach (var profile in Profiles)
                    metadata.Add(profile.ObjectForKey("PayloadIdentifier").ToString(), new NSDictionary { { "PayloadUUID", profile.ObjectForKey("PayloadUUID") }, { "PayloadVersion", profile.ObjectForKey("PayloadVersion") } });
                return new NSDictionary { { "Status", "Acknowledged" }, { "OrderedIdentifiers", new NSArray(Profiles.Select(p => p.ObjectForKey("PayloadIdentifier")).ToArray()) }, { "ProfileMetadata", metadata } };
            case "InstallProfile":
                var content = SignedContent(((NSData)request.ObjectForKey("Payload")).Bytes);
                if (content == null)
                    return ProfileError(Supervised ? "The profile is not signed by this device's supervisor." : "The profile's signature is not valid.");
                var installed = (NSDictionary)XmlPropertyListParser.Parse(content);
                Profiles.RemoveAll(p => p.ObjectForKey("PayloadIdentifier").Equals(installed.ObjectForKey("PayloadIdentifier")));
                Profiles.Add(installed);
                foreach (var payload in ((NSArray)installed.ObjectForKey("PayloadContent")).OfType<NSDictionary>())
                {
                    if (payload.ObjectForKey("PayloadType").ToString() == "com.apple.app.lock")
                        FrontApp = ((NSDictionary)payload.ObjectForKey("App")).ObjectForKey("Identifier").ToString();
                }
                return new NSDictionary { { "Status", "Acknowledged" } };
            case "RemoveProfile":
                var identifier = (NSDictionary)XmlPropertyListParser.Parse(((NSData)request.ObjectForKey("ProfileIdentifier")).Bytes);
                var removed = Profiles.RemoveAll(p => p.ObjectForKey("PayloadIdentifier").Equals(identifier.ObjectForKey("PayloadIdentifier"))
                    && p.ObjectForKey("PayloadUUID").Equals(identifier.ObjectForKey("PayloadUUID")));
                return removed > 0 ? new NSDictionary { { "Status", "Acknowledged" } } : ProfileError("The profile is not installed.");
            default:
                return ProfileError("Unknown request.");
        }
    }

    private static NSDictionary ProfileError(string description) => new()
    {
        { "Status", "Error" },
        { "ErrorChain", new NSArray(new NSDictionary { { "ErrorCode", 1 }, { "ErrorDomain", "MCInstallationErrorDomain" }, { "USEnglishDescription", description } }) }
    };

    /// <summary>
    /// A request to com.apple.mobile.diagnostics_relay.
    /// </summary>
    public NSDictionary DiagnosticsRequest(NSDictionary request)
    {
        // Only an IORegistry request for IOPMPowerSource is answered here, and the registry it
        // returns holds just CurrentCapacity. A real device's diagnostics_relay also takes other
        // requests, such as Goodbye, and returns many more power-source keys.
        if (request.ObjectForKey("Request")?.ToString() != "IORegistry" || request.ObjectForKey("EntryClass")?.ToString() != "IOPMPowerSource")
            return new NSDictionary { { "Status", "UnknownRequest" } };
        return new NSDictionary { { "Status", "Success" }, { "Diagnostics", new NSDictionary { { "IORegistry", new NSDictionary { { "CurrentCapacity", BatteryLevel } } } } } };
    }
}
