/*
 * Talks to the device multiplexer over streams from StreamHelper to find a device, read its pair
 * record, open a lockdown session, start a named service and connect to that service's port.
 * ConnectService chains two halves. StartService uses one multiplexer stream, disposes it after
 * stopping the session and returns the service port. Connect then opens a fresh multiplexer stream
 * to that port and wraps it in SSL by default. Failures surface as ServiceException or as
 * exceptions from lower layers.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

using GaldaVik.plist;

using Miberen.Utility.Results;

namespace GaldaVik;

public class MuxCommands
{
    /// <summary>
    /// Needs a device that is attached and paired. The returned stream belongs to the caller, who
    /// must dispose it.
    /// </summary>
    internal static Stream ConnectService(string serialNumber, string serviceName)
    {
        (var device, var sessionRes) = StartService(serialNumber, serviceName);
        return Connect(device, sessionRes.Port);
    }

    internal static void ConnectLockDown(Stream stream, DeviceInfo device)
    {
        var connectRequest = new ConnectRequest
        {
            MessageType = "Connect",
            BundleID = "com.miberen.secure",
            ClientVersionString = "1.2.3",
            ProgName = "miberen",
            LibUSBMuxVersion = 3,
            DeviceID = device.DeviceID,
            PortNumber = StreamHelper.LockdownPort
        };
        // The ConnectResponse is discarded. After this call the same stream carries lockdown
        // requests, as StartService relies on.
        stream.SendReceive<ConnectResponse>(connectRequest);
    }

    /// <summary>
    /// Lists all attached devices and returns the first whose serial number matches, or null when
    /// none does.
    /// </summary>
    internal static DeviceInfo? FindDevice(Stream stream, string serialNumber)
        => stream.SendReceive<DeviceData>(new ListDevicesRequest())
        .Devices.Where(d => d.Properties.SerialNumber == serialNumber).FirstOrDefault();
    internal static PairRecordData? ReadPairRecord(Stream stream, string serialNumber)
    {
        var pairRecordReq = new ReadPairRecordRequest
        {
            MessageType = "ReadPairRecord",
            BundleID = "com.miberen.secure",
            ClientVersionString = "1.2.3",
            ProgName = "miberen",
            PairRecordID = serialNumber,
            LibUSBMuxVersion = 3
        };
        var encodedPairRecord = stream.SendReceive<EncodedPairRecordData>(pairRecordReq);
        // A missing reply means the host was never paired with this device.
        if (encodedPairRecord == null)
            throw new ServiceException(Status.NotPaired, "No pair record");
        // GetPairRecord treats a missing or empty record as not paired, and strips a leading BOM
        // before parsing, as the plist parser needs.
        return encodedPairRecord.GetPairRecord();
    }

    /// <summary>
    /// Opens and disposes its own multiplexer connection for a single lookup.
    /// </summary>
    public static DeviceInfo? GetDevice(string serialNumber)
    {
        using var stream = StreamHelper.ConnectMux();
        return FindDevice(stream, serialNumber);
    }

    /// <summary>
    /// Order matters here. The pair record is read before ConnectLockDown turns this stream into a
    /// lockdown channel. The session starts before SSL is enabled with the same pair record, and
    /// the service is started inside that session before it is stopped. The using disposes the
    /// multiplexer stream on return, so only the port in the response survives.
    /// </summary>
    internal static (DeviceInfo, StartServiceResponse) StartService(string serialNumber, string serviceName, bool enableSSL = true)
    {
        using var stream = StreamHelper.ConnectMux();
        var device = FindDevice(stream, serialNumber) ?? throw new ServiceException(Status.NoDevice, $"device [{serialNumber}] not found.");

        var pairInfo = ReadPairRecordCommand(stream, device);
        ConnectLockDown(stream, device);

        var session = StartSession(stream, pairInfo);

        var lockDownStream = stream;
        // With enableSSL false, the service request and the session stop go over the plain stream.
        if (enableSSL)
        {
            lockDownStream = CryptoUtil.EnableSSLOnStream(stream, pairInfo);
        }

        var res = StartServiceCommand(lockDownStream, serviceName);

        StopSessionCommand(lockDownStream, session.SessionID);
        return (device, res);
    }

    private static void StopSessionCommand(Stream sslStream, string sessionID)
    {
        var stopReq = new StopSessionRequest()
        {
            SessionID = sessionID
        };
        sslStream.SendReceive<string>(stopReq);
    }

    private static StartServiceResponse StartServiceCommand(Stream sslStream, string serviceName)
    {
        var request = new StartServiceRequest
        {
            Service = serviceName
        };

        return sslStream.SendReceive<StartServiceResponse>(request);
    }

    private static PairRecordData ReadPairRecordCommand(Stream stream, DeviceInfo device)
    {
        var pairRecordReq = new ReadPairRecordRequest
        {
            MessageType = "ReadPairRecord",
            BundleID = "com.miberen.secure",
            ClientVersionString = "1.2.3",
            ProgName = "miberen",
            PairRecordID = device.Properties.SerialNumber,
            LibUSBMuxVersion = 3
        };
        var encodedPairRecord = stream.SendReceive<EncodedPairRecordData>(pairRecordReq);
        return encodedPairRecord.GetPairRecord();
    }

    public static StartSessionResponse StartSession(Stream stream, PairRecordData pairRecord)
    {
        var request = new StartSessionRequest
        {
            HostID = pairRecord.HostID,
            SystemBUID = pairRecord.SystemBUID
        };
        var response = stream.SendReceive<StartSessionResponse>(request);
        // Only an InvalidHostID error, matched by its enum name, becomes an exception. Any other
        // error string, and a null response, are returned for the caller to check.
        if (response?.Error == Enum.GetName(typeof(ErrorCodes), ErrorCodes.InvalidHostID))
        {
            throw new ServiceException(Status.InvalidHostID, $"StartSesson failed");
        }
        return response;
    }

    /// <summary>
    /// On any failure the multiplexer stream is disposed and the exception rethrown. On success the
    /// caller owns the returned stream, which wraps the multiplexer stream when SSL is on.
    /// </summary>
    internal static Stream Connect(DeviceInfo device, int port, bool enableSSL = true)
    {
        var stream = StreamHelper.ConnectMux();
        try
        {
            var pairRecord = ReadPairRecord(stream, device.Properties.SerialNumber);

            // Swaps the two low bytes of port. On a little-endian host, port 1234 (0x04D2) gives
            // bytes D2 04, which are reversed to 04 D2 and read back as 53764 (0xD204). Bits above
            // the low 16 are dropped.
            var bytes = BitConverter.GetBytes(port).Take(2).Reverse().ToArray();

            var portNum = BitConverter.ToUInt16(bytes);
            var connectRequest = new ConnectRequest
            {
                MessageType = "Connect",
                BundleID = "com.miberen.secure",
                ClientVersionString = "1.2.3",
                ProgName = "miberen",
                LibUSBMuxVersion = 3,
                DeviceID = device.DeviceID,
                PortNumber = portNum
            };
            stream.SendReceive<ConnectResponse>(connectRequest);

            var outStream = stream;
            if (enableSSL)
            {
                outStream = CryptoUtil.EnableSSLOnStream(stream, pairRecord);
            }
            return outStream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }
}
