// Stand-in for the maker's SDK (Certify.Auth.Utils): the data models the kiosk uses.
using System;
using System.Collections.Generic;

namespace Certify.Auth.Utils.DataModels
{
    /// <summary>The kiosk's settings, as the DAM server hands them out.</summary>
    public class AdvConfiguration
    {
        public bool ManagePin { get; set; }
        public string DamWelcomeMessage { get; set; }
        public string DamHelpMessage { get; set; }
        public string HelpDeskInformation { get; set; }
        public string CertificateThumbprint { get; set; }
        public string MobileAppBundleIdentifier { get; set; }
        public int AdditionalDelay { get; set; }
        public int InactivityTimer { get; set; }
        public string AllowBadgeEnrollment { get; set; }
        public bool AllowBadgeReplacement { get; set; }
    }

    public class LocalApplicationSettings
    {
        public ApplicationConfiguration ApplicationConfiguration { get; set; }
    }

    public class ApplicationConfiguration
    {
        public List<AdvConfiguration> AdvancedConfiguration { get; set; }
    }

    public class RfidModal
    {
        public string CardData { get; set; }
        public DateTime Timestamp { get; set; }
        public int Code { get; set; }
    }

    public class TaskResult
    {
        public bool AuthResult { get; set; }
        public string StringResult { get; set; }
        public bool Cancelled { get; set; }
    }

    public class UpdateBatteryInfo
    {
        public string Udid { get; set; }
        public int BatteryPercentage { get; set; }
    }

    public enum AuthFactorType
    {
        CARD = 1,
        PIN = 2
    }

    public enum Identifier_Enrollment_State
    {
        ACTIVE = 0,
        PENDING = 1
    }

    public enum Error_Subcodes
    {
        IDENTIFIER_ALREADY_ENROLLED = 131,
        IDENTIFIER_ALREADY_ENROLLED_PENDING = 132
    }

    public enum DeviceOperation
    {
        Register = 1,
        Deregister = 2
    }

    public enum LogonStatus
    {
        Success = 0,
        LogonFailure = 1
    }

    public enum LogonType
    {
        Interactive = 2
    }

    public enum ComputerJoinType
    {
        Workgroup,
        Domain,
        Azure
    }
}
