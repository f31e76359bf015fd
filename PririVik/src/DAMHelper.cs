/*
 * Tracks docked mobile devices and hands one to a user who taps a card. GetDevices runs the
 * bundled PowerSync.exe with "--list=1", or falls back to USB enumeration, and rebuilds the static
 * device lists with battery levels from GaldaVik.Main. RegisterDevice picks a device from
 * devProvisionlist, maps it to the user through DamServerApi and queues a "blueLight" command. The
 * static priority queue commandQueue is drained one item at a time by InitiatePSCQueue, which
 * turns each command into a PowerSync LED call. The blue path opens a pickup timer that
 * deregisters an unclaimed device, queues "greenLight" and then restarts the RFID listener; all
 * device lists are static and shared by every instance.
 */
using PririVik.Helpers;
using Certify.Auth.Utils;
using Certify.Auth.Utils.DataModels;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace PririVik
{
    /// <summary>
    /// Helper class for managing DAM (Device Access Management) operations including device discovery,
    /// registration, battery monitoring, and communication with the DAM server.
    /// </summary>
    public class DamHelper
    {
        /// <summary>
        /// Gets the list of available device identifiers.
        /// </summary>
        public List<Identifiers> ListIdentifiers
        {
            // Returns the static list object itself; GetDevices clears and refills that same
            // object, so a caller holding the reference sees its contents change on each refresh.
            get{ return listIdentifiers; }
        }
        /// <summary>
        /// Gets or sets the cancellation token source for RFID operations.
        /// </summary>
        public static CancellationTokenSource RfidCancellationTokenSource { get; set; }

        #region DAM Status API Methods

        /// <summary>
        /// Starts the queue processor asynchronously.
        /// </summary>
        public void StartQueueProcessor()
        {
            // The loop is neither awaited nor tracked, so StartQueueProcessor returns at once and
            // nothing here ever stops the loop.
            Task.Run(() =>
            {
                InitiatePSCQueue();
            });
        }

        /// <summary>
        /// Initiates the PSC queue processor for handling device communication queues.
        /// </summary>
        public async void InitiatePSCQueue()
        {
            // Runs for the life of the process: one command per pass, with a 100 ms poll when the
            // queue is empty.
            while (true)
            {
                try
                {
                    // Commands come out in the order QueueHelper produces from the comparer given
                    // to commandQueue, not strictly in arrival order.
                    if (commandQueue.TryDequeue(out var cmd))
                    {
                        // Logs the operation and target device of each dequeued command; Operation
                        // is matched below by exact, case-sensitive string comparison.
                        log.Info($"QUEUE Dequeued: {cmd.Operation} | Device: {cmd.deviceId}");

                        // Holds a failure from the command so the 2 s pause below still runs
                        // before the failure is rethrown.
                        Exception exception = null;
                        try
                        {
                            // An Operation string that matches no branch does nothing, but it
                            // still costs the 2 s pause.
                            if (cmd.Operation == "blueLight")
                            {
                                // The returned task is not awaited here, so the 2 s pause starts
                                // while the PowerSync call and, for blue, the pickup timer are
                                // still running.
                                SendLEDOnCommand(cmd.deviceId, true);
                            }
                            else if (cmd.Operation == "greenLight")
                            {
                                // Also not awaited; the green command adds the device back to
                                // devProvisionlist once its LED call completes.
                                SendLEDGreenCommand(cmd.deviceId);
                            }
                            else if (cmd.Operation == "redLight")
                            {
                                // false selects red, which also reports status 0 to the server
                                // through DeviceMapping before lighting the slot.
                                SendLEDOnCommand(cmd.deviceId, false);
                            }
                            else if (cmd.Operation == "offLight")
                            {
                                // Awaited, so a refresh queued next does not rebuild the device
                                // lists while this removes from them.
                                await SendLEDOffCommand(cmd.DeviceList);
                            }
                            else if (cmd.Operation == "list")
                            {
                                // Awaited, so a device refresh finishes before the next command
                                // is taken.
                                await GetDevices();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception from the dispatched command is caught here rather than
                            // propagating immediately.
                            exception = ex;
                        }

                        // Spaces consecutive device commands at least 2 s apart, measured from
                        // when each command starts or returns its task.
                        await Task.Delay(2000);
                        // The captured failure is rethrown only after the pause.
                        if (exception != null)
                            throw exception;
                    }
                    else
                    {
                        // Blocks the thread-pool thread for 100 ms between empty polls instead of
                        // awaiting.
                        Thread.Sleep(100);
                    }

                }
                catch (Exception ex)
                {
                    // Any failure leaves the loop here, and no further commands are dequeued after
                    // it.
                    throw;
                }
            }
        }
        /// <summary>
        /// Registers a device with a user by UUID using USB enumeration with selection logic.
        /// </summary>
        /// <param name="UUID">The user's unique identifier to register with the device.</param>
        public async Task<bool> RegisterDevice(string UUID)
        {
            // Picks a device and maps it to the user. For example, with batteries A=100 (the last
            // assigned), B=80 and C=80, the first filter finds nothing. The ≥75 step then yields
            // the group {B, C}, and one of the two is chosen at random.
            log.Trace("RegisterDevice enter");

            // Becomes true only when the server's HTTP status is a success.
            bool result = false;

            // Default placeholder that is always replaced below whenever the provision list is
            // non-empty.
            UsbDeviceInfo selectedDevice = new UsbDeviceInfo();

            // Logs the whole provision list before selection.
            log.Info($"RegisterDevice devProvisionlist - {JsonSerializer.Serialize(devProvisionlist)}");
            // Select the most appropriate device and log all selection criteria
            if (devProvisionlist != null && devProvisionlist.Count > 0)
            {

                // Get the last assigned S/N from Instance
                var lastAssignedSN = DamServerApi.Instance.LastAssignedSN;

                // Find devices with highest battery level
                int maxBattery = devProvisionlist.Max(d => d.BatteryPercentage);
                // A maximum of 0 means no battery was known, because GetBattery returns 0 for
                // missing devices; the first listed device is taken without filtering.
                if (maxBattery != 0)
                {
                    // Check if any device has non 0 battery
                    var topDevices = devProvisionlist.Where(d => d.BatteryPercentage == maxBattery && d.SerialNumber != lastAssignedSN).ToList();

                    // If no devices  have 100% battery or non same, select devices with largest battery >=75%
                    if (topDevices.Count == 0)
                    {
                        // Second attempt: any device at 75% or more that is not the last one
                        // assigned.
                        if (maxBattery >= 75)
                        {
                            // OrderByDescending before GroupBy puts the group with the highest
                            // level first. FirstOrDefault therefore yields every device tied at
                            // the best level of 75 or more.
                            var largestBatteryDevices = devProvisionlist
                                .Where(d => d.BatteryPercentage >= 75 && d.SerialNumber != lastAssignedSN)
                                .OrderByDescending(d => d.BatteryPercentage).GroupBy(d => d.BatteryPercentage)
                                .FirstOrDefault();
                            // Null when no device other than the last assigned one reaches 75%.
                            if (largestBatteryDevices != null)
                            {
                                // Replaces the empty first-pass result with the tied highest-level
                                // group.
                                topDevices = largestBatteryDevices.ToList();
                            }
                        }

                        // If still no devices have same/non 0 battery, select devices maxBattery
                        if (topDevices.Count == 0)
                        {
                            // Final fallback ignores lastAssignedSN. With A=100 as the last
                            // assigned device and B=50, A is chosen again.
                            topDevices = devProvisionlist.Where(d => d.BatteryPercentage == maxBattery).ToList();
                        }
                    }

                    // Logs the candidates the random pick draws from.
                    log.Debug($"top battery devices - {JsonSerializer.Serialize(topDevices)}");

                    // Select a random device
                    var random = new Random();
                    // topDevices is non-empty here, since the fallback always contains the device
                    // holding maxBattery. Next(count) returns an index from 0 to count-1.
                    selectedDevice = topDevices[random.Next(topDevices.Count)];
                }
                else
                    selectedDevice = devProvisionlist[0];


                // An empty serial gives the same "not available" message as an empty list.
                if (!string.IsNullOrEmpty(selectedDevice.SerialNumber))
                {

                    // Use the selected device's serial number
                    string SN = selectedDevice.SerialNumber;
                    // TrimStart removes only leading whitespace; trailing spaces stay in the id
                    // sent to the server.
                    string deviceId = SN.TrimStart();
                    // Product carries the OS string set in GetDevices, which may be "Unknown".
                    string mobileDeviceOS = selectedDevice.Product;
                    // Logs the device id about to be sent to the server for mapping.
                    log.Info($"RegisterDevice going to register {deviceId}");

                    //Call server side webservices to map user in server side.
                    var response = await DamServerApi.Instance.DeviceUserMapping(UUID, deviceId, mobileDeviceOS, (int)DeviceOperation.Register);

                    // Stays empty when the response has no body.
                    string content = string.Empty;
                    if (response.Content != null)
                    {
                        // Reads the whole response body as text.
                        content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);   // Gets the body content
                    }
                    // An empty body deserializes to null, so apiResponse may be null here.
                    var apiResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<DamServerApi.UserMappingResponse>(content);
                    // Publishes a UI message for failures and logs the result; called without
                    // awaiting.
                    UpdateStatusMessage(response, apiResponse, true, deviceId, UUID);

                    // Success is judged by the HTTP status alone, not by apiResponse.Code.
                    if (response.IsSuccessStatusCode)
                    {
                        // Reported to the caller as a successful registration.
                        result = true;
                        // Stops RFID listening while the device is out; StartPickupTimer restarts
                        // it in its finally block.
                        ClearRfidOperation();
                        // Priority 2 ranks above the Priority 1 green commands that
                        // StartPickupTimer queues.
                        commandQueue.Enqueue(new CommandItem
                        {
                            deviceId = deviceId,
                            Operation = "blueLight",
                            Priority = 2
                        });
                    }

                }
                else
                {
                    // Reached when the chosen device has a null or empty serial number.
                    log.Info("RegisterDevice selected device serial number is empty");
                    // Publishes the same user-facing message as the empty-list case below.
                    EventAggregator.Publish(new TapCardStatusMessage("Mobile devices are not available."));
                }
            }
            else
            {
                // No devices have been provisioned yet, or all have been removed by
                // SendLEDOffCommand.
                log.Debug("RegisterDevice device list empty");
                // Publishes the "not available" message to the UI.
                EventAggregator.Publish(new TapCardStatusMessage("Mobile devices are not available."));
            }

            // Logs the user id on exit whatever the outcome.
            log.Trace($"RegisterDevice exit, uuid:{UUID}");
            // false whenever no device was available or the server returned a failure status.
            return result;
        }

        /// <summary>
        /// Single logger under the name "damhlpr" used by every method here.
        /// </summary>
        private readonly Logger log = LogManager.GetLogger("damhlpr");
        //temp switch for powersync.
        private readonly bool IsUsePowersync = true;
        /// <summary>
        /// Retrieves the battery levels of all connected iOS or Android devices.
        /// </summary>
        /// <returns>A dictionary of serial numbers and battery percentages, or null if no devices are found.</returns>
        public IDictionary<string, int> GetAllBatteryLevel()
        {
            // Only the certificate thumbprint is used by this method.
            var (certificateThumbprint, mobApp, InactivityTimer, additionalDelay) = GetDamParams();

            // Get all device battery levels
            var devices = GaldaVik.Main.GetAllBatteryLevel(certificateThumbprint);
            // Both null and an empty result are reported to callers as null.
            if (devices == null || devices.Count() == 0)
            {
                // Callers must handle null; GetBattery treats it as every battery at 0.
                return null;
            }

            // Iterate over all devices

            devices.ToList().ForEach(kvp =>
            {
                // kvp.Key contains the serial number
                // kvp.Value contains the battery percentage
                log.Trace($"Device: {kvp.Key}, Battery: {kvp.Value}%");
            });
            // Returns the same dictionary that GaldaVik.Main produced.
            return devices;
        }

        /// <summary>
        /// Retrieves the battery level of an iOS or Android device using its serial number.
        /// </summary>
        /// <param name="serialNumber">The serial number of the device to query. Cannot be null or empty.</param>
        /// <returns>The battery level as a percentage (0-100), or 0 if the device is not found or battery level cannot be
        /// determined.</returns>
        public int GetBattery(string serialNumber, IDictionary<string, int> alldevs)
        {
            // A missing dictionary yields 0, the same value as an unknown device.
            if (alldevs == null || alldevs.Count() == 0)
            {
                return 0;
            }
            // Normalises the serial with GaldaVik.Main.GetValidSerialNumber so it can match the
            // dictionary keys.
            serialNumber = GaldaVik.Main.GetValidSerialNumber(serialNumber);
            // Exact, case-sensitive key match; no match gives FirstOrDefault's 0.
            return alldevs.Where(kvp => kvp.Key == serialNumber).Select(kvp => kvp.Value).FirstOrDefault();
        }
        /// <summary>
        /// Refreshes the list of connected devices.
        /// </summary>
        public async Task GetDevices()
        {
            // Logs entry so each refresh is visible in the trace.
            log.Trace("GetDevices enter");
            try
            {
                // Snapshot of the previous device list taken before clearing. SendLEDOffCommand
                // uses it to find devices that vanished in this refresh.
                devlistUsbenumCache = devlistUsbenum?.ToList() ?? new List<UsbDeviceInfo>();
                IDictionary<string, int> alldevs = null;
                List<string> devices = new List<string>();
                // Clear all device lists
                if (devlistUsbenum == null)
                {
                    // Replaces a null list with a new one so the adds below cannot fail.
                    devlistUsbenum = new List<UsbDeviceInfo>();
                }
                else
                {
                    // Cleared in place, so references held elsewhere, such as ListIdentifiers,
                    // stay valid.
                    devlistUsbenum.Clear();
                }

                // devlistPowersync is overwritten by GetPowersyncDevList anyway; this only clears
                // stale entries first.
                if (devlistPowersync == null)
                {
                    devlistPowersync = new List<PowerSyncDevice>();
                }
                else
                {
                    // Empties the previous CLI result before the new listing is fetched.
                    devlistPowersync.Clear();
                }

                // listIdentifiers is rebuilt in the same pass as devlistUsbenum.
                if (listIdentifiers == null)
                {
                    listIdentifiers = new List<Identifiers>();
                }
                else
                {
                    // Cleared in place so the object returned by ListIdentifiers stays the same.
                    listIdentifiers.Clear();
                }
                // IsUsePowersync is a fixed true field, so the USB enumeration branch below is not
                // taken.
                if (IsUsePowersync) //use powersync
                {
                    // A false result returns early with every list already cleared, so no devices
                    // are known until the next successful refresh.
                    if (!(await GetPowersyncDevList()))
                    {
                        log.Info("Powersync error, no devices or powersync app not found");
                        return;
                    }
                    // The registry is used only to fill in an OS that the CLI left empty.
                    var deviceRegistry = new DeviceRegistry();
                    // May return null; the lookup below uses the null-conditional operator for
                    // that case.
                    var filteredDevices = deviceRegistry.ListFilteredPowerSyncDevices();

                    // Get all battery levels once for efficiency
                    try
                    {
                        // Fetched once for all devices instead of once per device.
                        alldevs = GetAllBatteryLevel();
                    }
                    catch (Exception ex)
                    {
                        // A battery failure is tolerated; every device then gets 0, which
                        // RegisterDevice treats as unknown.
                        log.Error($"GetAllBatteryLevel exception: {ex.Message}");
                        // Forces the null path in GetBattery after a failed fetch.
                        alldevs = null;
                    }

                    // Each device listed by the CLI produces one UsbDeviceInfo and one Identifiers
                    // entry.
                    foreach (var devinfo in devlistPowersync)
                    {

                        // Matched on exact serial; filteredDevice is null when the registry lacks
                        // the device.
                        var filteredDevice = filteredDevices?.Find(x => x.SerialNumber == devinfo.SerialNumber);
                        // The OS is taken from the CLI first, then from the registry, then set to
                        // "Unknown".
                        var deviceOS = devinfo.OS;
                        // Only an empty CLI OS falls through to the registry lookup.
                        if (string.IsNullOrEmpty(deviceOS))
                        {
                            // Uses the registry's OS when the CLI reported none.
                            deviceOS = filteredDevice?.OS;
                            if (string.IsNullOrEmpty(deviceOS))
                            {
                                // Last fallback, so Product is never empty for CLI-listed devices.
                                deviceOS = "Unknown";
                            }
                        }

                        devices.Add(devinfo.SerialNumber);
                        // DockLocation and ActualPort stored here become the --location and --port
                        // arguments of later LED commands.
                        devlistUsbenum.Add(new UsbDeviceInfo()
                        {
                            ActualPort = devinfo.portNumber,
                            SerialNumber = devinfo.SerialNumber,
                            Product = deviceOS,
                            LocationId = devinfo.locationId,
                            DockLocation = devinfo.DockLocation,
                            BatteryPercentage = GetBattery(devinfo.SerialNumber, alldevs)

                        });
                        // The public identifier list mirrors devlistUsbenum, using the resolved OS
                        // as the device type.
                        listIdentifiers.Add(new Identifiers() { identifier = devinfo.SerialNumber, devicetype = deviceOS });
                    }
                    // Logs the rebuilt list, including battery levels.
                    log.Info($"GetDevices devlistUsbenum list - {JsonSerializer.Serialize(devlistUsbenum)}");
                }
                else
                {

                    // USB enumeration path; devices found here keep whatever BatteryPercentage
                    // ListDevices set.
                    var deviceMap = UsbDeviceList.ListDevices();
                    foreach (var kvp in deviceMap)
                    {
                        // Each map entry already holds a full UsbDeviceInfo.
                        UsbDeviceInfo deviceInfo = kvp.Value;
                        // Adds the serial number to the local devices list.
                        devices.Add(deviceInfo.SerialNumber);
                        // The enumerated object is added as-is, without copying.
                        devlistUsbenum.Add(deviceInfo);
                        // Product serves as the device type in the identifier list.
                        listIdentifiers.Add(new Identifiers() { identifier = deviceInfo.SerialNumber, devicetype = deviceInfo.Product });
                    }

                }

                // Only the first refresh in the process seeds devProvisionlist and the counter.
                // Later refreshes leave the provision list to SendLEDGreenCommand and
                // SendLEDOffCommand.
                if (isFirstGetDevicesRun)
                {
                    // CounterState is updated on the UI thread through the dispatcher.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Update global device list and counter
                        CounterState.Instance.ConnectedDeviceCount = devlistUsbenum?.Count.ToString() ?? "0";
                    });
                    // A copy, so later clears of devlistUsbenum do not empty the provision list.
                    devProvisionlist = devlistUsbenum?.ToList() ?? new List<UsbDeviceInfo>();
                }
                // Static, so this applies to every DamHelper instance.
                isFirstGetDevicesRun = false;
            }
            catch (Exception ex)
            {
                // Errors are only logged; the returned task still completes normally.
                log.Error($"GetDevices exception - {ex.Message}");
            }
            // Logged on every path, including after an error.
            log.Trace("GetDevices exit");
        }

        /// <summary>
        /// Runs the PowerSync CLI with the given arguments.
        /// </summary>
        private async Task<bool> RunPowerSyncCommand(string command)
        {
            // The executable is expected in a "powersync" folder beside the running assembly.
            var startInfoComm = new ProcessStartInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\powersync\PowerSync.exe")
            {
                // Shell execution must be off for stream redirection to work.
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                Arguments = command,
                CreateNoWindow = true,
            };

            // using disposes the Process when the method returns.
            using var processComm = new Process()
            {
                StartInfo = startInfoComm
            };


            // Capture output and error asynchronously
            processComm.OutputDataReceived += (sender, eventArgs) =>
            {
                // Empty lines are skipped in the output log.
                if (!string.IsNullOrEmpty(eventArgs.Data))
                {
                    log.Trace("RunPowerSyncCommand output: " + eventArgs.Data);
                }
            };

            // Error output is also logged at Trace level only.
            processComm.ErrorDataReceived += (sender, eventArgs) =>
            {
                // Empty error lines are skipped too.
                if (!string.IsNullOrEmpty(eventArgs.Data))
                {
                    log.Trace("RunPowerSyncCommand error: " + eventArgs.Data);
                }
            };

            // The Begin*ReadLine calls must come after Start. Reading both streams keeps the child
            // from stalling on full pipe buffers.
            processComm.Start();
            // Starts asynchronous reading of standard output.
            processComm.BeginOutputReadLine();
            // Starts asynchronous reading of standard error.
            processComm.BeginErrorReadLine();

            // Waits up to 20 × 500 ms = 10 seconds; a process still running after that is killed
            // and false is returned.
            int loop = 20;
            // The post-decrement lets the body run exactly 20 times.
            while (loop-- > 0)
            {
                // Leaves the loop as soon as the process exits within a 500 ms wait.
                if (processComm.WaitForExit(500))
                {
                    // Exits the wait loop early.
                    break;

                }
            }

            // Contains no await, so the method runs synchronously and can block its caller for up
            // to 10 s.
            var exited = processComm.HasExited;
            // A process still running after the wait is terminated.
            if (!exited)
                processComm.Kill();
            // Every caller in this class awaits the call and discards this value.
            return exited;

        }




        /// <summary>
        /// Turns the device slot LED green and adds the device to the provision list.
        /// </summary>
        public async Task SendLEDGreenCommand(string devname)
        {
            // Logs entry with the requested device name.
            log.Trace($"SendLEDGreenCommand enter, {devname}");

            // Any exception, including a device with a null serial, ends in the catch and is only
            // logged.
            try
            {
                // Case-insensitive match, against the current list only; a device dropped by the
                // last refresh is not found.
                var matchedDevice = devlistUsbenum.FirstOrDefault(d => d.SerialNumber.ToLower() == devname.ToLower());

                // No match means the device is not in the current refresh.
                if (matchedDevice == null)
                {
                    // Logs the current device list to help trace the mismatch.
                    log.Info($"SendLEDGreenCommand matched device list null, 'Device error please try again' on ui, devlist:{JsonSerializer.Serialize(devlistUsbenum)}");
                    // Reports the failure to the user instead of turning on the light.
                    EventAggregator.Publish(new TapCardStatusMessage("Device error, please try again."));
                    // Returns without turning on the LED or touching the provision list.
                    return;
                }

                // Logs the match before building the LED command.
                log.Info($"SendLEDGreenCommand matched device {devname} found, devlist:{JsonSerializer.Serialize(devlistUsbenum)}");
                // Example result: "--led=on --location=dock1p --port=3 --color=green".
                string commands = $"--led=on --location={matchedDevice.DockLocation} --port={matchedDevice.ActualPort} --color=green";

                // Logs the exact PowerSync arguments.
                log.Info($"SendLEDGreenCommand executing powersync cmd: {commands}");
                // The result is discarded, so the device is added below even if the tool was
                // killed.
                await RunPowerSyncCommand(commands);

                // Serial comparison here is case-sensitive and prevents duplicate entries.
                if (!devProvisionlist.Any(d => d.SerialNumber == matchedDevice.SerialNumber))
                {
                    // Logs the device being made available again.
                    log.Info($"SendLEDGreenCommand adding {JsonSerializer.Serialize(matchedDevice)} to the devProvisionlist");
                    // Makes the device selectable again by RegisterDevice.
                    devProvisionlist.Add(matchedDevice);

                    // The counter shows the provision list size, set on the UI thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Counter text is the provision list count.
                        CounterState.Instance.ConnectedDeviceCount = devProvisionlist.Count.ToString();

                    });
                }
            }
            catch (Exception ex)
            {
                // Errors are logged with the full exception.
                log.Error($"Exception on SendLEDGreenCommand {ex}");
            }

            // Logged even after an error.
            log.Trace($"SendLEDGreenCommand exit, {devname}");
        }

        /// <summary>
        /// Turns the device slot LED blue (assigned) or red (plugged back in).
        /// </summary>
        public async Task SendLEDOnCommand(string devname, bool led)
        {
            // led true means blue (assigned), false means red (plugged back in).
            log.Trace($"SendLEDOnCommand enter, {devname}");

            // Errors end in the catch below and are only logged.
            try
            {
                // Same case-insensitive lookup as SendLEDGreenCommand.
                var matchedDevice = devlistUsbenum.FirstOrDefault(d => d.SerialNumber.ToLower() == devname.ToLower());

                // No match means the device is not in the current refresh.
                if (matchedDevice == null)
                {
                    // Logs the list that failed to match.
                    log.Info($"SendLEDOnCommand matched device list null, 'Device error please try again' on ui, devlist:{JsonSerializer.Serialize(devlistUsbenum)}");
                    // Shows a retry message to the user.
                    EventAggregator.Publish(new TapCardStatusMessage("Device error, please try again."));
                    // Returns without changing the LED, the server status or the last-assigned
                    // values.
                    return;
                }

                // On the red path the server status is set to 0 before the LED changes.
                if (led == false)
                {
                    // DeviceMapping is async void, so the server call runs without being waited
                    // on.
                    DeviceMapping(matchedDevice, led);
                }

                // Logs the match before building the LED command.
                log.Info($"SendLEDOnCommand matched device {devname} found, devlist:{JsonSerializer.Serialize(devlistUsbenum)}");
                // Blue is passed as a hex colour and red as a name, e.g. "--led=on
                // --location=dock1p --port=3 --color=#0000FF".
                string commands = $"--led=on --location={matchedDevice.DockLocation} --port={matchedDevice.ActualPort} {(led ? "--color=#0000FF" : "--color=red")}";


                // Logs the exact PowerSync arguments.
                log.Info($"SendLEDOnCommand executing powersync cmd: {commands}");
                // Waits up to 10 s for the tool; the outcome is not checked.
                await RunPowerSyncCommand(commands);
                // Only the blue path records the assignment and starts the pickup timer.
                if (led)
                {
                    // Logs the port of the assigned device.
                    log.Info($"SendLEDOnCommand power sync cmd executed, assigned device on port:{matchedDevice.ActualPort}");
                    // An empty message clears the status text.
                    EventAggregator.Publish(new TapCardStatusMessage(""));
                    // The port stored here is only written by this method.
                    DamServerApi.Instance.LastAssignedPort = matchedDevice.ActualPort;
                    // RegisterDevice reads this to avoid handing out the same device twice in a
                    // row.
                    DamServerApi.Instance.LastAssignedSN = matchedDevice.SerialNumber;
                    // Awaited, so this method does not finish until the pickup dialog closes and
                    // any deregistration is done.
                    await StartPickupTimer(devname, matchedDevice.ActualPort);
                }
                else
                {
                    // Logs the red path's completion.
                    log.Info($"SendLEDOnCommand power sync cmd executed, device plugged back in.");
                    // Tells the user the device was plugged back in.
                    EventAggregator.Publish(new TapCardStatusMessage("Device plugged back in."));

                }
            }
            catch (Exception ex)
            {
                // Errors are logged with the full exception.
                log.Error($"Exception on SendLEDOnCommand {ex}");
            }

            // Logged even after an error.
            log.Trace($"SendLEDOnCommand exit, {devname}");
        }

        /// <summary>
        /// Turns off the slot LEDs of removed devices and drops them from the device lists.
        /// </summary>
        public async Task SendLEDOffCommand(List<string> DeviceList)
        {
            // Logs the serial numbers to remove.
            log.Trace($"SendLEDOffCommand enter, DeviceList:{JsonSerializer.Serialize(DeviceList)}");
            // Waits 500 ms before the lists are searched.
            await Task.Delay(500);
            // Errors end in the catch below; the counter is then not updated.
            try
            {
                // Case-insensitive match of the given serials against the current list.
                var removedDevices = devlistUsbenum
                   .Where(dev => DeviceList.Contains(dev.SerialNumber, StringComparer.OrdinalIgnoreCase)).ToList();

                // Falls back to the snapshot taken at the start of the last refresh, for devices
                // that refresh already dropped.
                if (removedDevices.Count == 0)
                {
                    // Logs the cache being searched.
                    log.Trace($"SendLEDOffCommand removedDevices not found in devlistUsbenum looking up in devlistUsbenumCache - {JsonSerializer.Serialize(devlistUsbenumCache)}");
                    // Same case-insensitive match, applied to the cache.
                    removedDevices = devlistUsbenumCache
                      .Where(dev => DeviceList.Contains(dev.SerialNumber, StringComparer.OrdinalIgnoreCase)).ToList();
                }

                // For each device the server status is set to 0 first, then the slot LED is
                // switched off.
                foreach (var rDev in removedDevices)
                {
                    // Async void call that is not waited on.
                    DeviceMapping(rDev, false);
                    // Logs the device being switched off.
                    log.Info($"SendLEDOffCommand device -{rDev.SerialNumber}");

                    // Example result: "--led=off --location=dock1p --port=3".
                    string commands = $"--led=off --location={rDev.DockLocation} --port={rDev.ActualPort}";
                    // Logs the exact PowerSync arguments.
                    log.Info($"SendLEDCommand executing powersync cmd: {commands}");
                    // Up to 10 s per device, so removals run one after another.
                    await RunPowerSyncCommand(commands);

                    // Logs completion for this device.
                    log.Trace($"SendLEDOffCommand exit , {rDev.SerialNumber}");
                }

                // Lists change only after every LED call, so the loop above is not iterating a
                // list it modifies.
                foreach (var dev in removedDevices)
                {
                    // Remove by object takes out the first matching entry.
                    devlistUsbenum.Remove(dev);    // Removes from global list
                    // Also drops the device from the refresh snapshot.
                    devlistUsbenumCache.Remove(dev);    // Removes from cache list
                    // Logs the removal from the provision list.
                    log.Info($"SendLEDOffCommand Removing {dev.SerialNumber} item from devProvisionlist");
                    // Provision entries are removed by case-insensitive serial, which also catches
                    // copies stored by earlier refreshes.
                    devProvisionlist.RemoveAll(d => d.SerialNumber.Equals(dev.SerialNumber, StringComparison.OrdinalIgnoreCase));
                }
                // The counter is refreshed from the provision list on the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Update global device list and counter
                    CounterState.Instance.ConnectedDeviceCount = devProvisionlist?.Count.ToString() ?? "0";

                });

            }
            catch (Exception ex)
            {
                // Errors are logged with the full exception.
                log.Error($"Exception on SendLEDOffCommand {ex}");
            }

        }
        /// <summary>
        /// Updates the device registry on the server with the LED status of a device.
        /// </summary>
        public async void DeviceMapping(UsbDeviceInfo matchedDevice, bool led)
        {
            //Call server side webservices to update device registry to appropriate led status.
            int deviceStatus = 0;
            // led true sends status 1, otherwise 0. As an async void method, callers cannot await
            // it, and a server failure is not caught here.
            if (led == true)
                deviceStatus = 1;
            else
                deviceStatus = 0;

            // The OS sent is the one the device list reports for this device.
            await DamServerApi.Instance.DeviceMapping(matchedDevice.SerialNumber, matchedDevice.Product, deviceStatus, matchedDevice.DockLocation, matchedDevice.ActualPort.ToString(), true);

        }

        /// <summary>
        /// Cancels the running RFID operation.
        /// </summary>
        public void ClearRfidOperation()
        {
            // Logs entry to the cancel step.
            log.Trace("ClearRfidOperation enter");
            // Cancel can throw, for example on a disposed source; that is only logged here.
            try
            {
                // Null-conditional, so it does nothing before the first BeginRfidTask.
                RfidCancellationTokenSource?.Cancel();

            }
            catch (Exception ex)
            {
                // The failure is logged at warning level and not rethrown.
                log.Warn("ClearRfidOperation exception:" + ex.Message);
            }

        }

        /// <summary>
        /// Restarts the RFID login loop by cancelling the current source, pausing 1 s, creating a
        /// new source and starting RFIDHelper.LoginRfidTask on the thread pool. The started task is
        /// not awaited or stored.
        /// </summary>
        public async Task BeginRfidTask()
        {
            // Logs entry to the restart.
            log.Trace("BeginRfidTask enter");
            // Failures in the restart are only logged.
            try
            {
                // Skipped on the first call, when no source exists yet.
                if (RfidCancellationTokenSource != null)
                {
                    // Cancels the previous listener's token before a new one is made.
                    await RfidCancellationTokenSource.CancelAsync();
                }
                // The 1 s pause separates cancelling the old source from creating the new one.
                await Task.Delay(1000);
                // Replaces the static source; the old source is not disposed here.
                RfidCancellationTokenSource = new CancellationTokenSource();
                // Passing the token means the task never starts if the source is cancelled before
                // it is scheduled.
                Task.Run(() =>
                {
                    // The lambda reads the static property at run time, so it takes the token of
                    // whatever source is current then.
                    return new RFIDHelper().LoginRfidTask(RfidCancellationTokenSource.Token);
                }, RfidCancellationTokenSource.Token);

            }
            catch (Exception ex)
            {
                // Failures are logged at warning level only.
                log.Warn("BeginRfidTask exception:" + ex.Message);
            }

        }


        /// <summary>
        /// Brings the main window forward on the UI thread; Topmost stays true after the call.
        /// </summary>
        public void DisplayMainWindow()
        {
            // Errors from the dispatcher are caught and logged.
            try
            {
                // Invoke blocks the calling thread until the UI thread has run this block.
                Application.Current.Dispatcher.Invoke(() =>
                    {
                        // MainWindow may be null, in which case nothing happens.
                        Window mainWindow = Application.Current.MainWindow;
                        // Skips the restore when there is no main window.
                        if (mainWindow != null)
                        {
                            // Logs the window state before any change.
                            log.Trace($"DisplayMainWindow state:{mainWindow.WindowState}");
                            // Only a minimised window is restored.
                            if (mainWindow.WindowState == WindowState.Minimized)
                            {
                                // Restore comes before Topmost and Activate.
                                mainWindow.WindowState = WindowState.Normal; // Restore if minimized
                            }
                            // Keeps the window above others afterwards, since it is not reset
                            // here.
                            mainWindow.Topmost = true;  // Bring to front
                            // Gives the window input focus.
                            mainWindow.Activate();       // Focus the window
                        }

                    });
            }
            catch (Exception ex)
            {
                // Only the exception message is logged.
                log.Error("DisplayMainWindow to show mainwindow exception:" + ex.Message);
            }
        }

        /// <summary>
        /// Returns the device parameters; InactivityTimer is always 20 here, and only the
        /// thumbprint, bundle id and additional delay come from configuration.
        /// </summary>
        private (string certificateThumbprint, string mobApp, int InactivityTimer, int additionalDelay) GetDamParams()
        {
            // Empty until configuration supplies a value.
            string certificateThumbprint = string.Empty;
            // Empty until configuration supplies a value.
            string mobApp = string.Empty;
            // Never overwritten, unlike StartPickupTimer, which reads the timer from
            // configuration.
            int InactivityTimer = 20;
            // Default additional delay when configuration lacks one.
            int additionalDelay = 15;
            // Any failure to read configuration silently keeps these defaults.
            try
            {
                //BundleAlias
                AdvConfiguration advConfig = LifeCycleManager.GetAdvConfig();
                // A null configuration yields an empty thumbprint.
                certificateThumbprint = advConfig?.CertificateThumbprint ?? string.Empty;
                // A null configuration yields an empty bundle id.
                mobApp = advConfig?.MobileAppBundleIdentifier ?? string.Empty;
                // A null configuration gives null through ?., so the default 15 applies.
                additionalDelay = advConfig?.AdditionalDelay ?? 15;
            }
            catch
            {

            }
            // Returns the four values as a named tuple.
            return (certificateThumbprint, mobApp, InactivityTimer, additionalDelay);
        }
        /// <summary>
        /// Sets up the device so the mobile app launches when it is inserted.
        /// </summary>
        public bool SetProfile(string udid)
        {
            // Uses the fixed 20 s timer together with the configured delay.
            var (certificateThumbprint, mobApp, InactivityTimer, additionalDelay) = GetDamParams();


            // Passes the unit id and all four parameters to GaldaVik.Main.LaunchOnDeviceInsert.
            return GaldaVik.Main.LaunchOnDeviceInsert(udid, certificateThumbprint, mobApp, InactivityTimer, additionalDelay);
        }
        /// <summary>
        /// Shows a modal countdown for a newly assigned device. An unclaimed device is deregistered
        /// and queued for a green LED, and RFID listening always resumes afterwards.
        /// </summary>
        private async Task StartPickupTimer(string devid, int port)
        {
            // Errors are logged, and the finally block still runs.
            try
            {

                // A null configuration throws at the next line; the finally block still restarts
                // RFID.
                AdvConfiguration advConfig = LifeCycleManager.GetAdvConfig();
                // The countdown length comes from configuration, unlike GetDamParams.
                int InactivityTimer = advConfig.InactivityTimer;
                // Logs the pickup period in seconds.
                log.Info($"StartPickupTimer device pickup time period {InactivityTimer} secs (inactivity timer)");
                // Set from the dialog below; stays false if it does not run.
                bool isPicked = false;
                // Awaiting the dispatcher operation waits until the modal dialog closes, so
                // isPicked is set before the check below.
                await Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    // Used as the owner so the dialog centres over the main window.
                    Window mainWindow = Application.Current.MainWindow;
                    // The dialog gets the timer length, port and device id.
                    var timerWindow = new TimerWindow(InactivityTimer, port, devid)
                    {
                        Owner = mainWindow,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Topmost = true
                    };

                    // Blocks inside the dispatcher callback until the dialog closes.
                    timerWindow.ShowDialog();
                    // The dialog's IsPicked decides whether the device is deregistered.
                    isPicked = timerWindow.IsPicked;
                });

                // Runs only when the device was not reported as picked up.
                if (isPicked == false)
                {
                    // Logs the deregistration reason.
                    log.Info($"StartPickupTimer going to deregister '{devid}', user did not picked up the device within inactivity period {InactivityTimer}secs.");

                    // Deregistration sends an empty user id and a fixed "ios" OS, whatever the
                    // device's actual OS.
                    var response = await DamServerApi.Instance.DeviceUserMapping("", devid, "ios", (int)DeviceOperation.Deregister);

                    // Stays empty when the response has no body.
                    string content = string.Empty;
                    // Reads the body only when there is one.
                    if (response.Content != null)
                    {
                        // Reads the whole response body as text.
                        content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);   // Gets the body content
                    }
                    // An empty body gives a null apiResponse.
                    var apiResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<DamServerApi.UserMappingResponse>(content);
                    // Logs the outcome; the UI message is published only for failures.
                    UpdateStatusMessage(response, apiResponse, false, devid, "");

                    // Success here is judged by the body's Code of 1, unlike RegisterDevice, which
                    // uses the HTTP status.
                    if (apiResponse != null && apiResponse.Code == 1)
                    {
                        // Priority 1, so pending blue commands rank ahead of it.
                        commandQueue.Enqueue(new CommandItem
                        {
                            deviceId = devid,
                            Operation = "greenLight",
                            Priority = 1
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the device and message of any failure.
                log.Error($"StartPickupTimer exception, {devid}, {ex.Message}");
            }
            finally
            {
                // Runs on every path: picked up, deregistered or failed. BeginRfidTask is not
                // awaited.
                BeginRfidTask();
                // Brings the kiosk window back to the front.
                DisplayMainWindow();
            }
        }

        /// <summary>
        /// Retrieves a list of iOS or Android devices connected via USB.
        /// This method uses the PowerSync CLI to scan all ports and list any mobile devices detected.
        /// </summary>
        /// <returns>True if the PowerSync CLI could be run, otherwise false</returns>
        public async Task<bool> GetPowersyncDevList()
        {
            // Waits 500 ms before the CLI is started.
            await Task.Delay(500);

            // Start of the timing reported in the finally block.
            var startTime = DateTime.Now; // Start timing

            // Logs entry to the device listing.
            log.Trace("GetPowersyncDevList enter");
            try
            {
                // Collects every non-empty output line for JSON parsing.
                StringBuilder jsonOutput = new StringBuilder();

                // Result list; it stays empty when nothing parses.
                List<PowerSyncDevice> devices = new List<PowerSyncDevice>();
                // Same executable as RunPowerSyncCommand, run with "--list=1".
                var startInfo = new ProcessStartInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\powersync\PowerSync.exe")
                {
                    // Shell execution must be off for stream redirection.
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    Arguments = "--list=1",
                    CreateNoWindow = true,
                };

                // Disposed when the method leaves.
                using var processList = new Process()
                {
                    StartInfo = startInfo
                };


                // Output handlers may still be running after WaitForExit returns, so the text can
                // arrive late.
                processList.OutputDataReceived += (sender, eventArgs) =>
                {
                    // Skips empty output lines.
                    if (!string.IsNullOrEmpty(eventArgs.Data))
                    {

                        // Logs each raw output line.
                        log.Debug("GetPowersyncDevList output data received: " + eventArgs.Data);
                        // Appends the line to the JSON buffer.
                        jsonOutput.AppendLine(eventArgs.Data);
                    }
                };

                // Error lines are logged and not parsed.
                processList.ErrorDataReceived += (sender, eventArgs) =>
                {
                    // Skips empty error lines.
                    if (!string.IsNullOrEmpty(eventArgs.Data))
                    {
                        // Logged at error level.
                        log.Error("GetPowersyncDevList error data received: " + eventArgs.Data);
                    }
                };

                // Reading must begin after Start.
                processList.Start();
                // Starts asynchronous reading of standard output.
                processList.BeginOutputReadLine();
                // Starts asynchronous reading of standard error.
                processList.BeginErrorReadLine();

                // 60 waits of 500 ms give up to 30 s.
                int loop = 60;
                // Set once the process is seen to exit.
                bool exited = false;
                // Stops as soon as one wait reports exit.
                while (!exited && loop-- > 0)
                {
                    // Each wait lasts at most 500 ms.
                    exited = processList.WaitForExit(500);
                }

                // A killed process does not stop the method; the partial output is still parsed
                // below.
                if (!exited)
                {
                    // Logs that the 30 s limit passed.
                    log.Info($"GetPowersyncDevList process did not exit within 30seconds");
                    // Terminates the unfinished listing process.
                    processList.Kill();
                    // Temporarily set to the still-empty list; it is set again after parsing.
                    devlistPowersync = devices;
                }

                // Set once a non-empty result has been read.
                bool parsed = false;
                // Time budget for the parse retries.
                var sw = System.Diagnostics.Stopwatch.StartNew();

                // Retries every 500 ms for about 3 s, giving late output lines time to arrive.
                while (!parsed && sw.Elapsed.TotalSeconds < 3)
                {
                    // Waits before each attempt, including the first.
                    await Task.Delay(500);
                    // A parse error only logs and lets the loop retry.
                    try
                    {
                        // Reads everything buffered so far.
                        string jsonString = jsonOutput.ToString().Trim();

                        // Logs the text being parsed.
                        log.Info($"GetPowersyncDevList final output {jsonString}");

                        // Expects a JSON object whose keys are dock locations and whose values are
                        // device arrays, e.g. {"dock1p":[{...}]}.
                        var resultDict = JsonConvert.DeserializeObject<Dictionary<string, List<PowerSyncDevice>>>(jsonString);

                        // A null or empty object leaves parsed false, so the loop tries again.
                        if (resultDict != null && resultDict.Count > 0)
                        {
                            // Each key names a dock location.
                            foreach (var location in resultDict)
                            {
                                // Each device is tagged with the key it was listed under.
                                string dockLocation = location.Key; // E.g., dock1p, dock2l

                                // Walks every device listed at that location.
                                foreach (var device in location.Value)
                                {
                                    // DockLocation is later passed as --location in LED commands.
                                    device.DockLocation = dockLocation; // Set the dock location for the device
                                    // Adds the tagged device to the result.
                                    devices.Add(device);
                                }
                            }
                            // Ends the retry loop.
                            parsed = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logs the parse error along with the buffered text.
                        log.Error($"Exception in GetPowersyncDevList json parsing, {ex.Message}, json:'{jsonOutput}'");
                    }
                }

                // Logged when no attempt produced a non-empty result.
                if (!parsed)
                {
                    // Warns that parsing gave up.
                    log.Warn("GetPowersyncDevList Failed to parse JSON within 3 seconds.");
                }

                // Update global list
                devlistPowersync = devices;
                // Returns true even after a timeout or failed parse; only an exception below
                // yields false.
                return true;
            }
            catch (Exception ex)
            {
                // Logs the exception message.
                log.Error("Exception on GetPowersyncDevList " + ex.Message);
                // Update global list
                devlistPowersync = new List<PowerSyncDevice>();
                // GetDevices then returns early with empty lists.
                return false;
            }
            finally
            {
                // Calculate and log execution time
                var endTime = DateTime.Now;
                // Duration measured from before the initial 500 ms wait.
                var duration = endTime - startTime;
                // Reported on every path, including failures.
                log.Info($"GetPowersyncDevList exit, completed in {duration.TotalMilliseconds:0} ms");
            }
        }

        /// <summary>
        /// Articulates response to user UI 
        /// </summary>
        /// <param name="response"></param>
        /// <param name="apiResp"></param>
        /// <param name="registerDevice"></param>
        /// <param name="deviceId"></param>
        public async void UpdateStatusMessage(HttpResponseMessage response, DamServerApi.UserMappingResponse apiResp, bool registerDevice, string deviceId, string uuid)
        {
            // A null response produces neither a message nor a log entry.
            if (response != null)
            {
                // Only a failed HTTP status with a parsed body produces a user-facing error.
                if (!response.IsSuccessStatusCode && apiResp != null)
                {
                    // Short error text used in the log lines below.
                    var err = string.Empty;
                    // The known subcodes map to fixed messages; any other value shows "Unknown
                    // error".
                    switch (apiResp.Subcode)
                    {
                        // Subcode 151 is reported as an invalid device.
                        case 151:
                            // Message shown to the user.
                            EventAggregator.Publish(new TapCardStatusMessage("Invalid Device."));
                            // Logged error text.
                            err = "invalid device";
                            break;
                        // Subcode 152 means the device is already mapped to this user.
                        case 152:
                            // Message shown to the user.
                            EventAggregator.Publish(new TapCardStatusMessage("Device is already mapped to you."));
                            // Logged error text.
                            err = "already mapped";
                            break;
                        // Subcode 108 means the tapped user is invalid.
                        case 108:
                            // Message shown to the user.
                            EventAggregator.Publish(new TapCardStatusMessage("User tapped is invalid."));
                            // Logged error text.
                            err = "invalid user";
                            break;
                        // Subcode 214 is shown as a retry prompt.
                        case 214:
                            // Message shown to the user.
                            EventAggregator.Publish(new TapCardStatusMessage("Something went wrong. Please try again."));
                            // Logged error text.
                            err = "internal server error";
                            break;
                        // Any other subcode falls here.
                        default:
                            // Message shown to the user.
                            EventAggregator.Publish(new TapCardStatusMessage("Unknown error"));
                            // Logged error text.
                            err = "unknown error";
                            break;
                    }
                    // Selects the log wording; only the register form includes the user id.
                    if (registerDevice)
                    {

                        // Register failure log with user, code and subcode.
                        log.Warn($"DeviceUserMapping register {deviceId} failed with user:{uuid}, err:{err}, code:{apiResp.Code}, subcode:{apiResp.Subcode}");
                    }
                    else
                    {
                        // Deregister failure log, without the user id.
                        log.Warn($"DeviceUserMapping deregister {deviceId} failed, err:{err}, code:{apiResp.Code}, subcode:{apiResp.Subcode}");
                    }
                }
                else
                {
                    // Reached for every case not handled above.
                    log.Info($"DeviceUserMapping {(registerDevice ? "register" : "deregister")} '{deviceId}' success");
                }
            }

        }
        /// <summary>
        /// Static, so every DamHelper shares one queue. The comparer reverses the comparison, so a
        /// higher Priority ranks before a lower one: with x=2 and y=1 it returns -1.
        /// </summary>
        public static QueueHelper<CommandItem> commandQueue =
     new QueueHelper<CommandItem>((x, y) => y.Priority.CompareTo(x.Priority));

        /// <summary>
        /// A queued command. deviceId is used by the light-on and green operations, and DeviceList
        /// only by "offLight".
        /// </summary>
        public class CommandItem
        {
            /// <summary>
            /// Compared by the queue's reversed comparer.
            /// </summary>
            public int Priority { get; set; }
            /// <summary>
            /// One of "blueLight", "greenLight", "redLight", "offLight" or "list".
            /// </summary>
            public string Operation { get; set; }
            /// <summary>
            /// Serial number of the single device a command targets.
            /// </summary>
            public string deviceId { get; set; }
            /// <summary>
            /// Serials of the devices an "offLight" command removes.
            /// </summary>
            public List<string> DeviceList { get; set; }
        }


        /// <summary>
        /// Cleared after the first GetDevices in the process, so later refreshes do not reseed
        /// devProvisionlist.
        /// </summary>
        private static bool isFirstGetDevicesRun = true;

        #region Member Variables
        /// <summary>
        /// List of power sync devices detected on the system.
        /// </summary>
        public static List<PowerSyncDevice> devlistPowersync = new List<PowerSyncDevice>();

        /// <summary>
        /// List of USB device information as detected by USB enumeration.
        /// </summary>
        public static List<UsbDeviceInfo> devlistUsbenum = new List<UsbDeviceInfo>();

        /// <summary>
        /// Cache of device restart information.
        /// </summary>
        private static List<DevRestartInfo> devlistCache = new List<DevRestartInfo>();

        /// <summary>
        /// List of device serial numbers for external consumption.
        /// </summary>
        private static List<Identifiers> listIdentifiers = new List<Identifiers>();
        /// <summary>
        /// Cache of device USB enumeration information.
        /// </summary>
        private static List<UsbDeviceInfo> devlistUsbenumCache = new List<UsbDeviceInfo>();

        /// <summary>
        /// Devices that RegisterDevice may hand out. The first refresh seeds it,
        /// SendLEDGreenCommand adds to it and SendLEDOffCommand removes from it.
        /// </summary>
        public static List<UsbDeviceInfo> devProvisionlist = new List<UsbDeviceInfo>();
        #endregion


        #endregion
    }
}
