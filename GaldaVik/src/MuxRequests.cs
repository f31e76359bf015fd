using System;
using GaldaVik.plist;

namespace GaldaVik;

/// <summary>
/// The mark of a lockdown or service request, sent with a 4-byte length instead of the
/// multiplexer header.
/// </summary>
public interface IServiceRequest
{
}

/// <summary>
/// The fields every multiplexer request carries.
/// </summary>
public abstract class MuxRequest
{
    /// <summary>
    /// Subclasses without a constructor leave this to callers. A null value is left out of the
    /// message.
    /// </summary>
    public string MessageType { get; set; }
    public string ProgName { get; set; } = "miberen";
    public string ClientVersionString { get; set; } = "1.2.3";
    public string BundleID { get; set; } = "com.miberen.secure";

    /// <summary>
    /// The only renamed key. The other fields go out under their property names.
    /// </summary>
    [PlistElement("kLibUSBMuxVersion")]
    public int LibUSBMuxVersion { get; set; } = 3;
}

public class ListDevicesRequest : MuxRequest
{
    public ListDevicesRequest() => MessageType = "ListDevices";
}

public class ConnectRequest : MuxRequest
{
    public int DeviceID { get; set; }
    /// <summary>
    /// Must already be in network byte order; see StreamHelper.LockdownPort.
    /// </summary>
    public int PortNumber { get; set; }
}

public class ReadPairRecordRequest : MuxRequest
{
    public string PairRecordID { get; set; }
}

public class ReadBUIDRequest : MuxRequest
{
    public ReadBUIDRequest() => MessageType = "ReadBUID";
}

public class SavePairRecordRequest : MuxRequest
{
    public SavePairRecordRequest() => MessageType = "SavePairRecord";
    public string PairRecordID { get; set; }
    /// <summary>
    /// The record's XML plist as UTF-8 bytes, sent as plist data.
    /// </summary>
    public byte[] PairRecordData { get; set; }
    public int DeviceID { get; set; }
}

public class StartSessionRequest : IServiceRequest
{
    public string Label { get; set; } = "com.miberen.secure";
    public string Request { get; set; } = "StartSession";
    public string HostID { get; set; }
    public string SystemBUID { get; set; }
}

public class StartServiceRequest : IServiceRequest
{
    public string Label { get; set; } = "com.miberen.secure";
    public string Request { get; set; } = "StartService";
    public string Service { get; set; }
}

public class DeviceInfo
{
    public int DeviceID { get; set; }
    public DeviceProperties Properties { get; set; }
}

public class DeviceProperties
{
    public string SerialNumber { get; set; }
}

public class ReadBUIDResponse
{
    public string BUID { get; set; }
}

public enum Status
{
    NoDevice,
    NotPaired,
    InvalidHostID,
    PasswordProtected,
    NotNow
}

public class ServiceException(Status status, string message) : Exception(message)
{
    /// <summary>
    /// Lets callers tell a missing device, a missing pairing or a rejected host apart from other
    /// failures.
    /// </summary>
    public Status Status { get; } = status;
}
