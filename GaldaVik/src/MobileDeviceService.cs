/*
 * Watches device connect and disconnect notifications from the native MobileDevice library by
 * pumping a CoreFoundation run loop on the calling thread. Each waiting method follows the same
 * steps. It subscribes a managed callback, runs the loop in the default mode for a fixed time, and
 * lets the callback stop the loop early when the wanted serial number appears or leaves. Then it
 * unsubscribes. IsPaired also connects to the matched device to check and validate pairing. The
 * four waiting methods block their thread for the whole wait and turn any exception into a false
 * return.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

using Miberen.Utility.OS;
using Miberen.Utility.Results;

namespace GaldaVik;

public static class MobileDeviceService
{
    static readonly NLog.Logger Logger = NLog.LogManager.GetLogger("asam-mds");
    /// <summary>
    /// Owns one CoreFoundation reference and releases it on Dispose. The handle is zeroed after
    /// release, so a second Dispose does nothing and Handle then reads IntPtr.Zero.
    /// </summary>
    internal sealed class CFStringRef : IDisposable
    {
        private IntPtr _handle;

        public CFStringRef(IntPtr handle)
        {
            _handle = handle;
        }

        public IntPtr Handle => _handle;

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                Native.CFRelease(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Marshaled to a native function pointer for AMDeviceNotificationSubscribe. The info struct
    /// arrives by value, and every callback in this class ignores cookie.
    /// </summary>
    internal delegate void DeviceNotificationCallbackInfo(AMDeviceNotificationCallbackInfo info, int cookie);
    /// <summary>
    /// Pack = 1 removes padding. In a 64-bit process DevicePtr sits at offset 0, message at 8 and
    /// deviceNotificationPtr at 12, and the native notification must match this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct AMDeviceNotificationCallbackInfo
    {
        public IntPtr DevicePtr;
        public uint   message;
        public IntPtr deviceNotificationPtr;
    }

    public struct AMDeviceNotificationRef
    {
        public IntPtr Handle;
    }

    /// <summary>
    /// Returns true only when the device with this serial number is reported connected within one
    /// second and three steps succeed in turn: connect returns 0, AMDeviceIsPaired returns true and
    /// AMDeviceValidatePairing returns 0. An unseen device, any failed step or an exception gives
    /// false.
    /// </summary>
    internal static bool IsPaired(string serialNumber)
    {
        try
        {
            IntPtr subscription = IntPtr.Zero;

            var runLoop = Native.CFRunLoopGetCurrent();

            bool isPaired = false;
            // The callback runs on this thread while CFRunLoopRunInMode is pumping. That is why
            // the captured locals isPaired and subscription can be read after the loop returns.
            // The delegate is kept in a local so it stays reachable until the unsubscribe below.
            DeviceNotificationCallbackInfo callback = (info, cookie) =>
            {
                IntPtr devicePtr = info.DevicePtr;
                string connectedSerialNumber = GetStringFromCFString(Native.AMDeviceCopyDeviceIdentifier(devicePtr));
                if (info.message == MobileDevice.NotificationStatus.Connected && serialNumber == connectedSerialNumber)
                {
                    // Stopping is only requested once Subscribe has filled subscription. Because
                    // the callback runs inside the loop on this thread, the stop takes effect
                    // after the callback returns, so the connect and validation below still run.
                    if (subscription != IntPtr.Zero)
                    {
                        Native.CFRunLoopStop(runLoop);
                    }
                    bool paired = false;
                    int connectResult = 0;
                    int validatePairingResult = 0;
                    // Each step runs only if the previous one succeeded. The assignments keep each
                    // outcome for the trace below, so a log of connected 0, paired True and a
                    // non-zero validated value shows that validation alone failed.
                    if ((connectResult = Native.AMDeviceConnect(devicePtr)) == 0)
                    {
                        if (paired = Native.AMDeviceIsPaired(devicePtr))
                        {
                            if ((validatePairingResult = Native.AMDeviceValidatePairing(devicePtr)) == 0)
                            {
                                isPaired = true;
                            }
                        }
                    }
                    // Disconnect pairs only with a successful connect, because a failed connect
                    // leaves nothing open to close.
                    if (connectResult == 0)
                        Native.AMDeviceDisconnect(devicePtr);
                    Logger.Trace("IsPaired: connected: {}, paired: {}, validated: {}", connectResult, paired, validatePairingResult);
                }
            };
            Native.AMDeviceNotificationSubscribe(callback, 0, 0, 0, out subscription);

            // The mode string is created per call and released on return.
            using var cfMode = new CFStringRef(Native.CFStringCreateWithCString(IntPtr.Zero, Native.kCFRunLoopDefaultMode, Native.kCFStringEncodingUTF8));
            // Blocks this thread for at most one second. Passing false for
            // returnAfterSourceHandled keeps the loop pumping after each notification until
            // CFRunLoopStop or the timeout.
            Native.CFRunLoopRunInMode(cfMode.Handle, 1.0, false);
            // Unsubscribe runs before KeepAlive, so native code can no longer call the delegate by
            // the time it may be collected.
            Native.AMDeviceNotificationUnsubscribe(subscription);
            GC.KeepAlive(callback);
            return isPaired;
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "IsPaired");
        }
        return false;
    }

    /// <summary>
    /// Waits up to 120 seconds for the device with the given serial number to connect.
    /// </summary>
    /// <remarks>
    /// Warning! This is a blocking call. Run in a thread or with Task.Run(()=>WaitFor())
    /// </remarks>
    /// <returns> True once the wait has ended or false if an exception occurred.</returns>
    internal static bool WaitForDevice(string serialNumber)
    {
        try
        {
            IntPtr subscription = IntPtr.Zero;
            var runLoop = Native.CFRunLoopGetCurrent();
            // Logs every connect and disconnect it sees, but stops the loop only for a connect of
            // the wanted serial number.
            DeviceNotificationCallbackInfo callback = (info, cookie) =>
            {
                string connectedSerialNumber = GetStringFromCFString(Native.AMDeviceCopyDeviceIdentifier(info.DevicePtr));
                if (info.message == MobileDevice.NotificationStatus.Connected)
                {
                    Logger.Trace("WaitForDevice connected, serialNumber:{}, deviceNotificationPtr {}, message: {}", connectedSerialNumber, info.deviceNotificationPtr, info.message);
                    if (serialNumber == connectedSerialNumber && subscription != IntPtr.Zero)
                    {
                        Native.CFRunLoopStop(runLoop);
                    }
                }
                else if (info.message == MobileDevice.NotificationStatus.Disconnected)
                {
                    Logger.Trace("WaitForDevice dis-connected, serialNumber:{}", connectedSerialNumber);
                }
            };
            int result = Native.AMDeviceNotificationSubscribe(callback, 0, 0, 0, out subscription);
            Logger.Trace("Subscribe result: {result}, {subscription}", result, subscription);

            using var cfMode = new CFStringRef(Native.CFStringCreateWithCString(IntPtr.Zero, Native.kCFRunLoopDefaultMode, Native.kCFStringEncodingUTF8));
            result = Native.CFRunLoopRunInMode(cfMode.Handle, 120.0, false);
            Native.AMDeviceNotificationUnsubscribe(subscription);
            GC.KeepAlive(callback);
            // A timeout and an early stop both reach this line, so the return value does not tell
            // them apart.
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "WaitForDevice");
        }
        return false;
    }

    /// <summary>
    /// Uses the same subscribe, pump and unsubscribe sequence as WaitForDevice for up to 120
    /// seconds, but logs only connect notifications. It returns true after either a matching
    /// connect or the timeout, and false only on an exception.
    /// </summary>
    internal static bool WaitForConnect(string serialNumber)
    {
        try
        {
            IntPtr subscription = IntPtr.Zero;
            var runLoop = Native.CFRunLoopGetCurrent();
            DeviceNotificationCallbackInfo callback = (info, cookie) =>
            {
                string connectedSerialNumber = GetStringFromCFString(Native.AMDeviceCopyDeviceIdentifier(info.DevicePtr));
                if (info.message == MobileDevice.NotificationStatus.Connected)
                {
                    Logger.Trace("WaitForConnect connected, serialNumber:{}, deviceNotificationPtr {}, message: {}", connectedSerialNumber, info.deviceNotificationPtr, info.message);
                    if (serialNumber == connectedSerialNumber && subscription != IntPtr.Zero)
                    {
                        Native.CFRunLoopStop(runLoop);
                    }
                }
            };
            int result = Native.AMDeviceNotificationSubscribe(callback, 0, 0, 0, out subscription);
            Logger.Trace("Subscribe result: {result}, {subscription}", result, subscription);
            using var cfMode = new CFStringRef(Native.CFStringCreateWithCString(IntPtr.Zero, Native.kCFRunLoopDefaultMode, Native.kCFStringEncodingUTF8));
            result = Native.CFRunLoopRunInMode(cfMode.Handle, 120.0, false);
            Native.AMDeviceNotificationUnsubscribe(subscription);
            GC.KeepAlive(callback);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "WaitForConnect exception");
        }
        return false;
    }

    /// <summary>
    /// Mirrors WaitForConnect but stops the loop when this serial number is reported disconnected.
    /// The identifier is still copied from the notification's device pointer, and the method
    /// returns true after a match or the 120 second timeout.
    /// </summary>
    internal static bool WaitForDisconnect(string serialNumber)
    {
        try
        {
            IntPtr subscription = IntPtr.Zero;
            var runLoop = Native.CFRunLoopGetCurrent();
            DeviceNotificationCallbackInfo callback = (info, cookie) =>
            {
                string connectedSerialNumber = GetStringFromCFString(Native.AMDeviceCopyDeviceIdentifier(info.DevicePtr));
                if (info.message == MobileDevice.NotificationStatus.Disconnected)
                {
                    Logger.Trace("WaitForDisconnect disconnected, serialNumber:{}, deviceNotificationPtr {}, message: {}", connectedSerialNumber, info.deviceNotificationPtr, info.message);
                    if (serialNumber == connectedSerialNumber && subscription != IntPtr.Zero)
                    {
                        Native.CFRunLoopStop(runLoop);
                    }
                }
            };
            int result = Native.AMDeviceNotificationSubscribe(callback, 0, 0, 0, out subscription);
            Logger.Trace("WaitForDisconnect Subscribe result: {result}, {subscription}", result, subscription);
            using var cfMode = new CFStringRef(Native.CFStringCreateWithCString(IntPtr.Zero, Native.kCFRunLoopDefaultMode, Native.kCFStringEncodingUTF8));
            result = Native.CFRunLoopRunInMode(cfMode.Handle, 120.0, false);
            Native.AMDeviceNotificationUnsubscribe(subscription);
            GC.KeepAlive(callback);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "WaitForDisconnect exception");
        }
        return false;
    }

    /// <summary>
    /// Takes ownership of cfStringRef and releases any non-zero reference before returning, whether
    /// or not conversion succeeded. Callers pass a freshly copied reference, such as the result of
    /// AMDeviceCopyDeviceIdentifier, and must not release it again. A zero reference or a failed
    /// conversion gives null.
    /// </summary>
    private static string GetStringFromCFString(IntPtr cfStringRef)
    {
        if (cfStringRef == IntPtr.Zero)
            return null;
        int length = Native.CFStringGetLength(cfStringRef);
        // The length counts UTF-16 units, but the copy needs a byte count, so the worst-case UTF-8
        // size sets the buffer. A non-positive size skips the copy and leaves null.
        int bufferSize = Native.CFStringGetMaximumSizeForEncoding(length, Native.kCFStringEncodingUTF8);
        string result = null;

        if (bufferSize > 0)
        {
            StringBuilder sb = new StringBuilder(bufferSize);
            if (Native.CFStringGetCString(cfStringRef, sb, bufferSize, Native.kCFStringEncodingUTF8))
            {
                result = sb.ToString();
            }
        }
        Native.CFRelease(cfStringRef);

        return result;
    }

    /// <summary>
    /// P/Invoke bindings for the MobileDevice and CoreFoundation libraries at fixed install paths.
    /// If a file is absent, the first call throws, and the waiting methods catch that and report
    /// false.
    /// </summary>
    internal static class Native
    {
        /// <summary>
        /// Encoding value passed to every string create and copy call in this class.
        /// </summary>
        public const uint kCFStringEncodingUTF8 = 0x08000100;
        /// <summary>
        /// Passed as a C string to CFStringCreateWithCString to build the run loop mode that each
        /// waiting method runs in.
        /// </summary>
        internal const string kCFRunLoopDefaultMode = "kCFRunLoopDefaultMode";
        const string mdsPath = @"C:\Program Files\Common Files\Apple\Mobile Device Support\MobileDevice.dll";
        const string cfPath = @"C:\Program Files\Common Files\Apple\Mobile Device Support\CoreFoundation.dll";

        [DllImport(mdsPath, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "AMDeviceNotificationUnsubscribe")]
        public static extern int AMDeviceNotificationUnsubscribe(IntPtr subscription);

        [DllImport(mdsPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "AMDeviceValidatePairing")]
        public static extern int AMDeviceValidatePairing(AMDeviceRef device);

        [DllImport(cfPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFRunLoopGetCurrent")]
        public static extern IntPtr CFRunLoopGetCurrent();

        [DllImport(cfPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFRunLoopRunInMode")]
        public static extern int CFRunLoopRunInMode(IntPtr mode, double seconds, bool returnAfterSourceHandled);

        [DllImport(cfPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFRunLoopStop")]
        public static extern int CFRunLoopStop(IntPtr runLoop);

        /// <summary>
        /// Every caller in this class passes 0 for the three middle arguments.
        /// </summary>
        [DllImport(mdsPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "AMDeviceNotificationSubscribe")]
        internal static extern int AMDeviceNotificationSubscribe(DeviceNotificationCallbackInfo callback, uint unused1, uint unused2, uint unused3, out IntPtr notification);

        [DllImport(cfPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFRelease")]
        internal static extern void CFRelease(IntPtr cf);

        /// <summary>
        /// The import keeps the default ANSI character set, so the managed string is marshaled as a
        /// NUL-terminated narrow string. The caller owns the returned reference.
        /// </summary>
        [DllImport(cfPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFStringCreateWithCString")]
        internal static extern IntPtr CFStringCreateWithCString(IntPtr alloc, string cStr, uint encoding);

        /// <summary>
        /// The StringBuilder is marshaled as a narrow character buffer, and bufferSize must leave
        /// room for the terminating NUL.
        /// </summary>
        [DllImport(cfPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFStringGetCString")]
        internal static extern bool CFStringGetCString(IntPtr theString, StringBuilder buffer, int bufferSize, uint encoding);

        [DllImport(cfPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFStringGetCStringPtr")]
        internal static extern IntPtr CFStringGetCStringPtr(IntPtr theString, uint encoding);

        [DllImport(cfPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFStringGetLength")]
        internal static extern int CFStringGetLength(IntPtr theString);

        [DllImport(cfPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "CFStringGetMaximumSizeForEncoding")]
        internal static extern int CFStringGetMaximumSizeForEncoding(int length, uint encoding);

        [DllImport(mdsPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "AMDeviceCopyDeviceIdentifier", CharSet = CharSet.Unicode)]
        internal static extern IntPtr AMDeviceCopyDeviceIdentifier(IntPtr devicePtr);

        [DllImport(mdsPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "AMDeviceConnect")]
        public static extern int AMDeviceConnect(IntPtr device);

        [DllImport(mdsPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "AMDeviceDisconnect")]
        public static extern int AMDeviceDisconnect(IntPtr device);

        /// <summary>
        /// MarshalAs I1 reads the result as a single byte, whereas the default bool marshaling
        /// would read four.
        /// </summary>
        [DllImport(mdsPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "AMDeviceIsPaired")]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool AMDeviceIsPaired(IntPtr device);

        [DllImport(mdsPath, CallingConvention = CallingConvention.Cdecl, EntryPoint = "AMDeviceValidatePairing")]
        public static extern int AMDeviceValidatePairing(IntPtr device);
    }

    /// <summary>
    /// Holds one pointer, so passing it by value matches passing the raw handle. It is the
    /// parameter type of the first AMDeviceValidatePairing overload.
    /// </summary>
    public struct AMDeviceRef
    {
        public IntPtr Handle;
    }
}
