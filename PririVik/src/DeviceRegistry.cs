/*
 * Finds connected phones of the listed USB vendor and product pairs by joining two Windows
 * sources: the USB enumeration tree in the registry, which gives each device instance name with
 * its Address value, and a WinRT query of enabled device interfaces, which gives the instance
 * names present now. Each public method runs the same join, calling ListPnp once and
 * ListRegistryByVidPid once per mapping. The methods differ only in the shape they return.
 */
using Microsoft.Win32;
using Windows.Devices.Enumeration;
using System.Management;
using System.Text.Json;

namespace PririVik
{
    public class DeviceRegistry
    {
        /// <summary>
        /// Each entry is (vendor ID, product ID, label), written as four uppercase hex digits to
        /// match the VID_ and PID_ text in device paths; the label is copied into results as OS or
        /// devicetype.
        /// </summary>
        private readonly List<Tuple<string, string, string>> deviceMappings = new()
        {
            Tuple.Create("05AC", "12A8", "iOS"),
            Tuple.Create("05A6", "0013", "Android"),
            Tuple.Create("05A6", "0019", "Android"),
            Tuple.Create("18D1", "4EE7", "Android"),
            Tuple.Create("04E8", "6860", "Android")
        };

        /// <summary>
        /// Returns three views: every registry instance found for any mapping, the raw PnP instance
        /// list, and the registry instances that also appear in PnP. Entries are formatted as
        /// "instance: address", e.g. "ABC123: 3".
        /// </summary>
        public MiberenDevices List()
        {
            var resultDict = new Dictionary<string, int>();
            var filteredResultDict = new Dictionary<string, int>();

            // Runs the async query on the thread pool and blocks until it finishes, so the await
            // inside does not resume on the caller's context.
            List<string> pnpList = Task.Run(() => ListPnp()).GetAwaiter().GetResult();

            foreach (var (vid, pid, os) in deviceMappings)
            {
                foreach (var kvp in ListRegistryByVidPid(vid, pid))
                {
                    // Keyed by instance name, so an instance reported under two mappings keeps the
                    // address written last.
                    resultDict[kvp.Key] = kvp.Value;
                    if (pnpList.Contains(kvp.Key))
                    {
                        filteredResultDict[kvp.Key] = kvp.Value;
                    }
                }
            }

            return new MiberenDevices
            {
                AllDevices = resultDict.Select(kvp => $"{kvp.Key}: {kvp.Value}").ToList(),
                PnpDevices = pnpList,
                FilteredDevices = filteredResultDict.Select(kvp => $"{kvp.Key}: {kvp.Value}").ToList()
            };
        }

        /// <summary>
        /// Returns the same registry-and-PnP join as List, as objects carrying the mapping label as
        /// OS and the registry Address as portNumber; locationId is empty and DockLocation is left
        /// unset.
        /// </summary>
        public List<PowerSyncDevice> ListFilteredPowerSyncDevices()
        {
            var pnpList = Task.Run(() => ListPnp()).GetAwaiter().GetResult();
            var powerSyncDevices = new List<PowerSyncDevice>();

            foreach (var (vid, pid, os) in deviceMappings)
            {
                foreach (var kvp in ListRegistryByVidPid(vid, pid))
                {
                    if (pnpList.Contains(kvp.Key))
                    {
                        powerSyncDevices.Add(new PowerSyncDevice
                        {
                            SerialNumber = kvp.Key,
                            portNumber = kvp.Value,
                            locationId = "",
                            OS = os
                        });
                    }
                }
            }
            return powerSyncDevices;
        }

        /// <summary>
        /// Walks HKLM\SYSTEM\CurrentControlSet\Enum\USB and reads the Address value of each
        /// instance under matching keys, returning instance name to address; any exception is
        /// written to the console and whatever was collected so far is returned.
        /// </summary>
        private Dictionary<string, int> ListRegistryByVidPid(string vid, string pid)
        {
            var result = new Dictionary<string, int>();

            try
            {
                using RegistryKey? baseKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");

                if (baseKey?.SubKeyCount == 0)
                {
                    return result;
                }

                // Matching is by substring, so a key such as VID_18D1&PID_4EE7&MI_00 qualifies
                // alongside the plain VID_18D1&PID_4EE7 key.
                foreach (string subKeyName in baseKey!.GetSubKeyNames())
                {
                    // The target VID_PID
                    if (subKeyName.Contains("VID_" + vid) && subKeyName.Contains("PID_" + pid))
                    {
                        using RegistryKey? deviceKey = baseKey.OpenSubKey(subKeyName);
                        if (deviceKey != null)
                        {
                            foreach (string subSubKeyName in deviceKey.GetSubKeyNames())
                            {
                                using RegistryKey? subKey = deviceKey.OpenSubKey(subSubKeyName);
                                if (subKey != null)
                                {
                                    // Attempt to fetch the "Address" value
                                    object? addressValue = subKey.GetValue("Address");

                                    // If found, add to result
                                    if (addressValue is int addr)
                                    {
                                        result[subSubKeyName] = addr;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ListRegistryByVidPid: " + ex?.ToString());
            }
            return result;
        }

        /// <summary>
        /// Asks WinRT for enabled interfaces of one interface class and keeps the trailing instance
        /// part of each matching device instance ID. For USB\VID_18D1&amp;PID_4EE7\ABC123 the
        /// header is 22 characters and "ABC123" is added, the same text as the registry subkey
        /// name, which is what lets the public methods join the two sources.
        /// </summary>
        private async Task<List<string>> ListPnp()
        {
            var result = new List<string>();
            string[] requestedProperties = ["System.Devices.InterfaceClassGuid", "System.Devices.DeviceInstanceId"];
            string selector = @"System.Devices.InterfaceClassGuid:=""{A5DCBF10-6530-11D2-901F-00C04FB951ED}"" " +
                "AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True";

            try
            {
                DeviceInformationCollection deviceInfos = await DeviceInformation.FindAllAsync(selector, requestedProperties);
                foreach (var deviceInfo in deviceInfos)
                {
                    if (deviceInfo.Properties.ContainsKey("System.Devices.DeviceInstanceId"))
                    {
                        var storedDeviceId = deviceInfo.Properties["System.Devices.DeviceInstanceId"] as string;

                        foreach (var (vid, pid, os) in deviceMappings)
                        {
                            string targetHeader = @$"USB\VID_{vid}&PID_{pid}\";
                            // The prefix test ignores case via ToUpper, but the extracted
                            // remainder keeps the ID's original casing; break stops after the
                            // first matching mapping so each ID is added once.
                            if (storedDeviceId != null && storedDeviceId.ToUpper().StartsWith(targetHeader.ToUpper()))
                            {
                                string extractedId = storedDeviceId[targetHeader.Length..];
                                result.Add(extractedId);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed query yields an empty or partial list, which then leaves the filtered
                // results empty or short.
                Console.WriteLine("ListPnp: " + ex?.ToString());
            }
            return result;
        }

        /// <summary>
        /// Runs the same join again, returning only the instance name and mapping label for each
        /// present device.
        /// </summary>
        public List<Identifiers> ListIdentifiers()
        {
            var identifiers = new List<Identifiers>();
            var pnpList = Task.Run(() => ListPnp()).GetAwaiter().GetResult();

            foreach (var (vid, pid, devicetype) in deviceMappings)
            {
                // Iterate over each item in the ListRegistryByVidPid result
                foreach (var kvp in ListRegistryByVidPid(vid, pid))
                {
                    if (pnpList.Contains(kvp.Key))
                    {
                        identifiers.Add(new Identifiers { identifier = kvp.Key, devicetype = devicetype });
                    }
                }
            }
            return identifiers;
        }
    }


    /// <summary>
    /// Filled by DeviceRegistry.List; the null! initializers only silence nullable warnings, so a
    /// default-constructed instance has null lists.
    /// </summary>
    public class MiberenDevices
    {
        public List<string> AllDevices { get; set; } = null!;
        public List<string> PnpDevices { get; set; } = null!;
        public List<string> FilteredDevices { get; set; } = null!;
    }


    /// <summary>
    /// Serialized by Newtonsoft.Json under the attribute names, so OS is written as "os";
    /// DockLocation has no attribute and keeps its property name.
    /// </summary>
    public class PowerSyncDevice
    {
        [Newtonsoft.Json.JsonProperty("SerialNumber")]
        public string SerialNumber { get; set; } = null!;
        [Newtonsoft.Json.JsonProperty("portNumber")]
        public int portNumber { get; set; }
        [Newtonsoft.Json.JsonProperty("locationId")]
        public string locationId { get; set; } = null!;
        [Newtonsoft.Json.JsonProperty("os")]
        public string OS { get; set; } = null!;
        public string DockLocation { get; set; } = null!;
    }
}
