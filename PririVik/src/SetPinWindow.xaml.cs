/*
 * Collects a new six-digit PIN twice for one user, enrolls it on the server as an active PIN
 * identifier and, on success, registers the device for that user before closing. The window binds
 * to the shared CounterState and shows a logo read from the data folder or a bundled default, plus
 * the assembly version. A flag is set for the whole of a submit; it blocks a second, overlapping
 * submit and stops the inactivity timer from closing the window in the middle of a request. The
 * inactivity timer starts on load, restarts on every mouse, key or touch input, and closes the
 * window when a full interval passes with no input.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NLog;
using System.Windows.Media.Imaging;
using Certify.Auth.Utils;
using Certify.Auth.Utils.DataModels;
using System.Windows.Threading;
using static Certify.Auth.Utils.DamServerApi;

namespace PririVik
{
    public partial class SetPinWindow : Window
    {
        /// <summary>
        /// Shared by all instances; messages carry the "setpinwnd" logger name.
        /// </summary>
        private static Logger logger = LogManager.GetLogger("setpinwnd");
        /// <summary>
        /// Passed unchanged to both the enrollment call and the device registration.
        /// </summary>
        private string _uniqueUserId;
        private TimeSpan _idleTime = TimeSpan.FromSeconds(0);
        /// <summary>
        /// Created in Window_Loaded, so it is null until the window has loaded.
        /// </summary>
        private DispatcherTimer _idleTimer;
        /// <summary>
        /// True from the start of a submit until its finally block; SetPin_Click reads it to drop
        /// re-entry and IdleTimer_Tick reads it to skip closing.
        /// </summary>
        private bool _isOperationInProgress = false;

        /// <summary>
        /// idleTime is in seconds, so 60 gives a one-minute inactivity interval; the timer itself
        /// only starts when the window loads.
        /// </summary>
        public SetPinWindow(string uniqueUserId, int idleTime)
        {
            logger.Info("SetPinWindow Enter.");
            _uniqueUserId = uniqueUserId;
            InitializeComponent();
            // Bindings in this window resolve against the shared CounterState singleton rather
            // than a per-window object.
            this.DataContext = CounterState.Instance;
            xVersion.Text = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            _idleTime = TimeSpan.FromSeconds(idleTime);
        }

        private void NumericTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled discards the typed text, so only text that parses as an
            // int reaches the box: a digit passes, while a letter or a lone "-" does not.
            e.Handled = !IsTextNumeric(e.Text);
        }

        private bool IsTextNumeric(string text)
        {
            // int.TryParse accepts any integer string, such as "-1", when it arrives as one
            // composition, so this tests for parsable integers rather than strictly for digits.
            return int.TryParse(text, out _);
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The logo loads before the timer starts; LoadCompanyLogo logs its own failures, so
            // they do not stop the timer from starting.
            LoadCompanyLogo();

            // Initialize and start idle timer
            InitializeIdleTimer();
        }

        private void ConfirmPinBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Lets Enter in the confirmation box submit in the same way as the button; repeated
            // Enter presses during a pending request return at once because of the re-entry flag.
            if (e.Key == Key.Enter)
            {
                SetPin_Click(sender, e);
            }
        }

        /// <summary>
        /// The validation runs synchronously, then the enrollment and device registration are
        /// awaited on the UI thread, and the status text is updated between the steps.
        /// </summary>
        private async void SetPin_Click(object sender, RoutedEventArgs e)
        {
            // A second click or Enter while the previous request is still awaiting returns here
            // instead of enrolling twice.
            if (_isOperationInProgress) return;
            _isOperationInProgress = true;

            try
            {
                logger.Info($"SetPinWindow SetPin_Click User clicked on Submit button");
                // Shown at once; each early return below replaces it with the reason.
                StatusTextBlock.Text = "Verifying Pin.";
                string newPin = NewPinBox.Password;
                string confirmPin = ConfirmPinBox.Password;

                // The checks run in the order empty, length, match, so "12345" with an empty
                // confirmation shows the empty-field message, not the length message.
                if (string.IsNullOrEmpty(newPin) || string.IsNullOrEmpty(confirmPin))
                {
                    logger.Info($"SetPinWindow SetPin_Click User did not fill both the pin fields.");
                    StatusTextBlock.Text = "Both PIN fields are required.";
                    return;
                }

                // Only the new PIN's length is checked; the equality test that follows forces the
                // confirmation to the same length. For example, "12345" fails here, and "123456"
                // confirmed as "123456" passes both tests.
                if (newPin.Length != 6)
                {
                    logger.Info($"SetPinWindow SetPin_Click User did entered pin less than 6 digits.");
                    StatusTextBlock.Text = "PIN must be exactly 6 digits.";
                    return;
                }

                if (newPin != confirmPin)
                {
                    logger.Info($"SetPinWindow SetPin_Click User's entered pins does not match.");
                    StatusTextBlock.Text = "PINs do not match.";
                    return;
                }

                // Call the EnrollIdentifier API endpoint
                var enrollResponse = await DamServerApi.Instance.EnrollIdentifier(
                    _uniqueUserId,   // The unique user ID
                    newPin,          // New 6-digit PIN
                    (int)AuthFactorType.PIN,
                    (int)Identifier_Enrollment_State.ACTIVE,
                    true
                );

                // A null response fails this test and takes the failure branch, as does any code
                // other than 1.
                if (enrollResponse?.Code == 1)
                {
                    logger.Info($"SetPinWindow SetPin_Click User's pin set successfully. Going to assign Device.");
                    StatusTextBlock.Text = "PIN set successfully.";
                    // The device is registered only after a successful enrollment and before the
                    // window closes; the flag stays set the whole time, so the idle timer cannot
                    // close the window while this runs.
                    await new DamHelper().RegisterDevice(_uniqueUserId);
                    this.Close();
                }
                else
                {
                    logger.Warn($"SetPinWindow SetPin_Click ManageUserPin call failed reason - {enrollResponse?.Error}");
                    // Both boxes are cleared so the user enters the PIN again from scratch; the
                    // server's error text replaces the status, and a null response leaves it
                    // blank.
                    NewPinBox.Password = "";
                    ConfirmPinBox.Password = "";
                    StatusTextBlock.Text = enrollResponse?.Error;
                }
            }
            finally
            {
                // Runs on every exit path, including the validation returns, so a failed attempt
                // never leaves the window locked against another submit.
                _isOperationInProgress = false;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Handle the Cancel button logic
            logger.Info($"SetPinWindow Cancel_Click User clicked on Cancel button, closing window.");
            // Closing also stops the idle timer through the Closed handler added in
            // InitializeIdleTimer.
            StatusTextBlock.Text = "Operation canceled.";
            this.Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            logger.Info($"SetPinWindow CloseButton_Click User clicked on Close X button, closing window.");
            this.Close();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            logger.Info($"SetPinWindow MinimizeButton_Click User clicked on minimize -- button, closing window.");
            this.WindowState = WindowState.Minimized;
        }
        /// <summary>
        /// Shows the cached logo from the data folder when the file exists, otherwise the bundled
        /// default image beside the executable; errors at any step are logged and leave the image
        /// unchanged.
        /// </summary>
        private void LoadCompanyLogo()
        {
            try
            {
                bool defaultLogo = false;
                if (!File.Exists(Files.CreateAndGetDataFolder() + "\\logo.bin"))
                {
                    defaultLogo = true;
                }
                else
                {
                    logger.Trace($"LoadCompanyLogo loading logo");
                    byte[] logobytes = File.ReadAllBytes(Files.CreateAndGetDataFolder() + "\\logo.bin");

                    // Called from Window_Loaded on the UI thread, so Invoke runs the lambda at
                    // once; its own catch keeps a decode failure from reaching the outer handler.
                    this.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            var bi = new BitmapImage();
                            bi.DecodePixelHeight = 200;
                            bi.DecodePixelWidth = 200;
                            bi.BeginInit();
                            // The stream wraps the bytes read above, and EndInit decodes them.
                            bi.StreamSource = new MemoryStream(logobytes);
                            bi.EndInit();
                            Dispatcher.Invoke(() =>
                            {
                                imgCompanyLogo.Source = bi;
                            });
                        }
                        catch (Exception ex)
                        {
                            logger.Warn($"LoadCompanyLogo dispatcher exception, {ex.Message}");
                        }
                    });
                }

                // Check if the company icon is null or empty
                if (defaultLogo)
                {
                    logger.Trace($"LoadCompanyLogo company icon is null or empty, so loading default company icon.");
                    // Set default company icon
                    string executableLocation = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // The path is built from the executable's folder, so the Resources folder must
                    // sit beside the executable.
                    var uri = new Uri(executableLocation + "\\Resources\\MibeRen.DefaultLogo.png", UriKind.Absolute);
                    imgCompanyLogo.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            imgCompanyLogo.Source = new BitmapImage(uri);
                        }
                        catch (Exception ex)
                        {
                            logger.Warn($"LoadCompanyLogo exception on loading default icon in modern UI, {ex.Message}");
                        }
                    });
                    return;
                }

            }
            catch (Exception ex)
            {
                logger.Warn($"LoadCompanyLogo exception, {ex.Message}");
            }
        }

        /// <summary>
        /// Wires up the one inactivity timer: a Tick handler, a stop when the window closes, and
        /// four preview input events that restart it.
        /// </summary>
        private void InitializeIdleTimer()
        {
            _idleTimer = new DispatcherTimer
            {
                Interval = _idleTime // Timer duration based on idle time
            };

            // Tick fires after each full interval with no input, and IdleTimer_Tick then decides
            // whether to close.
            _idleTimer.Tick += IdleTimer_Tick;
            _idleTimer.Start();
            // However the window closes, its timer stops with it.
            this.Closed += (s, e) => _idleTimer.Stop();

            logger.Info("Setpinwindow InitializeIdleTimer Inactivity timer started on pin Screen.");

            // Subscribe to user interaction events
            this.PreviewMouseMove += ResetIdleTimer;
            // Preview events tunnel, so the window sees input before any child control handles it,
            // and typing in the PIN boxes counts as activity too.
            this.PreviewKeyDown += ResetIdleTimer;
            this.PreviewMouseDown += ResetIdleTimer;
            this.PreviewTouchDown += ResetIdleTimer;
        }

        /// <summary>
        /// Stop followed by Start restarts the countdown from the full interval: with 60 s,
        /// movement at 50 s moves the close to 110 s.
        /// </summary>
        private void ResetIdleTimer(object sender, EventArgs e)
        {
            // Reset timer on any user interaction
            _idleTimer.Stop();
            _idleTimer.Start();
        }

        private void IdleTimer_Tick(object sender, EventArgs e)
        {
            // During a submit the tick is ignored but the timer keeps running, so it checks again
            // one interval later.
            if (_isOperationInProgress)
            {
                logger.Info("IdleTimer_Tick skipped because operation is in progress.");
                return;
            }
            // Perform the logout operation
            logger.Info("Setpinwindow IdleTimer_Tick Inactivity timer condition met closing pin Screen.");
            _idleTimer.Stop();
            this.Close();
        }



    }
}
