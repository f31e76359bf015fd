using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using GaldaVik.plist;
using GaldaVik.protocol.messages;

namespace GaldaVik.services;

/// <summary>
/// Installs, lists and removes configuration profiles through the device's MCInstall service.
/// </summary>
public static class Profile
{
    private static readonly NLog.Logger log = NLog.LogManager.GetLogger("asam-profile");
    private const string InstallService = "com.apple.mobile.MCInstall";

    /// <summary>
    /// Every app-lock profile that Add installs is named under this identifier, by which
    /// RemoveAllAppLockProfiles finds them again.
    /// </summary>
    private const string AppLockIdentifier = "com.miberen.secure.applock";

    public enum ProfileType
    {
        AppLock
    }

    /// <summary>
    /// Installs a signed app-lock profile for the bundle, which brings the app to the front.
    /// Gives whether the service acknowledged it, and the service's status.
    /// </summary>
    public static (bool, string) Add(ProfileType type, X509Certificate2 cert, string serialNumber, string bundleIdentifier, string teamId, int durationUntilRemoval)
    {
        var uuid = Guid.NewGuid().ToString().ToUpperInvariant();
        var profile = new
        {
            PayloadType = "Configuration",
            PayloadVersion = 1,
            PayloadIdentifier = $"{AppLockIdentifier}.{uuid}",
            PayloadUUID = uuid,
            PayloadDisplayName = "App Lock",
            DurationUntilRemoval = durationUntilRemoval,
            PayloadContent = new[]
            {
                new
                {
                    PayloadType = "com.apple.app.lock",
                    PayloadVersion = 1,
                    PayloadIdentifier = $"{AppLockIdentifier}.{uuid}.app",
                    PayloadUUID = Guid.NewGuid().ToString().ToUpperInvariant(),
                    App = new { Identifier = bundleIdentifier }
                }
            }
        };
        var payload = CryptoUtil.SignDataPkcs7(Encoding.UTF8.GetBytes(PlistParser.ToXml(profile)), cert);

        using var stream = MuxCommands.ConnectService(serialNumber, InstallService);
        var response = stream.SendReceive<ServiceResponse>(new InstallProfileRequest(payload));
        log.Info("Add {} profile for {} on {}: {}", type, bundleIdentifier, serialNumber, response);
        return (response.Status == "Acknowledged", response.Status);
    }

    public static ProfileListResponse List(string serialNumber)
    {
        using var stream = MuxCommands.ConnectService(serialNumber, InstallService);
        return stream.SendReceive<ProfileListResponse>(new ServiceRequest("GetProfileList"));
    }

    /// <summary>
    /// True when it removed any app-lock profile.
    /// </summary>
    public static bool RemoveAllAppLockProfiles(string serialNumber)
    {
        using var stream = MuxCommands.ConnectService(serialNumber, InstallService);
        var profiles = stream.SendReceive<ProfileListResponse>(new ServiceRequest("GetProfileList"));
        var removed = false;
        foreach (var identifier in profiles.OrderedIdentifiers.Where(id => id.StartsWith(AppLockIdentifier)))
        {
            var metadata = profiles.ProfileMetadata[identifier];
            var profileIdentifier = new { PayloadType = "Configuration", PayloadIdentifier = identifier, metadata.PayloadUUID, metadata.PayloadVersion };
            var response = stream.SendReceive<ServiceResponse>(new RemoveProfileRequest(Encoding.UTF8.GetBytes(PlistParser.ToXml(profileIdentifier))));
            log.Info("Remove profile {} on {}: {}", identifier, serialNumber, response);
            removed |= response.Status == "Acknowledged";
        }
        return removed;
    }
}
