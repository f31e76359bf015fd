/*
 * Lists present USB devices through SetupAPI and keeps those whose device instance ID contains one
 * of the listed vendor IDs. For each match, ListDevices reads the bus address and the parent
 * instance ID. FindUsbHubPath turns that parent ID into a hub interface path, and the opened hub
 * handle is then queried by GetPortCountForUsbHub and GetDescriptor through DeviceIoControl.
 * Results are keyed by device instance ID. Each helper frees its own unmanaged buffers, and device
 * info sets are destroyed in finally blocks.
 */
using Microsoft.Win32.SafeHandles;
using NLog;
using System.Runtime.InteropServices;
using System.Text;

namespace PririVik
{
    public class UsbDeviceList
    {
        private static Logger logger = LogManager.GetLogger("usbdev");
        private static Guid deviceGuid = NativeMethods.GUID_DEVINTERFACE_USB_DEVICE;
        /// <summary>
        /// Each entry is matched as a case-insensitive substring anywhere in the instance ID. For
        /// example, an ID containing "vid_18d1" matches "VID_18D1".
        /// </summary>
        private static List<string> vendorIds = new List<string> { "VID_05AC", "VID_05A6", "VID_18D1", "VID_04E8", "VID_2717" };

        public static Dictionary<string, UsbDeviceInfo> ListDevices()
        {
            Dictionary<string, UsbDeviceInfo> usbDevices = new Dictionary<string, UsbDeviceInfo>();
            Dictionary<string, int> hubPortCount = new Dictionary<string, int>();
            IntPtr deviceInfoSet = NativeMethods.SetupDiGetClassDevs(ref deviceGuid, IntPtr.Zero, IntPtr.Zero, NativeMethods.DIGCF_PRESENT | NativeMethods.DIGCF_DEVICEINTERFACE);
            // If the device info set cannot be obtained, an empty dictionary is returned instead
            // of throwing.
            if (deviceInfoSet == IntPtr.Zero)
            {
                logger.Trace("Failed to get device info set.");
                return usbDevices;
            }
            try
            {
                uint count = 0;
                NativeMethods.SP_DEVINFO_DATA deviceInfoData = new NativeMethods.SP_DEVINFO_DATA();
                deviceInfoData.cbSize = (uint)Marshal.SizeOf<NativeMethods.SP_DEVICE_INTERFACE_DATA>();
                while (true)
                {
                    // count++ walks device indexes from 0 upward, one per pass.
                    if (!NativeMethods.SetupDiEnumDeviceInfo(deviceInfoSet, count++, ref deviceInfoData))
                    {
                        int lastWin32Error = Marshal.GetLastWin32Error();
                        // Only error 259 (ERROR_NO_MORE_ITEMS) ends the walk. Any other failure
                        // skips that index and tries the next one.
                        if ((uint)lastWin32Error == 259U)
                        {
                            logger.Trace("No more devices found.");
                            break;
                        }
                        continue;
                    }

                    StringBuilder deviceInstanceId = new StringBuilder(512);
                    // CM_Get_Device_ID returns 0 on success and fills the 512-character buffer.
                    // Devices whose ID matches no vendor entry are never opened.
                    if (NativeMethods.CM_Get_Device_ID(deviceInfoData.DevInst, deviceInstanceId, 512, 0) == 0 && deviceInstanceId != null && vendorIds.Any(vendorId => deviceInstanceId.ToString().IndexOf(vendorId, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        uint deviceinterfaceindex = 0;
                        NativeMethods.SP_DEVICE_INTERFACE_DATA interfaceData = new NativeMethods.SP_DEVICE_INTERFACE_DATA();
                        interfaceData.cbSize = Marshal.SizeOf<NativeMethods.SP_DEVICE_INTERFACE_DATA>();
                        // Enumerate interfaces
                        while (NativeMethods.SetupDiEnumDeviceInterfaces(deviceInfoSet, ref deviceInfoData, ref deviceGuid, deviceinterfaceindex++, ref interfaceData))
                        {
                            // The address property is read into a 4-byte buffer and converted as
                            // an Int32. On failure the error is logged and that interface is
                            // skipped.
                            byte[] propertyBuffer = new byte[4];
                            uint propertyRegDataType;
                            uint requiredSize;
                            if (!NativeMethods.SetupDiGetDevicePropertyW(deviceInfoSet, ref deviceInfoData, ref NativeMethods.DEVPKEY_Device_Address, out propertyRegDataType, propertyBuffer, (uint)propertyBuffer.Length, out requiredSize, 0U))
                            {
                                int lastError = Marshal.GetLastWin32Error();
                                logger.Trace($"error: {lastError}");
                            }
                            else
                            {
                                var address = BitConverter.ToInt32(propertyBuffer, 0);
                                byte[] pathBuffer = new byte[2048];
                                uint pathPropertyRegDataType;
                                uint pathRequiredSize;
                                if (NativeMethods.SetupDiGetDevicePropertyW(deviceInfoSet, ref deviceInfoData, ref NativeMethods.DEVPKEY_Device_Parent, out pathPropertyRegDataType, pathBuffer, (uint)pathBuffer.Length, out pathRequiredSize, 0U))
                                {
                                    // pathRequiredSize counts the UTF-16 null terminator, so 2
                                    // bytes are dropped. For example, a size of 40 decodes 38
                                    // bytes, which is 19 characters.
                                    string parentDeviceInstanceId = Encoding.Unicode.GetString(pathBuffer, 0, (int)pathRequiredSize - 2);
                                    string hubDevicePath = FindUsbHubPath(parentDeviceInstanceId);
                                    if (string.IsNullOrEmpty(hubDevicePath))
                                    {
                                        logger.Trace($"parent device path not found for hub: {parentDeviceInstanceId}, device: {deviceInstanceId}, error: {Marshal.GetLastWin32Error()}");
                                        // continue moves on to the next interface index of the
                                        // same device, not to the next device.
                                        continue;
                                    }

                                    // The hub handle is disposed when the using block ends,
                                    // including when continue leaves it early.
                                    using (var hubDeviceHandle = NativeMethods.CreateFile(hubDevicePath, NativeMethods.GENERIC_WRITE | NativeMethods.GENERIC_READ, NativeMethods.FILE_SHARE_WRITE | NativeMethods.FILE_SHARE_READ, IntPtr.Zero, NativeMethods.OPEN_EXISTING, 128U, IntPtr.Zero))
                                    {
                                        if (hubDeviceHandle.IsInvalid)
                                        {
                                            logger.Trace($"Failed to open hub device: {hubDevicePath}, error: {Marshal.GetLastWin32Error()}");
                                            continue;
                                        }

                                        int portCount;
                                        if (!hubPortCount.TryGetValue(parentDeviceInstanceId, out portCount))
                                        {
                                            // A failed port query throws from here. The exception
                                            // leaves ListDevices after the info set is destroyed.
                                            portCount = GetPortCountForUsbHub(hubDeviceHandle);
                                            hubPortCount[hubDevicePath] = portCount;
                                        }
                                        // The device's bus address is used as the hub connection
                                        // index. String descriptor indexes 3 and 2 are read as the
                                        // serial number and product, and a failed read gives an
                                        // empty string.
                                        string serialno = GetDescriptor(hubDeviceHandle, (uint)address, 3);
                                        string product = GetDescriptor(hubDeviceHandle, (uint)address, 2);
                                        usbDevices.Add(deviceInstanceId.ToString(), new UsbDeviceInfo(deviceInstanceId.ToString(), address, parentDeviceInstanceId, portCount, serialno, product));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                NativeMethods.SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
            return usbDevices;
        }
        // A cleaner approach: enumerate hub devices using GUID_DEVINTERFACE_USB_HUB, 
        // and compare the parent–child relationship reversely recommended.
        private static string FindUsbHubPath(string knownDeviceInstanceId)
        {
            // Lists present hub interfaces and compares each hub's instance ID to the given parent
            // ID, ignoring case. It returns the path of the first interface detail that it reads
            // for the matching hub, or null when no hub matches. A failure to get the hub set
            // throws.
            Guid hubGuid = NativeMethods.GUID_DEVINTERFACE_USB_HUB;
            IntPtr hubInfoSet = IntPtr.Zero;
            uint hubIndex = 0;
            NativeMethods.SP_DEVINFO_DATA devInfoData = new NativeMethods.SP_DEVINFO_DATA();
            devInfoData.cbSize = (uint)Marshal.SizeOf<NativeMethods.SP_DEVINFO_DATA>();

            try
            {
                hubInfoSet = NativeMethods.SetupDiGetClassDevs(ref hubGuid, IntPtr.Zero, IntPtr.Zero,
                     NativeMethods.DIGCF_PRESENT | NativeMethods.DIGCF_DEVICEINTERFACE);
                if (hubInfoSet == IntPtr.Zero)
                    throw new Exception("SetupDiGetClassDevs failed");

                // For each hub, get its device instance ID
                while (NativeMethods.SetupDiEnumDeviceInfo(hubInfoSet, hubIndex++, ref devInfoData))
                {
                    // Get hub device instance ID
                    StringBuilder hubInstanceId = new StringBuilder(512);
                    if (NativeMethods.CM_Get_Device_ID(devInfoData.DevInst, hubInstanceId, 512, 0) != 0)
                        continue;

                    // Check if this hub is the parent of our device
                    if (string.Equals(hubInstanceId.ToString(), knownDeviceInstanceId, StringComparison.OrdinalIgnoreCase))
                    {
                        logger.Trace($"Found Hub: {hubInstanceId}, expected: {knownDeviceInstanceId}");
                        NativeMethods.SP_DEVICE_INTERFACE_DATA interfaceData = new NativeMethods.SP_DEVICE_INTERFACE_DATA();
                        interfaceData.cbSize = Marshal.SizeOf(interfaceData);

                        // Get interface path for this hub
                        uint interfaceIndex = 0;
                        while (NativeMethods.SetupDiEnumDeviceInterfaces(hubInfoSet, ref devInfoData, ref hubGuid, interfaceIndex++, ref interfaceData))
                        {
                            // Retrieve the device interface detail
                            NativeMethods.SetupDiGetDeviceInterfaceDetail(hubInfoSet, ref interfaceData, IntPtr.Zero, 0, out uint requiredSize, IntPtr.Zero);

                            IntPtr ptrDetail = Marshal.AllocHGlobal((int)requiredSize);
                            // The leading size field must be set before the second call fills the
                            // structure.
                            Marshal.WriteInt32(ptrDetail, 8);

                            if (NativeMethods.SetupDiGetDeviceInterfaceDetail(hubInfoSet, ref interfaceData, ptrDetail, requiredSize, out uint _, IntPtr.Zero))
                            {
                                long baseAddress = ptrDetail.ToInt64();
                                // Calculate the offset of dwSize. The first 4 bytes of the structure are dwSize.
                                IntPtr offsetPtr = Marshal.OffsetOf(typeof(NativeMethods.SP_DEVICE_INTERFACE_DETAIL_DATA), "cbSize");
                                long offset = offsetPtr.ToInt64();

                                // The device path is stored as a null-terminated Unicode string after the 4-byte dwSize field.
                                string devicePath = Marshal.PtrToStringAuto(new IntPtr(baseAddress + offset + 4));
                                Marshal.FreeHGlobal(ptrDetail);
                                return devicePath;
                            }
                            else
                            {
                                logger.Trace($"Failed to get device interface detail for hub index {hubIndex}: {Marshal.GetLastWin32Error()}");
                                Marshal.FreeHGlobal(ptrDetail);
                                hubIndex++;
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit, including the early return with a path and the thrown
                // exception.
                if (hubInfoSet != IntPtr.Zero)
                    NativeMethods.SetupDiDestroyDeviceInfoList(hubInfoSet);
            }
            return null;
        }

        /// <summary>
        /// Fills a USB_NODE_INFORMATION with NodeType UsbHub and copies it to unmanaged memory. The
        /// same buffer serves as input and output for IOCTL_USB_GET_NODE_INFORMATION, and the hub
        /// descriptor's port count is read back from it.
        /// </summary>
        private static int GetPortCountForUsbHub(SafeFileHandle hubHandle)
        {
            int nBytes;
            IntPtr ptrNodeInformation;
            int bytesReturned;

            // Prepare the USB_NODE_INFORMATION structure.
            NativeMethods.USB_NODE_INFORMATION nodeInformation = new NativeMethods.USB_NODE_INFORMATION();
            nodeInformation.NodeType = NativeMethods.USB_HUB_NODE.UsbHub;
            NativeMethods.UsbNodeUnion nodeUnion = new NativeMethods.UsbNodeUnion();
            nodeUnion.HubInformation = new NativeMethods.USB_HUB_INFORMATION();
            nodeInformation.u = nodeUnion;

            // Calculate size needed for the control transfer.
            nBytes = Marshal.SizeOf(nodeInformation);
            // The buffer allocated and passed to the IOCTL is a fixed 76 bytes, for both the input
            // and output sizes.
            nBytes = 76;
            // Allocate memory for the structure.
            ptrNodeInformation = Marshal.AllocHGlobal(nBytes);
            Marshal.StructureToPtr(nodeInformation, ptrNodeInformation, true);

            // Send the IOCTL to get the number of USB ports
            bool result = NativeMethods.DeviceIoControl(hubHandle,
                NativeMethods.IOCTL_USB_GET_NODE_INFORMATION,
                ptrNodeInformation,
                nBytes,
                ptrNodeInformation,
                nBytes,
                out bytesReturned,
                IntPtr.Zero);

            if (!result)
            {
                Marshal.FreeHGlobal(ptrNodeInformation);
                // The buffer is freed before throwing, and the caller gets a plain Exception with
                // no error code.
                throw new Exception("DeviceIoControl failed.");
            }

            // Retrieve the number of ports directly from the structure.
            NativeMethods.USB_NODE_INFORMATION returnNodeInformation = Marshal.PtrToStructure<NativeMethods.USB_NODE_INFORMATION>(ptrNodeInformation);
            Marshal.FreeHGlobal(ptrNodeInformation);

            // This value becomes UsbDeviceInfo.PortCount, where a count of 4 or less adds 7 to the
            // ActualPort.
            return returnNodeInformation.u.HubInformation.HubDescriptor_bNumberOfPorts;
        }
        /// <summary>
        /// Requests string descriptor number descriptor from the device at port connection. The
        /// request header and the reply share one buffer. Returns an empty string when the IOCTL
        /// fails.
        /// </summary>
        private static string GetDescriptor(SafeFileHandle hHubDevice, uint connection, int descriptor)
        {
            int nBytes;
            int nBytesReturned;
            // Calculate size needed for the control transfer.
            nBytes = 255;
            NativeMethods.USB_DESCRIPTOR_REQUEST request = new NativeMethods.USB_DESCRIPTOR_REQUEST();

            request.ConnectionIndex = connection;
            // The descriptor type goes in the high byte and the index in the low byte. For
            // example, index 2 gives the type times 256, plus 2.
            request.SetupPacket.wValue = (short)((NativeMethods.USB_STRING_DESCRIPTOR_TYPE << 8) + descriptor);
            // wLength is the room left in the 255-byte buffer after the request header, where the
            // reply is written.
            request.SetupPacket.wLength = (short)(nBytes - Marshal.SizeOf(request));
            request.SetupPacket.wIndex = 0x0409; // Language code for US English
            // Creates a zero-filled unmanaged buffer. With 2-byte characters this is 127
            // characters plus a terminator, 256 bytes, which is enough for the 255 bytes passed to
            // the IOCTL.
            IntPtr ptrRequest = Marshal.StringToHGlobalAuto(new string('\0', nBytes / Marshal.SystemDefaultCharSize));
            Marshal.StructureToPtr(request, ptrRequest, true);
            var output = string.Empty;

            // Send the IOCTL to get the device descriptor
            bool result = NativeMethods.DeviceIoControl(hHubDevice,
                NativeMethods.IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION,
                ptrRequest,
                nBytes,
                ptrRequest,
                nBytes,
                out nBytesReturned,
                IntPtr.Zero);
            if (result)
            {
                // The device descriptor is now in the buffer, starting after the request structure
                NativeMethods.USB_STRING_DESCRIPTOR descriptorData = Marshal.PtrToStructure<NativeMethods.USB_STRING_DESCRIPTOR>(new IntPtr(ptrRequest.ToInt64() + Marshal.SizeOf(request)));

                output = descriptorData.bString;
            }

            // Free the allocated memory        
            Marshal.FreeHGlobal(ptrRequest);
            return output;
        }
    }
}
