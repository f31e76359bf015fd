namespace Miberen.Utility.Results
{
    /// <summary>
    /// Lockdown error names, compared by name with a response's Error text.
    /// </summary>
    public enum ErrorCodes
    {
        InvalidHostID
    }
}

namespace Miberen.Utility.OS
{
    public static class MobileDevice
    {
        /// <summary>
        /// The message values of a native device notification.
        /// </summary>
        public static class NotificationStatus
        {
            public const uint Connected = 1;
            public const uint Disconnected = 2;
        }
    }
}
