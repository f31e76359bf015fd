/*
 * Installs an app-lock profile or reads battery data on a USB-connected device, which is
 * identified by serial number and accessed with a certificate found by thumbprint.
 * LaunchOnDeviceInsert normalizes the serial, checks its inputs and hands off to RetryAddProfile.
 * RetryAddProfile loops on a worker task for roughly 30 seconds: it removes existing app-lock
 * profiles, adds a new one, then waits, re-pairs through PairDevice.Pair or stops, depending on
 * the status. Outcomes are reported to DamServerApi as transactions. GetBatteryCapacity uses a
 * similar retry-and-repair loop with a 10-second limit, and both loops block the caller until they
 * finish.
 */
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using GaldaVik.protocol.messages;
using GaldaVik.services;
using Certify.Auth.Utils;
using NLog;
using Profile = GaldaVik.services.Profile;

namespace GaldaVik;

public static class Main
{
    private static readonly NLog.Logger log = NLog.LogManager.GetLogger("asam");
    
    /// <summary>
    /// Never throws. Missing thumbprint or bundle id is logged and yields false, and any exception,
    /// including an empty serial, is logged as a warning and yields false.
    /// </summary>
    public static bool LaunchOnDeviceInsert(string serialNumber, string thumbprint, string bundleid, int durationUntilRemoval, int additionaldelay)
    {
        try
        {
            serialNumber = GetValidSerialNumber(serialNumber);

            if (String.IsNullOrEmpty(thumbprint) || String.IsNullOrEmpty(bundleid))
            {
                log.Info($"LaunchOnDeviceInsert empty data from portal, thumbprint:{thumbprint}, bundleid:{bundleid}, duration:{durationUntilRemoval}, additionaldelay: {additionaldelay}");
                return false;
            }

            return RetryAddProfile(serialNumber, thumbprint, additionaldelay, bundleid, durationUntilRemoval);

        }
        catch (Exception ex)
        {
            log.Warn(ex, "LaunchOnDevInsert exception");
            return false;
        }
 
    }

    /// <summary>
    /// Throws on a null or empty serial. A serial with no dash and more than 8 characters gets one
    /// after the eighth, so "ABCDEFGH12345" becomes "ABCDEFGH-12345". Shorter or already-dashed
    /// serials are returned unchanged.
    /// </summary>
    public static string GetValidSerialNumber(string serialNumber)
    {
        if (String.IsNullOrEmpty(serialNumber))
        {
            throw new Exception("serial number is empty");
        }
        if (!serialNumber.Contains('-') && serialNumber.Length > 8)
            serialNumber = serialNumber.Insert(8, "-");
        return serialNumber;
    }
    
    
    /// <summary>
    /// The certificate lookup happens once, before the loop. The token is only checked at the top
    /// of each iteration, so a call or sleep already in progress runs to completion. Success alone
    /// adds 12 seconds plus additionaldelay, so the whole call can last well past 30 seconds.
    /// </summary>
    internal static bool RetryAddProfile(string serialNumber, string thumbprint,int additionaldelay, string bundleIdentifier = "com.callalor.authxsecure", int durationUntilRemoval = int.MaxValue)
    {
        var cert = CryptoUtil.GetCertificateFromCertStore(thumbprint);
        using var cts = new CancellationTokenSource();
        cts.CancelAfter(TimeSpan.FromSeconds(30));
        return Task.Run(() =>
        {
            try
            {
                log.Info("damaction RetryAddProfile starts " + serialNumber);
                // Leaves the loop by returning true on success, by break on "Error", or by
                // timeout. Unrecognised statuses retry immediately.
                while (!cts.IsCancellationRequested)
                {
                    try
                    {
                        // Each removal is recorded as transaction 276 with result 1.
                        if (Profile.RemoveAllAppLockProfiles(serialNumber: serialNumber))
                        {
                            DamServerApi.Instance.AddTransaction("", 276, "ASAM Profile Removed",
                                "profile removed for SN - " + serialNumber, 1, true);
                        }
                        Thread.Sleep(2000);
                        (bool success, string status) = Profile.Add(Profile.ProfileType.AppLock, cert, serialNumber,
                            bundleIdentifier, "TEAM_ID_PLACEHOLDER", durationUntilRemoval);

                        if (success)
                        {
                            DamServerApi.Instance.AddTransaction("", 275, "ASAM Profile Added",
                                "profile added for SN" + serialNumber, 1, true);
                            // After success the method waits, removes the app-lock profiles again,
                            // then sleeps additionaldelay seconds, for example 5 gives 5000 ms,
                            // before returning true.
                            Thread.Sleep(10000);
                            if (log.IsTraceEnabled)
                                log.Trace("Installed Profiles: {}", Profile.List(serialNumber).OrderedIdentifiers);
                            if (Profile.RemoveAllAppLockProfiles(serialNumber: serialNumber))
                            {
                                DamServerApi.Instance.AddTransaction("", 276, "ASAM Profile Removed again",
                                    "profile removed again for SN - " + serialNumber, 1, true);
                            }
                            Thread.Sleep(additionaldelay*1000);
                            return true;
                        }

                        // NoDevice waits 5 s, NotNow waits 3 s, InvalidHostID or PasswordProtected
                        // triggers a re-pair, and Error stops the loop. Each case then repeats the
                        // full remove-and-add cycle.
                        if (status == "NoDevice")
                        {
                            Thread.Sleep(5000);

                        }

                        else if (status == "NotNow")
                        {
                            Thread.Sleep(3000);

                        }
                        else if (status == "InvalidHostID" || status == "PasswordProtected")
                        {
                            PairDevice.Pair(serialNumber, thumbprint);

                        }
                        else if (status == "Error")
                        {
                            if (log.IsTraceEnabled) 
                                log.Trace("Install profile failed with status {}.serial: {}, app: {}, duration: {}", status, serialNumber, bundleIdentifier, durationUntilRemoval);
                            // Skips the success path and falls through to the failure transaction
                            // below.
                            break;
                        }
                    }
                    catch (ServiceException ex)
                    {
                        // ServiceException statuses differ from the string ones: PasswordProtected
                        // waits instead of re-pairing, and NotPaired also re-pairs. Other
                        // exception types escape to the outer catch, which skips the failure
                        // transaction.
                        log.Warn("RetryAddProfile status: {}", ex.Status);
                        if (ex.Status == Status.NoDevice)
                        {
                            Thread.Sleep(5000);
                        }

                        if (ex.Status == Status.PasswordProtected || ex.Status == Status.NotNow)
                        {
                            Thread.Sleep(3000);
                        }
                        else if (
                            ex.Status == Status.InvalidHostID
                            || ex.Status == Status.NotPaired // pairing expired
                        )
                        {
                            PairDevice.Pair(serialNumber, thumbprint);
                        }

                    }
                }
                // Reached after a timeout or an Error break; result 0 marks the failure.
                DamServerApi.Instance.AddTransaction("", 276, "ASAM Profile remove failed",
                    "profile removing failed for SN - " + serialNumber, 0, true);
            }
            catch (Exception ex)
            {
                log.Error(ex, "RetryAddProfile");
            }

            return false;

        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Get battery capacity of the USB cable connected device
    /// </summary>
    /// <param name="serialNumber"></param>
    /// <param name="thumbprint"></param>
    /// <returns></returns>
    public static string GetBatteryCapacity(string serialNumber,string thumbprint)
    {
        // Validated before the task starts, so an empty serial throws to the caller instead of
        // returning an empty string.
        serialNumber = GetValidSerialNumber(serialNumber);

        // we need to call device api pair when it is removed or disconnected
        using var cts = new CancellationTokenSource();
        // Checked only between iterations, and there is no delay between attempts.
        cts.CancelAfter(TimeSpan.FromSeconds(10));
        return Task.Run(() =>
            {
                try
                {
                    while (!cts.IsCancellationRequested)
                    {
                        try
                        {
                            // attempt to get battery info
                            var info = BatteryInfo.BatteryCapacity(serialNumber);
                            // A null or empty result counts as not ready, so the device is
                            // re-paired and the read retried.
                            if (!String.IsNullOrEmpty(info))
                                return info;

                            PairDevice.Pair(serialNumber, thumbprint);
                        }
                        catch (ServiceException ex)
                        {
                            // Other statuses simply retry on the next iteration.
                            if (ex.Status == Status.InvalidHostID
                                || ex.Status == Status.NotPaired // pairing expired
                            )
                            {
                                PairDevice.Pair(serialNumber, thumbprint);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex, "GetBatteryLevel");
                }
                // A timeout and an unexpected exception both yield an empty string, so callers
                // cannot tell them apart.
                return string.Empty;

                 
            })
            .GetAwaiter().GetResult();
    }
    
    /// <summary>
    /// Delegates entirely to BatteryInfo and returns its dictionary unchanged.
    /// </summary>
    public static IDictionary<string, int> GetAllBatteryLevel(string thumbprint)
    {
        return BatteryInfo.ListConnectedDevicesBatteryStatus(thumbprint);
    }

 }//class
