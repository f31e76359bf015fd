using NLog;
using System.Management;
using static PririVik.DamHelper;

namespace PririVik
{
    /// <summary>
    /// Turns the dock's plug events into queue commands. Windows reports that a device arrived or
    /// left; the phones that DeviceRegistry lists before and after tell which were plugged in and
    /// which were removed.
    /// </summary>
    public sealed class UsbDeviceWatcher : IDisposable
    {
        private static readonly Logger log = LogManager.GetLogger("usbwatcher");
        private readonly DeviceRegistry registry = new DeviceRegistry();
        private readonly object sync = new object();
        private ManagementEventWatcher watcher;
        private List<string> phones = new List<string>();

        public void Start()
        {
            phones = ListPhones();
            // Event type 2 is a device arriving, 3 a device removed.
            watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3"));
            watcher.EventArrived += (_, _) => OnDeviceChange();
            watcher.Start();
            log.Info($"UsbDeviceWatcher started, phones: {string.Join(", ", phones)}");
        }

        private List<string> ListPhones() => registry.ListFilteredPowerSyncDevices().Select(d => d.SerialNumber).ToList();

        private void OnDeviceChange()
        {
            List<string> added, removed;
            lock (sync)
            {
                var now = ListPhones();
                added = now.Except(phones, StringComparer.OrdinalIgnoreCase).ToList();
                removed = phones.Except(now, StringComparer.OrdinalIgnoreCase).ToList();
                phones = now;
            }

            foreach (var serialNumber in added)
            {
                log.Info($"UsbDeviceWatcher phone plugged in: {serialNumber}");
                // The list outranks the light, so the light finds the phone in the new list.
                commandQueue.Enqueue(new CommandItem { Operation = "list", Priority = 3 });
                commandQueue.Enqueue(new CommandItem { Operation = "redLight", deviceId = serialNumber, Priority = 2 });
                Task.Run(() =>
                {
                    if (new DamHelper().SetProfile(serialNumber))
                    {
                        commandQueue.Enqueue(new CommandItem { Operation = "greenLight", deviceId = serialNumber, Priority = 1 });
                    }
                });
            }

            if (removed.Count > 0)
            {
                log.Info($"UsbDeviceWatcher phones removed: {string.Join(", ", removed)}");
                commandQueue.Enqueue(new CommandItem { Operation = "offLight", DeviceList = removed, Priority = 1 });
            }
        }

        public void Dispose()
        {
            watcher?.Stop();
            watcher?.Dispose();
        }
    }
}
