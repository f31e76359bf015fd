/*
 * Runs a window that checks a user's password with a local logon and then enrolls an RFID card, a
 * first PIN, or a replacement PIN through the server API. The constructor picks one of three modes
 * from its arguments. Submit_Click authenticates the user and then sends the flow to RFID
 * enrollment, the PIN screen, or a re-enrollment lookup. The flows end in SetPin_Click or
 * HandleSuccessfulEnrollment, which register the device or close the window. The
 * _isOperationInProgress flag is shared by both submit handlers and the idle timer, so a second
 * click is ignored and the window does not close during a request.
 */
using Certify.Auth.Utils;
using Certify.Auth.Utils.DataModels;
using FontAwesome.WPF;
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PririVik
{
    /// <summary>
    /// Interaction logic for UserVerifyEnroll.xaml
    /// </summary>
    public partial class UserVerifyEnroll : Window
    {
        private static readonly NLog.Logger logger = LogManager.GetLogger("enrollwnd");
        /// <summary>
        /// Empty until the user's server id is known. Outside re-enrollment, Submit_Click treats
        /// empty as RFID mode and non-empty as PIN enrollment. The lookups in EnrollRfid and
        /// OnReenrollmentAuthenticated overwrite it before SetPin_Click uses it.
        /// </summary>
        private string _uniqueUserId = "";
        /// <summary>
        /// Cleared before logon on an Azure-joined machine, and it stays empty for later attempts.
        /// </summary>
        private string _domain = "";
        /// <summary>
        /// The card value sent to EnrollIdentifier by EnrollRfid for the looked-up user.
        /// </summary>
        private readonly string _rfidCardId;
        /// <summary>
        /// This field and _inCredBuffer are filled by LogonHelper.LogonUser through ref parameters,
        /// and both are reset before each attempt.
        /// </summary>
        private int _inCredSize = 0;
        private IntPtr _inCredBuffer = IntPtr.Zero;
        private DispatcherTimer _idleTimer;
        /// <summary>
        /// Seconds without input before the idle timer closes the window; set once in the
        /// constructor.
        /// </summary>
        private readonly int _inactivityTime;
        /// <summary>
        /// Re-entry guard shared by Submit_Click, SetPin_Click and IdleTimer_Tick. Each submit
        /// handler clears it in a finally block, so early returns release it too.
        /// </summary>
        private bool _isOperationInProgress = false;
        private bool _reEnroll;
        /// <summary>
        /// True while the plaintext box is shown; it decides which box Submit_Click and EnrollRfid
        /// read the password from.
        /// </summary>
        private bool _isPasswordVisible = false;
        /// <summary>
        /// Holds the pending auto-clear of the status text; ShowStatusMessage replaces it on every
        /// call.
        /// </summary>
        private CancellationTokenSource _statusCts;
        private LocalApplicationSettings AppSettings { get; set; }

        public UserVerifyEnroll(string UniqueUserId, string Username, string Domain, string Upn, string rfidId, bool reEnroll = false)
        {
            logger.Trace("UserVerifyEnroll enter");
            InitializeComponent();
            // The settings refresh runs on a thread-pool task and the constructor blocks on
            // Result, so an exception there leaves the constructor wrapped in an
            // AggregateException.
            AppSettings = Task.Run(() => CertifyAuthSettings.RefreshAppAuthSettings()).Result;
            // Any null link in the settings chain falls back to 10 seconds.
            _inactivityTime = AppSettings?.ApplicationConfiguration?.AdvancedConfiguration?[0]?.InactivityTimer ?? 10;
            _reEnroll = reEnroll;
            // Mode selection: re-enrollment takes a typed email. A known username locks the box to
            // the UPN, or to the username when no UPN is given, for PIN enrollment. Otherwise the
            // user types an email for RFID enrollment.
            if (reEnroll)
            {
                UsernameBox.Text = "";
                UsernameBox.IsEnabled = true;
                passwordText.Text = "Please enter your Email and password to re-enroll Pin";
                notEnrolledText.Text = "Pin Re-Enrollment";
                pinEnrolledText.Text = "Pin Re-Enrollment";

            }
            else if (!string.IsNullOrEmpty(Username))
            {
                UsernameBox.Text = !string.IsNullOrEmpty(Upn) ? Upn : Username;
                UsernameBox.IsEnabled = false;
                notEnrolledText.Text = "Pin not enrolled";
                passwordText.Text = "Please enter your password to enroll PIN";
            }
            else
            {
                UsernameBox.Text = "";
                UsernameBox.IsEnabled = true;
                notEnrolledText.Text = "RFID not enrolled";
                passwordText.Text = "Please enter your Email and password to enroll RFID";
            }
            DataContext = CounterState.Instance;
            _uniqueUserId = UniqueUserId;
            _domain = Domain;
            _rfidCardId = rfidId;
            xVersion.Text = CertifyAuthSettings.AppVersion;
            // Every mode starts on the verify grid; ShowSetPinScreen swaps it out only after
            // authentication.
            ShowVerifyScreen();
        }
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            logger.Info("UserVerifyEnroll Window User Clicked on cancel Button.");
            this.Close();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            StatusTextBlock.Text = "";
            LoadCompanyLogo();
            // The idle countdown starts only once the window has loaded, so the blocking settings
            // load in the constructor does not count against it.
            InitializeIdleTimer();
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter goes through Submit_Click, so the re-entry guard also applies to the keyboard.
            if (e.Key == Key.Enter)
            {
                Submit_Click(sender, e);
            }
        }

        private bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;

            string pattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
            return Regex.IsMatch(email, pattern, RegexOptions.IgnoreCase);
        }

        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            // A repeated click returns without touching the flag, so only the first call's finally
            // releases it.
            if (_isOperationInProgress) return;

            _isOperationInProgress = true;
            try
            {
                ShowStatusMessage("Authenticating...", 15);
                logger.Info("UserVerifyEnroll Password Authentication, Submit_Click User Clicked on Submit Button.");
                // Force the UI to refresh so the message is rendered immediately.
                await Task.Delay(100);
                ComputerInfo.Initialize();

                string email = this.UsernameBox.Text;
                string password = _isPasswordVisible ? PasswordTextBox.Text : this.PasswordBox.Password;

                bool interactive = true;

                if (string.IsNullOrWhiteSpace(email))
                {
                    logger.Info("UserVerifyEnroll Password Authentication, Submit_Click User did not enter email.");
                    ShowStatusMessage("Please enter Email.", 15);
                    return;
                }
                if (string.IsNullOrWhiteSpace(password))
                {
                    logger.Info("UserVerifyEnroll Password Authentication, Submit_Click User did not enter password.");
                    ShowStatusMessage("Please enter password.", 15);
                    return;
                }

                // The email format is enforced only when no server user id was supplied to the
                // window.
                if (!IsValidEmail(email) && string.IsNullOrEmpty(_uniqueUserId))
                {
                    ShowStatusMessage("Please enter a valid email address.", 15);
                    await Task.Delay(100);
                    return;
                }

                // Cleared so the ref parameters start empty rather than carrying a previous
                // attempt's buffer.
                _inCredBuffer = IntPtr.Zero;
                _inCredSize = 0;
                LogonStatus failureCode = 0;

                LogonHelper lsaHelper = new LogonHelper();

                if(ComputerInfo.JoinType == ComputerJoinType.Azure)
                {
                    _domain = "";
                }

                // Only the boolean result decides which branch runs below.
                bool retVal = lsaHelper.LogonUser(interactive, (int)LogonType.Interactive, email, _domain, password,
                    ref _inCredBuffer, ref _inCredSize, ref failureCode, true);
                logger.Info("UserVerifyEnroll Password Authentication - LSA Logon Result - " + retVal);

                if (retVal)
                {
                    // Re-enrollment is tested before _uniqueUserId, so a re-enroll window does the
                    // server lookup even when an id was passed in.
                    if (_reEnroll)
                    {
                        await OnReenrollmentAuthenticated(email, password);
                    }
                    else if (!string.IsNullOrEmpty(_uniqueUserId))
                    {
                        ShowStatusMessage("User authentication success, continue with new PIN enrollment.", 15);
                        logger.Info("UserVerifyEnroll Password Authentication success going for pin enrollment.");
                        ShowSetPinScreen();
                    }
                    else
                    {
                        ShowStatusMessage("User authentication success, enrolling RFID.", 15);
                        logger.Info("UserVerifyEnroll Password Authentication success going for RFID enrollment.");
                        await EnrollRfid();
                    }
                }
                else
                {
                    logger.Info($"UserVerifyEnroll Password Authentication failed, clearing password field.");
                    // Clears the masked box and keeps the email for a retry.
                    PasswordBox.Password = "";
                    ShowStatusMessage("User authentication failed, please try again.", 15);
                }
            }
            finally
            {
                // Runs on every exit, including the validation returns above, so the next Enter or
                // click is accepted.
                _isOperationInProgress = false;
            }
        }

        private async Task EnrollRfid()
        {
            try
            {
                string username = UsernameBox.Text;
                // Reads the same box that Submit_Click chose, based on _isPasswordVisible.
                string password = _isPasswordVisible ? PasswordTextBox.Text : PasswordBox.Password;
                logger.Info("UserVerifyEnroll EnrollRfid Making GetUserInfo call with username - " + username);
                // Looks the user up by the typed name. A null response or any code other than 1
                // shows a message for 5 seconds and closes the window.
                var userInfoAPIResponse = await Certify.Auth.Utils.DamServerApi.Instance.GetUserInfo(null, true, username);
                if (userInfoAPIResponse == null || userInfoAPIResponse.Code != 1)
                {
                    await ShowStatusAndClose("User not found.");
                    return;
                }
                var uniqueUserId = userInfoAPIResponse.ResponseData.UniqueUserId;
                Certify.Auth.Utils.DamServerApi.EnrollIdentifierResponse enrollResponse = await Certify.Auth.Utils.DamServerApi.Instance.EnrollIdentifier(uniqueUserId, _rfidCardId, (int)Certify.Auth.Utils.DataModels.AuthFactorType.CARD, (int)Identifier_Enrollment_State.ACTIVE, true);
                if (enrollResponse.Code != 1)
                {
                    // Only the two already-enrolled subcodes get a second attempt. Any other
                    // failure code skips this block and reaches the generic failure message below.
                    if (enrollResponse.Subcode == (int)Error_Subcodes.IDENTIFIER_ALREADY_ENROLLED || enrollResponse.Subcode == (int)Error_Subcodes.IDENTIFIER_ALREADY_ENROLLED_PENDING)
                    {
                        LifeCycleManager.GetAdvConfig(false);
                        // Uses the AllowBadgeReplacement value loaded in the constructor, and a
                        // null chain counts as disallowed. The retry sends state value 1, and its
                        // result goes through the same check below.
                        if (AppSettings?.ApplicationConfiguration?.AdvancedConfiguration?[0]?.AllowBadgeReplacement ?? false)
                        {
                            enrollResponse = await Certify.Auth.Utils.DamServerApi.Instance.EnrollIdentifier(uniqueUserId, _rfidCardId, (int)Certify.Auth.Utils.DataModels.AuthFactorType.CARD, 1, true);
                        }
                        else
                        {
                            logger.Info($"UserVerifyEnroll EnrollRfid User already has an enrolled card. replacement disabled. Enrollment cancelled.");
                            await ShowStatusAndClose("This user already has an RFID card enrolled. Deactivate it before trying a new card");
                            return;
                        }
                    }
                }

                // Covers both the first call and the replacement retry.
                if (enrollResponse.Code == 1)
                {
                    await HandleSuccessfulEnrollment(username, uniqueUserId, password, userInfoAPIResponse);
                }
                else
                {
                    await ShowStatusAndClose("RFID Enrollment failed, please try again later.");
                }
            }
            catch (Exception ex)
            {
                // Any exception here, including one from reading Code on a null enrollResponse, is
                // logged and shown for 5 seconds before the window closes.
                logger.Warn($"UserVerifyEnroll EnrollRfid exception - {ex}");
                await ShowStatusAndClose("Something went wrong, please try again later.");
            }
        }

        private async Task HandleSuccessfulEnrollment(string username, string uniqueUserId, string password, dynamic userInfoAPIResponse)
        {
            // The vault save runs first and swallows its own errors, so a failed save does not
            // stop the steps below.
            await SaveUserCredsToVault(username, uniqueUserId, password);
            // Stored so that SetPin_Click and RegisterDevice use the looked-up id.
            _uniqueUserId = uniqueUserId;
            ShowStatusMessage("RFID Enrolled.");
            // The response is dynamic, so this lookup is resolved at run time, and any exception
            // it raises lands in the catch block of EnrollRfid. A user who already has a PIN gets
            // the device registered and the window closed. Otherwise the PIN screen follows.
            if (userInfoAPIResponse.ResponseData.UserAuthFactors["pin"])
            {
                logger.Info("UserVerifyEnroll EnrollRfid User has pin enrolled.");
                await new DamHelper().RegisterDevice(_uniqueUserId);
                this.Close();
            }
            else
            {
                logger.Info("UserVerifyEnroll EnrollRfid User has no pin enrolled, going for pin enrollment flow.");
                ShowSetPinScreen();
            }
        }

        private async Task OnReenrollmentAuthenticated(string username, string password)
        {
            var userInfoAPIResponse = await Certify.Auth.Utils.DamServerApi.Instance.GetUserInfo(null, true, username);
            if (userInfoAPIResponse == null || userInfoAPIResponse.Code != 1)
            {
                await ShowStatusAndClose("User not found.");
                return;
            }
            // The server's id replaces any id passed to the constructor, so the PIN is enrolled
            // for the account that just authenticated.
            _uniqueUserId = userInfoAPIResponse.ResponseData.UniqueUserId;
            ShowStatusMessage("User authentication success, continue with Pin re-enrollment.");
            logger.Info("UserVerifyEnroll Password Authentication success going for pin re-enrollment.");
            await SaveUserCredsToVault(username, _uniqueUserId, password);
            ShowSetPinScreen();
        }

        private async Task ShowStatusAndClose(string message, int delayMs = 5000)
        {
            // Writes the text directly without touching _statusCts. The window closes after
            // delayMs, which is 5000 by default, and callers return right after awaiting it.
            StatusTextBlock.Text = message;
            xTapCardStatusContainer.Visibility = Visibility.Visible;
            await Task.Delay(delayMs);
            this.Close();
        }

        private static async Task SaveUserCredsToVault(string SamAccountName, string UniqueUserId, string Password)
        {
            try
            {
                using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                DateTime start = DateTime.UtcNow;
                logger.Trace($"SaveUserCredsToVault time:{start}");
                if (UniqueUserId != null && UniqueUserId != null)
                {
                    await ServerApi.SaveToVault(SamAccountName, UniqueUserId, "", Password, cancellationTokenSource.Token, appName: "Windows_DAM");
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged and nothing is rethrown, so callers go on as if the
                // save succeeded.
                logger.Warn("Exception in SaveUserCredsToVault - " + ex.Message);
            }
        }
        private void CodeBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // This regex ensures only numeric input is accepted.
            e.Handled = !Regex.IsMatch(e.Text, @"^[0-9]+$");
        }
        private void ConfirmPinBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SetPin_Click(sender, e);
            }
        }

        private async void SetPin_Click(object sender, RoutedEventArgs e)
        {
            // Same guard as Submit_Click, shared through the same flag.
            if (_isOperationInProgress) return;

            _isOperationInProgress = true;
            try
            {
                logger.Info("UserVerifyEnroll SetPin_Click User clicked on Submit button");
                ShowStatusMessage("Verifying Pin.", 15);

                string pin = NewPinBox.Password;
                string confirm = ConfirmPinBox.Password;

                if (string.IsNullOrEmpty(pin) || string.IsNullOrEmpty(confirm))
                {
                    logger.Info("UserVerifyEnroll SetPin_Click User did not fill both the pin fields.");
                    ShowStatusMessage("Both PIN fields are required.", 15);
                    return;
                }

                // Only the length is checked here, not which characters were entered.
                if (pin.Length != 6)
                {
                    logger.Info("UserVerifyEnroll SetPin_Click User did entered pin less than 6 digits.");
                    ShowStatusMessage("PIN must be exactly 6 digits.", 15);
                    return;
                }

                if (pin != confirm)
                {
                    logger.Info("UserVerifyEnroll SetPin_Click User's entered pins does not match.");
                    ShowStatusMessage("PINs do not match.", 15);
                    return;
                }
                // Enrolls the PIN against _uniqueUserId, which is either the constructor's id or
                // the one set by an earlier lookup.
                Certify.Auth.Utils.DamServerApi.EnrollIdentifierResponse enrollPinResponse = await Certify.Auth.Utils.DamServerApi.Instance.EnrollIdentifier(_uniqueUserId, pin, (int)Certify.Auth.Utils.DataModels.AuthFactorType.PIN, (int)Identifier_Enrollment_State.ACTIVE, true);

                // The null-conditional sends a null response to the failure branch.
                if (enrollPinResponse?.Code == 1)
                {
                    // Re-enrollment shows success for 5 seconds and closes without registering the
                    // device. A first enrollment registers the device and then closes.
                    if (_reEnroll)
                    {
                        logger.Info("UserVerifyEnroll: PIN re-enrollment success.");
                        ShowStatusMessage("PIN re-enrollment successful.", 15);
                        await Task.Delay(TimeSpan.FromSeconds(5));
                        this.Close();
                    }
                    else
                    {
                        logger.Info("UserVerifyEnroll: PIN set successfully. Assigning device...");
                        ShowStatusMessage("PIN set successfully.", 15);
                        await new DamHelper().RegisterDevice(_uniqueUserId);
                        this.Close();

                    }
                }
                else
                {
                    logger.Warn("UserVerifyEnroll SetPin_Click ManageUserPin call failed reason - " + enrollPinResponse?.Error);
                    // Both PIN boxes are cleared so the user starts over, and the server's error
                    // text becomes the status.
                    NewPinBox.Password = "";
                    ConfirmPinBox.Password = "";
                    ShowStatusMessage(enrollPinResponse?.Error, 15);
                }
            }
            finally
            {
                _isOperationInProgress = false;
            }
        }

        private void NumericTextBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            e.Handled = !IsTextNumeric(e.Text);
        }

        private bool IsTextNumeric(string text)
        {
            // Text typed one character at a time passes for digits and fails for letters.
            // int.TryParse also accepts a sign or whitespace in longer text such as "+12".
            return int.TryParse(text, out _);
        }


        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            logger.Info("UserVerifyEnroll Password Authentication User Clicked on Close X Button.");
            this.Close();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            logger.Info("UserVerifyEnroll Password Authentication User Clicked on Minimize -- Button.");
            this.WindowState = WindowState.Minimized;
        }

        private void LoadCompanyLogo()
        {
            try
            {
                bool loadDefaultLogo = false;
                // A missing logo.bin in the data folder is the only case that selects the bundled
                // default image.
                string logoPath = Path.Combine(Files.CreateAndGetDataFolder(), "logo.bin");

                if (!File.Exists(logoPath))
                {
                    loadDefaultLogo = true;
                }
                else
                {
                    logger.Trace($"UserVerifyEnroll LoadCompanyLogo loading logo");
                    var  logobytes = File.ReadAllBytes(logoPath);
                    // Window_Loaded calls this on the UI thread, so both Invoke calls run inline.
                    // The decode is limited to 200 by 200 pixels.
                    this.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            var bi = new BitmapImage { DecodePixelHeight = 200, DecodePixelWidth = 200 };
                            bi.BeginInit();
                            bi.StreamSource = new MemoryStream(logobytes);
                            bi.EndInit();
                            this.Dispatcher.Invoke(() =>
                            {
                                imgCompanyLogo.Source = bi;
                            });
                        }
                        catch (Exception ex)
                        {
                            logger.Warn("UserVerifyEnroll LoadCompanyLogo dispatcher exception, " + ex.Message);
                        }
                    });
                }

                // Read or decode errors on logo.bin above are only logged and leave the image
                // empty; they do not select the default.
                if (loadDefaultLogo)
                {
                    logger.Trace($"UserVerifyEnroll LoadCompanyLogo company icon is null or empty, so loading default company icon.");
                    // load the default logo
                    var uriPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\Resources\\MibeRen.DefaultLogo.png";
                    var uri = new Uri(uriPath, UriKind.Absolute);
                    imgCompanyLogo.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            imgCompanyLogo.Source = new BitmapImage(uri);
                        }
                        catch (Exception ex)
                        {
                            logger.Warn("UserVerifyEnroll LoadCompanyLogo exception on loading default icon in modern UI, " + ex.Message);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                logger.Warn("UserVerifyEnroll LoadCompanyLogo exception, " + ex.Message);
            }
        }
        /// <summary>
        /// The masked and plaintext boxes are synced only when toggling, so Submit reads whichever
        /// box is visible.
        /// </summary>
        private void TogglePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isPasswordVisible)
            {
                // Switch back to masked view
                PasswordBox.Password = PasswordTextBox.Text;
                PasswordTextBox.Visibility = Visibility.Collapsed;
                PasswordBox.Visibility = Visibility.Visible;
                EyeIcon.Icon = FontAwesomeIcon.Eye;
            }
            else
            {
                // Show plaintext
                PasswordTextBox.Text = PasswordBox.Password;
                PasswordBox.Visibility = Visibility.Collapsed;
                PasswordTextBox.Visibility = Visibility.Visible;
                EyeIcon.Icon = FontAwesomeIcon.EyeSlash;
            }

            // The flag flips after the copy, so each branch above acts on the view that was
            // showing when the button was clicked.
            _isPasswordVisible = !_isPasswordVisible;
        }

        private async void ShowStatusMessage(string message, int clearAfterSeconds = 15)
        {
            // Cancel any existing status clearing
            _statusCts?.Cancel();
            // Each call gets a fresh token. For example, message A is shown with 15 s, and message
            // B arrives 10 s later: A's delay is cancelled, so B stays up until 25 s instead of
            // being cleared at 15 s.
            _statusCts = new CancellationTokenSource();

            StatusTextBlock.Text = message;
            // An empty message hides the box at once and schedules no clear.
            xTapCardStatusContainer.Visibility = (message == "") ? Visibility.Collapsed : Visibility.Visible;

            if(message != "")
            {
                try
                {
                    // Throws TaskCanceledException when a newer message cancels this token, which
                    // skips the clear below.
                    await Task.Delay(TimeSpan.FromSeconds(clearAfterSeconds), _statusCts.Token);
                    StatusTextBlock.Text = string.Empty;
                    xTapCardStatusContainer.Visibility = Visibility.Collapsed;
                }
                catch (TaskCanceledException)
                {
                    // Do nothing, task was cancelled because a new message came in
                }
            }
        }

        private void InitializeIdleTimer()
        {
            _idleTimer = new DispatcherTimer
            {
                Interval = new TimeSpan(0, 0, _inactivityTime)
            };

            _idleTimer.Tick += IdleTimer_Tick;
            logger.Info("UserVerifyEnroll IdleTimer_Tick Inactivity started on Password Screen.");
            _idleTimer.Start();
            // However the window closes, its timer stops with it.
            this.Closed += (s, e) => _idleTimer.Stop();

            // Reset timer on user interaction
            this.PreviewMouseMove += ResetIdleTimer;
            // Preview events tunnel down from the window, so input aimed at any child control
            // restarts the countdown before the control sees it.
            this.PreviewKeyDown += ResetIdleTimer;
            this.PreviewMouseDown += ResetIdleTimer;
            this.PreviewTouchDown += ResetIdleTimer;
        }

        private void ResetIdleTimer(object sender, EventArgs e)
        {
            // Stop followed by Start restarts the full interval from now.
            _idleTimer.Stop();
            _idleTimer.Start();
        }

        private void IdleTimer_Tick(object sender, EventArgs e)
        {
            // The timer keeps running while ticks are skipped, so the first tick after a request
            // ends can close the window.
            if (_isOperationInProgress)
            {
                logger.Trace("IdleTimer_Tick skipped because operation is in progress.");
                return;
            }

            logger.Info("UserVerifyEnroll IdleTimer_Tick Inactivity timer condition met closing the Password Screen.");
            // Stopped before Close, and the Closed handler stops it again.
            _idleTimer.Stop();

            this.Close();
        }
        private void ShowVerifyScreen()
        {
            VerifyGrid.Visibility = Visibility.Visible;
            SetPinGrid.Visibility = Visibility.Collapsed;
        }

        private void ShowSetPinScreen()
        {
            VerifyGrid.Visibility = Visibility.Collapsed;
            SetPinGrid.Visibility = Visibility.Visible;
            // Once the PIN screen shows, this label reads "Pin Re-Enrollment" in every mode.
            notEnrolledText.Text = "Pin Re-Enrollment";
        }
    }
}
