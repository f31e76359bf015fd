/*
 * Runs an RFID badge login loop. It waits for a card tap from the bio service helper, checks that
 * the read is valid, and looks the card up on the server. Depending on the answer it registers the
 * device, opens an enrollment window, or shows a status and waits for the next tap. Status text
 * for the UI goes out as TapCardStatusMessage through EventAggregator. The isProcessing flag is
 * shared by every GetRfid call on the same instance, and each exit path clears it. LoginRfidTask
 * runs GetRfid, discards its TaskResult and logs exceptions without rethrowing them.
 */
using Certify.Auth.Utils;
using Certify.Auth.Utils.DataModels;
using NLog;
using System.Windows;
using System.Windows.Threading;

namespace PririVik
{
    public class RFIDHelper
    {
        private static readonly Logger logger = LogManager.GetLogger("rfidhlpr");
        // Volatile lock to prevent concurrent processing.
        private volatile bool isProcessing = false;

        public RFIDHelper()
        {
            // Starts the service check on the thread pool without awaiting it, so the constructor
            // returns at once and the result is discarded.
            Task.Run(() => BioServiceHelper.ServiceRunning());
        }

        /// <summary>
        /// Awaits GetRfid to its end and ignores the returned TaskResult. Exceptions are logged as
        /// warnings and not rethrown, so callers only see the task complete.
        /// </summary>
        public async Task LoginRfidTask(CancellationToken token)
        {
            var tid = Environment.CurrentManagedThreadId;
            logger.Trace($"RfidHelper ValidateRFID LoginRfidTask enter, TID:{tid}");
            try
            {
                await GetRfid(token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                logger.Warn(e, "LoginRfidTask exception");
            }

            logger.Trace($"LoginRfidTask exit,  TID:{tid}");
        }

        public string GetDomain(string domain)
        {
            if (!string.IsNullOrEmpty(domain))
            {
                // Returns the first comma-separated part that contains a dot, or an empty string
                // when no part has one. For example, "AB,ab.local" gives "ab.local", and "AB"
                // gives "".
                return domain.Split(',').FirstOrDefault(d => d.Contains(".")) ?? string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Loops until cancellation or a successful device registration. Every tap that fails
        /// validation, lookup or enrollment ends in continue, so the reader keeps waiting for the
        /// next card. Cancellation during a delay or read throws OperationCanceledException, which
        /// the first catch handles.
        /// </summary>
        public async Task<TaskResult> GetRfid(CancellationToken cancellationToken)
        {
            logger.Trace("GetRfid enter");
            TaskResult taskResult = new TaskResult();
            BioServiceHelper bioServiceHelper = new BioServiceHelper();
            try
            {
                // Run until a card is detected or operation is canceled.
                while (!cancellationToken.IsCancellationRequested)
                {
                    // If already processing, yield briefly.
                    if (isProcessing)
                    {
                        await Task.Delay(200, cancellationToken);
                        continue;
                    }
                    isProcessing = true;

                    // Wait for RFID tap event.
                    RfidModal rfidData = await bioServiceHelper.GetRfidData("MibeRenWinLogin", cancellationToken).ConfigureAwait(false);
                    // Clears the on-screen status right after the read returns, before checking
                    // for cancellation or showing progress text.
                    EventAggregator.Publish<TapCardStatusMessage>(new TapCardStatusMessage(""));
                    // The read can return after cancellation was requested, so this check makes
                    // sure a late tap is not processed.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        isProcessing = false;
                        var threadId = Environment.CurrentManagedThreadId;
                        return CancelledTaskResult(taskResult, $"Operation cancelled after RFID read - {threadId}");
                    }

                    EventAggregator.Publish<TapCardStatusMessage>(new TapCardStatusMessage("Authenticating..."));

                    // Uses null-conditional access because the null check comes after this log
                    // line.
                    logger.Info($"GetRfid rfid tap found from reader, data:{rfidData?.CardData}, {rfidData?.Timestamp}");
                    if (rfidData == null)
                    {
                        EventAggregator.Publish<TapCardStatusMessage>(new TapCardStatusMessage("Something went wrong."));
                        isProcessing = false;
                        continue;
                    }

                    if (IsInvalidRfidData(rfidData))
                    {
                        logger.Info("GetRfid invalid rfid");
                        EventAggregator.Publish<TapCardStatusMessage>(new TapCardStatusMessage("Invalid RFID"));
                        // Keeps the "Invalid RFID" text visible for 2 seconds before listening
                        // again. Cancellation during this wait throws, and the finally block
                        // clears the flag.
                        await Task.Delay(2000, cancellationToken).ConfigureAwait(false);
                        isProcessing = false;
                        continue;
                    }

                    // A fresh id is created for each tap and set in the NLog global context, so
                    // later log lines from this attempt carry it.
                    DamServerApi.Instance.AgentLogId = Guid.NewGuid().ToString();
                    NLog.GlobalDiagnosticsContext.Set("AppGuid", DamServerApi.Instance.AgentLogId);
                    EventAggregator.Publish<TapCardStatusMessage>(new TapCardStatusMessage("Verifying User details"));
                    //get user details
                    DamServerApi.UserInfoResponse userInfoAPIResponse = Task.Run(() => DamServerApi.Instance.GetUserInfo(rfidData.CardData, true)).Result;

                    var adv = LifeCycleManager.GetAdvConfig();
                    if (userInfoAPIResponse?.Code == 0)
                    {
                        // Subcode 109 (logged as a card not enrolled) opens badge enrollment only
                        // when the setting is exactly "1" after trimming. Otherwise the response
                        // falls through to the checks below.
                        if(userInfoAPIResponse?.Subcode == 109 && adv.AllowBadgeEnrollment.Trim().Equals("1"))
                        {
                            logger.Info("GetRfid rfid not enrolled, going for rfid enrollment flow.");
                            // The loop waits here until the enrollment window closes. isProcessing
                            // stays true the whole time, so no other tap is handled while the
                            // window is open.
                            await ShowEnrollmentWindowAsync(() => new UserVerifyEnroll(string.Empty, string.Empty, string.Empty, string.Empty, rfidData.CardData) { Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner, Topmost = true });
                            isProcessing = false;
                            continue;
                        } 
                    }

                    if (userInfoAPIResponse?.Code == 0)
                    {
                        // Subcode 115 is logged as a policy denial. The status is shown and the
                        // loop waits for the next tap.
                        if(userInfoAPIResponse?.Subcode == 115)
                        {
                            logger.Trace("GetRfid Getuserinfo returned 115 - policy denied respone.");
                            EventAggregator.Publish<TapCardStatusMessage>(new TapCardStatusMessage("Policy denied"));
                            var threadid = Environment.CurrentManagedThreadId;
                            logger.Trace($"GetRfid returning here - {threadid}");
                            isProcessing = false;
                            continue;
                        }
                    }

                    if (userInfoAPIResponse != null && userInfoAPIResponse.ResponseData != null)
                    {
                        var upn = userInfoAPIResponse.ResponseData.UserPrincipalName;

                        // This indexer throws KeyNotFoundException if the "pin" key is absent,
                        // which ends this loop through the general catch; the reader restarts.
                        if (userInfoAPIResponse.ResponseData.UserAuthFactors["pin"])
                        {
                            var UUID = userInfoAPIResponse.ResponseData.UniqueUserId;

                            if (string.IsNullOrEmpty(UUID))
                            {
                                logger.Info("GetRfid uuid empty, AllowBadgeEnrollment:" + adv.AllowBadgeEnrollment);
                                await Task.Delay(500, cancellationToken).ConfigureAwait(false);
                                EventAggregator.Publish<TapCardStatusMessage>(new TapCardStatusMessage("User not found"));
                                isProcessing = false;
                                continue;
                            }

                            // Records a transaction with code 221 for this user before
                            // registration starts.
                            await DamServerApi.Instance.AddTransaction(UUID, 221, "Update Last UserId");
                            EventAggregator.Publish<TapCardStatusMessage>(new TapCardStatusMessage("Assigning Device"));
                            logger.Info("GetRfid user authentication completed, going for device register.");
                            // A true result ends GetRfid with AuthResult set. A false result goes
                            // back to waiting for another tap.
                            bool result = await new DamHelper().RegisterDevice(UUID);
                            if (result)
                            {
                                taskResult.AuthResult = result;
                                // Cancelled reflects the token at the moment of success, so it can
                                // be true even though authentication succeeded.
                                taskResult.Cancelled = cancellationToken.IsCancellationRequested;
                                isProcessing = false;
                                return taskResult;
                            }
                            isProcessing = false;
                            continue;
                        }
                        else
                        {
                            logger.Info($"GetRfid user '{upn}' has no pin enrolled, going for pin enrollment flow.");
                            string domain = GetDomain(userInfoAPIResponse.ResponseData.Domain);
                            // A user without a PIN factor gets the enrollment window prefilled
                            // with id, username, domain and UPN, with an empty card value. This
                            // mirrors the badge case, which passes only the card data.
                            await ShowEnrollmentWindowAsync(() => new UserVerifyEnroll(userInfoAPIResponse.ResponseData.UniqueUserId, userInfoAPIResponse.ResponseData.Username, domain, userInfoAPIResponse.ResponseData.UserPrincipalName, string.Empty) { Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner, Topmost = true });
                            isProcessing = false;
                            continue;
                        }
                    }
                    else
                    {
                        logger.Info("GetRfid empty response from GetUserInfo. AllowBadgeEnrollment:" + adv.AllowBadgeEnrollment);
                        EventAggregator.Publish<TapCardStatusMessage>(new TapCardStatusMessage("User not found."));
                        isProcessing = false;
                        continue;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                logger.Info("GetRfid OperationCanceledException");
                taskResult.Cancelled = true;
            }
            catch (Exception e)
            {
                // Besides unexpected failures, this catch also receives the AggregateException
                // from the blocking user lookup.
                logger.Warn(e, "GetRfid exception");
                // The reader is started again, so a failed tap does not stop it listening.
                if (!cancellationToken.IsCancellationRequested)
                    _ = new DamHelper().BeginRfidTask();
            }
            finally
            {
                isProcessing = false;
            }
            logger.Trace("GetRfid exit");
            // Overwrites the Cancelled value set in the catch. If an OperationCanceledException
            // arose while this token was not cancelled, the result ends up false.
            taskResult.Cancelled = cancellationToken.IsCancellationRequested;
            return taskResult;
        }

        // Helper method to validate RFID data.
        private bool IsInvalidRfidData(RfidModal data)
        {
            // A read counts as invalid when it is null, has no card data, has a timestamp more
            // than 2 seconds before DateTime.Now, or has a Code other than 1. For example, a tap
            // stamped 3 seconds ago gives 3 > 2 and is rejected.
            return data == null ||
                   string.IsNullOrEmpty(data.CardData) ||
                   (DateTime.Now - data.Timestamp).TotalSeconds > 2 ||
                   data.Code != 1;
        }

        // Centralized cancellation result.
        private TaskResult CancelledTaskResult(TaskResult result, string reason)
        {
            // Changes the given TaskResult in place and returns that same instance, with
            // AuthResult false, StringResult "Cancelled" and Cancelled true.
            logger.Debug("ValidateRFID cancelled: " + reason);
            result.AuthResult = false;
            result.StringResult = "Cancelled";
            result.Cancelled = true;
            return result;
        }

        // Enrollment window helper
        private Task ShowEnrollmentWindowAsync(Func<Window> windowFactory)
        {
            // Builds and shows the window synchronously on the UI dispatcher. Because Show is not
            // modal, the UI thread stays free. The returned task completes only when the window's
            // Closed event fires, which lets the caller await the user finishing enrollment.
            var tcs = new TaskCompletionSource<object>();
            Application.Current.Dispatcher.Invoke(() =>
            {
                var window = windowFactory();
                window.Closed += (_, __) => tcs.TrySetResult(null);
                window.Show();
            });
            return tcs.Task;
        }
    }
}
