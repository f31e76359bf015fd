/*
 * Runs the main device-management window. On load, Init sets up the lifecycle manager and
 * configuration, then starts the USB watcher, the RFID login task and the command-queue processor.
 * It then queues a device listing and starts an hourly battery report. Window_ContentRendered
 * waits until Init has finished, then swaps the loading view for the main view and fills in the
 * welcome text, version and logo. Tap-card status messages from the event aggregator are shown and
 * cleared 15 s after the latest one, and the help popup, log upload and PIN re-enrollment buttons
 * belong to the same window.
 */
using Auth.Services;
using Certify.Auth.Utils;
using static Certify.Auth.Utils.DamServerApi;
using Certify.Auth.Utils.DataModels;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using static PririVik.DamHelper;

namespace PririVik
{
    /// <summary>
    /// An empty subclass of BaseBindables, used only as the window's DataContext.
    /// </summary>
    public class MainWindowBindingContext : BaseBindables
    {

    }

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Token for the pending status clear; replaced on every message so only the latest clear
        /// can run.
        /// </summary>
        private CancellationTokenSource _statusClearTokenSource;
        private UsbDeviceWatcher usbWatcher;
        /// <summary>
        /// Kept in a field so the hourly battery timer stays referenced while the window lives.
        /// </summary>
        private Timer _updateBatteryApiTimer;
        private AdvConfiguration AdvConfig { get; set; }
        /// <summary>
        /// Set in Init's finally block, so it becomes true even when initialization throws;
        /// Window_ContentRendered waits on it.
        /// </summary>
        private bool IsConfigLoaded { get; set; }
        private readonly Logger log = LogManager.GetLogger("dam-mainwnd");
        public MainWindowBindingContext BindingContext { get; } = new MainWindowBindingContext();

        public MainWindow()
        {
            log.Trace($"MainWindow enter");
            this.DataContext = BindingContext;
            InitializeComponent();
            // The device count binds directly to the CounterState singleton because the window's
            // DataContext is the empty binding context.
            xDeviceCount.SetBinding(TextBlock.TextProperty, new Binding(nameof(CounterState.ConnectedDeviceCount)) { Source = CounterState.Instance });
            log.Trace($"MainWindow exit");
        }

        private async Task Init()
        {
            try
            {
                // Init returns to Window_Loaded at this first await, so the loaded handler
                // finishes before any initialization runs.
                await Task.Delay(100);
                LifeCycleManager.Initialize(allowSessions: false, isDam: true);
                // If anything above throws, AdvConfig stays null, which is why later readers use
                // the null-conditional operator.
                AdvConfig = LifeCycleManager.GetAdvConfig(false);
                // PIN re-enrollment is offered only when the configuration turns on PIN
                // management.
                if (AdvConfig.ManagePin)
                {
                    PinReEnrollmentGrid.Visibility = Visibility.Visible;
                }
                StartUsbWatcher();
                RfidCancellationTokenSource = new CancellationTokenSource();
                new RFIDHelper().LoginRfidTask(RfidCancellationTokenSource.Token);

                // HandleTapCardStatus marshals to the UI thread itself, so messages may be
                // published from any thread.
                EventAggregator.Subscribe<TapCardStatusMessage>(HandleTapCardStatus);

                // The queue processor is started before RefreshDevices enqueues its first command.
                new DamHelper().StartQueueProcessor();

                RefreshDevices();
            }
            catch (Exception ex)
            {
                log.Trace($"Exception on Init, {ex.Message}");
            }
            finally
            {
                IsConfigLoaded = true;
            }
        }

        /// <summary>
        /// Init is started but not awaited; IsConfigLoaded signals when it is done.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Init();
            log.Trace($"Window_Loaded exit");
        }

        private async void Window_ContentRendered(object sender, EventArgs e)
        {
            log.Trace($"Window_ContentRendered enter");

            // Polls every 500 ms: if Init finishes 1.2 s after this loop starts, the main view
            // appears on the wake-up at about 1.5 s.
            while (!IsConfigLoaded)
            {
                await Task.Delay(500);
            }

            try
            {
                xLoadingGrid.Visibility = Visibility.Collapsed;
                xMainGrid.Visibility = Visibility.Visible;
                // If Init failed, AdvConfig is null and the welcome text stays empty.
                xWelcomeText.Text = AdvConfig?.DamWelcomeMessage;
                xVersion.Text = $"{CertifyAuthSettings.AppVersion}";

                //     Load company logo
                LoadCompanyLogo(ImageMainWndLogo);
            }
            catch (Exception ex)
            {
                log.Warn($"Exception in Window_ContentRendered {ex.Message}");
            }

            log.Trace($"Window_ContentRendered exit");
        }

        /// <summary>
        /// Waits 15 s, then hides the status container and sets the text, unless the token is
        /// cancelled first; the cancellation exception from Task.Delay is swallowed.
        /// </summary>
        public async void ChangeTextAfterDelay(string text, CancellationToken token)
        {
            try
            {
                await Task.Delay(15000, token);

                if (!token.IsCancellationRequested)
                {
                    // Delay the text change

                    this.Dispatcher.Invoke(() =>
                    {
                        xTapCardStatusContainer.Visibility = Visibility.Collapsed;
                        xTapCardStatus.Text = text;
                    });
                }
            }
            catch (TaskCanceledException)
            {

            }
        }

        private void StartUsbWatcher()
        {
            usbWatcher = new UsbDeviceWatcher();
            usbWatcher.Start();
        }

        /// <summary>
        /// Enqueues a priority-1 "list" command for the queue processor and starts the battery
        /// timer; Init calls it once.
        /// </summary>
        private async void RefreshDevices()
        {
            var queueItem = new CommandItem();
            queueItem.Operation = "list";
            queueItem.Priority = 1;

            DamHelper.commandQueue.Enqueue(queueItem);

            // System.Threading.Timer fires on a thread-pool thread, first at once (due time zero)
            // and then every hour.
            _updateBatteryApiTimer = new Timer(async _ => await CallUpdateBatteryApiAsync(), null, TimeSpan.Zero, TimeSpan.FromHours(1));
        }

        protected override void OnClosed(EventArgs e)
        {
            usbWatcher?.Dispose();
            base.OnClosed(e);
        }

        private void HandleTapCardStatus(TapCardStatusMessage message)
        {
            this.Dispatcher.Invoke(() =>
            {
                // An empty status hides the container; any other text shows it.
                xTapCardStatusContainer.Visibility = (message.StatusText != "" ? Visibility.Visible : Visibility.Collapsed);
                xTapCardStatus.Text = message.StatusText;
            });

            // Cancelling the previous clear keeps a message up for 15 s after the latest message,
            // not the first: messages at 0 s and 10 s keep the text up until 25 s.
            _statusClearTokenSource?.Cancel();
            _statusClearTokenSource = new CancellationTokenSource();
            ChangeTextAfterDelay("", _statusClearTokenSource.Token);
        }



        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            log.Info("User clicked help button on main window");

            // The logo is read from disk again on every click, even when the click hides the
            // popup.
            LoadCompanyLogo(ImageHelpWndLogo);

            // The same button opens and closes the popup.
            helpPopup.Visibility = helpPopup.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

            txtAppVersion.Text = $"{CertifyAuthSettings.AppVersion}";

            // The DAM-specific help message is shown when it is non-empty; otherwise the general
            // help-desk information is shown, which may itself be null.
            txtHelpDesk.Text = !string.IsNullOrEmpty(AdvConfig?.DamHelpMessage)
            ? AdvConfig?.DamHelpMessage
            : AdvConfig?.HelpDeskInformation;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            log.Info("User clicked close button on main window");
            Close();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            log.Info("User clicked minimize button on main window");
            this.WindowState = WindowState.Minimized;
        }

        private void CloseHelpButton_Click(object sender, RoutedEventArgs e)
        {
            log.Info("User clicked close button on help page");
            Dispatcher.Invoke(() => helpPopup.Visibility = Visibility.Collapsed, DispatcherPriority.Input);
        }

        /// <summary>
        /// With no cached logo file the method returns and the control keeps its current image.
        /// </summary>
        private void LoadCompanyLogo(Image imageControl)
        {
            try
            {
                if (!File.Exists(Files.CreateAndGetDataFolder() + "\\logo.bin"))
                {
                    log.Trace($"LoadCompanyLogo logo cache file not found");
                    return;
                }

                byte[] logobytes = File.ReadAllBytes(Files.CreateAndGetDataFolder() + "\\logo.bin");

                // Decoding happens on the calling thread; only the Source assignment goes through
                // the dispatcher.
                var bi = new BitmapImage();
                bi.DecodePixelHeight = 200;
                bi.DecodePixelWidth = 200;
                bi.BeginInit();
                bi.StreamSource = new MemoryStream(logobytes);
                bi.EndInit();

                this.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        log.Trace($"LoadCompanyLogo for {imageControl.Name}");
                        imageControl.Source = bi;
                    }
                    catch (Exception ex)
                    {
                        log.Warn($"LoadCompanyLogo dispatcher exception, {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                log.Warn($"LoadCompanyLogo exception, {ex.Message}");
            }
        }

        private void Uploadlogs_Click(object sender, RoutedEventArgs e)
        {
            log.Info("User clicked upload logs button on main window");
            try
            {
                // The level is passed to UploadLogs as the string "2".
                string LogLevel = "2";
                DataServiceInterface dataService = new DataServiceInterface();
                dataService.UploadLogs(LogLevel);
                // Published through the event aggregator, so it appears in the tap-card status
                // area and clears after 15 s like any other status.
                EventAggregator.Publish(new TapCardStatusMessage("Log file has been uploaded to MibeRen."));
                log.Trace("UploadLogsButton_Click log file has been uploaded");
                Dispatcher.Invoke(() => helpPopup.Visibility = Visibility.Collapsed, DispatcherPriority.Input);
            }
            catch (Exception ex)
            {
                log.Error(ex, "Exception in UploadLogsButton_Click");
            }
        }

        private void Reenroll_Click(object sender, RoutedEventArgs e)
        {
            log.Info("MainWindow User clicked on Re enroll pin button.");

            Application.Current.Dispatcher.Invoke(() =>
            {
                var mainWindow = Application.Current.MainWindow;
                // Opened with five empty strings and true; Show is non-modal, so the main window
                // stays usable.
                var UserVerifyWindow = new UserVerifyEnroll("", "", "", "", "", true)
                {
                    Owner = mainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Topmost = true
                };
                UserVerifyWindow.Show();
            });
        }

        /// <summary>
        /// Runs on a thread-pool thread from the hourly timer and reports battery levels for the
        /// devices in DamHelper.devlistUsbenum.
        /// </summary>
        private async Task CallUpdateBatteryApiAsync()
        {


            var batteryInfoList = new List<UpdateBatteryInfo>();
            // ToList iterates a copy, so changes to the shared list during the loop do not affect
            // this pass.
            foreach (var device in DamHelper.devlistUsbenum.ToList())
            {
                batteryInfoList.Add(new UpdateBatteryInfo
                {
                    Udid = device.SerialNumber,
                    BatteryPercentage = device.BatteryPercentage,
                });
            }

            log.Info($"Main CallUpdateBatteryApiAsync count - {batteryInfoList.Count}");
            // No server call is made when no devices are listed.
            if (batteryInfoList.Count > 0)
            {
                await DamServerApi.Instance.UpdateBattery(batteryInfoList, true);
            }
        }
    }
}
