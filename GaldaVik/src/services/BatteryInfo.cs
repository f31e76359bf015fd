using System.Collections.Generic;
using GaldaVik.protocol.messages;

namespace GaldaVik.services;

/// <summary>
/// Reads battery levels through the device's diagnostics relay.
/// </summary>
public static class BatteryInfo
{
    /// <summary>
    /// The level as text, empty when none is read.
    /// </summary>
    public static string BatteryCapacity(string serialNumber)
    {
        using var stream = MuxCommands.ConnectService(serialNumber, "com.apple.mobile.diagnostics_relay");
        var response = stream.SendReceive<DiagnosticsResponse>(new IORegistryRequest());
        return response.Status == "Success" ? response.Diagnostics?.IORegistry?.CurrentCapacity?.ToString() ?? "" : "";
    }

    /// <summary>
    /// Every device the multiplexer lists whose level is read, by serial as listed.
    /// </summary>
    public static IDictionary<string, int> ListConnectedDevicesBatteryStatus(string thumbprint)
    {
        using var stream = StreamHelper.ConnectMux();
        var levels = new Dictionary<string, int>();
        foreach (var device in stream.SendReceive<DeviceData>(new ListDevicesRequest()).Devices)
        {
            var serialNumber = device.Properties.SerialNumber;
            if (int.TryParse(Main.GetBatteryCapacity(serialNumber, thumbprint), out var level))
                levels[serialNumber] = level;
        }
        return levels;
    }
}
