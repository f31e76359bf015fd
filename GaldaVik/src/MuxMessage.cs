/*
 * Declares the plist-mapped request and response shapes exchanged with the multiplexer and
 * lockdown, with PlistElement attributes naming keys where a wire name is given.
 * EncodedPairRecordData carries the pair record as raw bytes and decodes it into PairRecordData.
 * Its host ID, system BUID and the record itself feed session start and SSL setup in MuxCommands.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GaldaVik.plist;

namespace GaldaVik;

/// <summary>
/// Label and Request default to the values sent on every stop, so StopSessionCommand sets only
/// SessionID.
/// </summary>
public class StopSessionRequest : IServiceRequest
{
    [PlistElement("Label")]
    public string Label { get; set; } = "com.miberen.secure";

    [PlistElement("Request")]
    public string Request { get; set; } = "StopSession";

    [PlistElement("SessionID")]
    public string SessionID { get; set; }
}

public class PairRecordData
{
    [PlistElement("DeviceCertificate")]
    public byte[] DeviceCertificate { get; set; }

    [PlistElement("EscrowBag")]
    public byte[] EscrowBag { get; set; }

    [PlistElement("HostCertificate")]
    public byte[] HostCertificate { get; set; }

    [PlistElement("HostID")]
    public string HostID { get; set; }

    [PlistElement("HostPrivateKey")]
    public byte[] HostPrivateKey { get; set; }

    [PlistElement("RootCertificate")]
    public byte[] RootCertificate { get; set; }

    [PlistElement("RootPrivateKey")]
    public byte[] RootPrivateKey { get; set; }

    [PlistElement("SystemBUID")]
    public string SystemBUID { get; set; }

    [PlistElement("WiFiMACAddress")]
    public string WiFiMACAddress { get; set; }
}

public class EncodedPairRecordData
{
    [PlistElement("PairRecordData")]
    public byte[] PairRecordData { get; set; }

    /// <summary>
    /// Throws NotPaired for a null or empty payload rather than returning null. The bytes are
    /// decoded as UTF-8 and a leading U+FEFF is removed, so a payload starting EF BB BF 3C parses
    /// from the '&lt;' onward.
    /// </summary>
    public PairRecordData? GetPairRecord()
    {
        if (PairRecordData == null || PairRecordData.Length == 0)
        {
            throw new ServiceException(Status.NotPaired, "No pair record");
        }
        var str = Encoding.UTF8.GetString(PairRecordData);
        if (str.StartsWith('\uFEFF'))
        {
            str = str.Substring(1);
        }
        return PlistParser.Parse<PairRecordData>(str);
    }
}

/// <summary>
/// StartSession compares Error with the InvalidHostID name, and SessionID is later passed to
/// StopSessionRequest.
/// </summary>
public class StartSessionResponse
{
    public bool EnableSessionSSL { get; set; }
    public string Request { get; set; }
    public string SessionID { get; set; }

    public string Error { get; set; }
}

/// <summary>
/// Both connect calls in MuxCommands request this reply but ignore Result.
/// </summary>
public class ConnectResponse
{
    [PlistElement("MessageType")]
    public string MessageType { get; set; }

    [PlistElement("Result")]
    public int Result { get; set; }
}

public class StartServiceResponse : ServiceResponse
{
    public bool EnableServiceSSL { get; set; }
    public int Port { get; set; }
    public string Request { get; set; }
    public string Service { get; set; }
    public string Error { get; set; }
}

public record ServiceRequest(string RequestType) : IServiceRequest
{
}

public class ServiceResponse
{
    public string Status { get; set; }
    public List<ErrorChain>? ErrorChain { get; set; }

    /// <summary>
    /// Each Aggregate starts from an empty seed and puts a comma before every item, so codes 3 and
    /// 7 render as ",3,7". A null ErrorChain leaves both parts empty.
    /// </summary>
    public override string ToString()
    {
        var d = ErrorChain?.Select(e=>e.ErrorCode).Aggregate("",(p,n)=>$"{p},{n}");
        var s = ErrorChain?.Select(e=>e.USEnglishDescription).Aggregate("",(p,n)=>p+","+n);
        return $"ServiceResponse[Status={Status}, ErrorCodes={d}, ErrorMessage={s}]";
    }
}

public record ErrorChain
{
    public int ErrorCode { get; set; }
    public string ErrorDomain { get; set; }
    public string USEnglishDescription { get; set; }
}

public class DeviceData
{
    /// <summary>
    /// Starts as an empty list rather than null, so FindDevice can filter it even when nothing
    /// replaces it.
    /// </summary>
    [PlistElement("DeviceList")]
    public List<DeviceInfo> Devices { get; set; } = [];
}
