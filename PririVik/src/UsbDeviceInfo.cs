/*
 * Holds plain USB device data: DevRestartInfo keeps restart and tap flags per serial number, and
 * UsbDeviceInfo stores the values that USB enumeration finds for a device, together with the
 * derived ActualPort.
 */
namespace PririVik
{
    public class DevRestartInfo
    {
        public string SerialNumber { get; set; }        
        public bool IsRestart { get; set; }    
        public bool IsRfidTapped { get; set; }
    }

    public class UsbDeviceInfo
    {
        // Constructor
        public UsbDeviceInfo(string deviceInstanceId, int address, string hubInstanceId, int portCount, string serialNumber, string product, int batteryPercentage = 0)
        {
            DeviceInstanceId = deviceInstanceId;
            Address = address;
            HubInstanceId = hubInstanceId;
            PortCount = portCount;
            SerialNumber = serialNumber;
            Product = product;
            LocationId = string.Empty;
            BatteryPercentage = batteryPercentage;
            DockLocation = string.Empty;
            // Hubs with more than 4 ports keep the bus address as ActualPort, and smaller hubs add
            // 7. For example, address 2 on a 4-port hub gives 9, while on a 7-port hub it stays 2.
            if (portCount > 4)
            {
                ActualPort = Address;
            }
            else
            {
                ActualPort = Address + 7;
            }
        }
        /// <summary>
        /// Leaves every property at its default: null strings, zero numbers, and no derived
        /// ActualPort.
        /// </summary>
        public UsbDeviceInfo()
        {
        }

        public string DeviceInstanceId { get; set; }
        public int Address { get; set; }
        public string HubInstanceId { get; set; }
        public int PortCount { get; set; }
        public int ActualPort { get; set; }
        public string SerialNumber { get; set; }
        public string Product { get; set; }
        /// <summary>
        /// Only code in this assembly can change it. The main constructor starts it as an empty
        /// string.
        /// </summary>
        public string LocationId { get; internal set; }
        public int BatteryPercentage { get; set; }
        public string DockLocation { get; set; }
    }
}
