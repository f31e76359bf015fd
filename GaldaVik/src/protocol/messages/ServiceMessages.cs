using System.Collections.Generic;

namespace GaldaVik.protocol.messages;

public class GetValueRequest : IServiceRequest
{
    public string Label { get; set; } = "com.miberen.secure";
    public string Request { get; set; } = "GetValue";
    public string Key { get; set; }
}

public class GetValueResponse
{
    public string Key { get; set; }
    /// <summary>
    /// Raw bytes. PairDevice decodes the DevicePublicKey value as UTF-8 text.
    /// </summary>
    public byte[] Value { get; set; }
    public string Error { get; set; }
}

public class PairRequest : IServiceRequest
{
    public string Label { get; set; } = "com.miberen.secure";
    public string Request { get; set; } = "Pair";
    public PairRecordData PairRecord { get; set; }
    /// <summary>
    /// Created up front, so a retry can set ChallengeResponse on the same request.
    /// </summary>
    public PairingOptions PairingOptions { get; set; } = new PairingOptions();
    public string ProtocolVersion { get; set; } = "2";
}

public class PairingOptions
{
    public bool ExtendedPairingErrors { get; set; } = true;
    /// <summary>
    /// Null on the first Pair request, and so left out. It is set only to answer a challenge.
    /// </summary>
    public byte[] ChallengeResponse { get; set; }
}

public class PairResponse
{
    public byte[] EscrowBag { get; set; }
    public string Error { get; set; }
    public PairingExtendedResponse ExtendedResponse { get; set; }
}

public class PairingExtendedResponse
{
    public byte[] PairingChallenge { get; set; }
}

/// <summary>
/// Serializes as RequestType plus Payload, which holds the signed profile bytes.
/// </summary>
public record InstallProfileRequest(byte[] Payload) : ServiceRequest("InstallProfile");

/// <summary>
/// Holds an XML plist naming the profile, as UTF-8 bytes.
/// </summary>
public record RemoveProfileRequest(byte[] ProfileIdentifier) : ServiceRequest("RemoveProfile");

public class ProfileListResponse : ServiceResponse
{
    public List<string> OrderedIdentifiers { get; set; } = [];
    public Dictionary<string, ProfileMetadata> ProfileMetadata { get; set; } = [];
}

public class ProfileMetadata
{
    public string PayloadUUID { get; set; }
    public int PayloadVersion { get; set; }
}

public class IORegistryRequest : IServiceRequest
{
    public string Request { get; set; } = "IORegistry";
    public string EntryClass { get; set; } = "IOPMPowerSource";
}

public class DiagnosticsResponse
{
    public string Status { get; set; }
    public DiagnosticsData Diagnostics { get; set; }
}

public class DiagnosticsData
{
    public PowerSourceData IORegistry { get; set; }
}

public class PowerSourceData
{
    /// <summary>
    /// Nullable, so a reply without the key gives null rather than 0.
    /// </summary>
    public int? CurrentCapacity { get; set; }
}
