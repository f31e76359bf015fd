using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GaldaVik.plist;

namespace GaldaVik;

/// <summary>
/// Opens multiplexer connections and exchanges plist messages over them. Multiplexer messages
/// carry a 16-byte little-endian header (length, version 1, type 8 = plist, tag); lockdown and
/// service messages, marked by IServiceRequest, a 4-byte big-endian length.
/// </summary>
internal static class StreamHelper
{
    /// <summary>
    /// The lockdown port 62078 with its two bytes swapped into network order.
    /// </summary>
    public const int LockdownPort = 32498;

    private const string DefaultMuxAddress = "127.0.0.1:27015";
    private static int tag;

    /// <summary>
    /// The address comes from the setting USBMUXD_SOCKET_ADDRESS (host:port), else the port where
    /// the Windows multiplexer listens.
    /// </summary>
    public static Stream ConnectMux()
    {
        var address = Environment.GetEnvironmentVariable("USBMUXD_SOCKET_ADDRESS");
        if (string.IsNullOrEmpty(address))
            address = DefaultMuxAddress;
        var colon = address.LastIndexOf(':');
        var client = new TcpClient(address[..colon], int.Parse(address[(colon + 1)..]));
        return client.GetStream();
    }

    public static T SendReceive<T>(this Stream stream, object request)
    {
        var body = Encoding.UTF8.GetBytes(PlistParser.ToXml(request));
        byte[] reply;
        if (request is IServiceRequest)
        {
            var length = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(length, body.Length);
            stream.Write(length);
            stream.Write(body);
            stream.Flush();
            reply = ReadBytes(stream, BinaryPrimitives.ReadInt32BigEndian(ReadBytes(stream, 4)));
        }
        else
        {
            var header = new byte[16];
            BinaryPrimitives.WriteInt32LittleEndian(header, 16 + body.Length);
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), 1);
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8), 8);
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(12), Interlocked.Increment(ref tag));
            stream.Write(header);
            stream.Write(body);
            stream.Flush();
            reply = ReadBytes(stream, BinaryPrimitives.ReadInt32LittleEndian(ReadBytes(stream, 16)) - 16);
        }
        return PlistParser.Parse<T>(Encoding.UTF8.GetString(reply));
    }

    private static byte[] ReadBytes(Stream stream, int count)
    {
        var buffer = new byte[count];
        stream.ReadExactly(buffer);
        return buffer;
    }
}
