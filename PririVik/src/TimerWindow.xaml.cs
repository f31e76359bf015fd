/*
 * Counts down the seconds a user has to collect an assigned device, then waits a few more ticks
 * before closing. A one-second dispatcher timer, started on load, drives everything: each tick
 * shows the remaining count, decrements it and polls the connected device list for the given
 * serial number. When the serial number no longer appears, the device counts as picked up and the
 * next tick closes the window; IsPicked is public, so a caller can set it as well. Once the count
 * reaches zero, the text switches to an unassigned message, and the window closes after a short
 * grace period unless the device is picked up first.
 */
using System;
using System.Linq;
using NLog;
using System.Windows;
using System.Windows.Threading;
using System.Threading;

namespace PririVik
{
    public partial class TimerWindow : Window
    {
        private static readonly Logger log = LogManager.GetLogger("timerwnd");
        private readonly int PortNumber;
        /// <summary>
        /// The serial number looked up, ignoring case, in the connected device list.
        /// </summary>
        private readonly string DeviceName;
        private DispatcherTimer timer;
        /// <summary>
        /// Seconds left; starts at the inactivity value and keeps falling below zero during the
        /// grace period.
        /// </summary>
        private int RunningDuration;
        /// <summary>
        /// Grace ticks after the countdown ends; the post-decrement compares the old value, so the
        /// window closes on the fourth tick after expiry (old values 2, 1, 0, then -1).
        /// </summary>
        private int ExtraDuration = 2;
        /// <summary>
        /// Set by CheckPickupStatus when the device disappears, or by a caller; read at the start
        /// of the next tick.
        /// </summary>
        public bool IsPicked;
        /// <summary>
        /// Set once RunningDuration reaches zero or below and never cleared.
        /// </summary>
        private bool IsTimerElapsed;

        public TimerWindow(int inactivity, int port, string devicename)
        {
            InitializeComponent();
            RunningDuration = inactivity;
            PortNumber = port;
            DeviceName = devicename;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                log.Trace($"Window_Loaded enter");
                StartTimer();
            }
            catch (Exception ex)
            {
                log.Warn($"Exception on Window_Loaded, {ex.Message}");
            }
        }

        private void StartTimer()
        {
            try
            {
                log.Trace($"StartTimer enter, {RunningDuration} secs");

                // One-second ticks, so RunningDuration drops by one each second.
                timer = new DispatcherTimer
                {
                    Interval = new TimeSpan(0, 0, 1)
                };

                timer.Tick += Timer_Tick;
                timer.Start();
            }
            catch (Exception ex)
            {
                log.Trace($"Exception on StartTimer, {ex.Message}");
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Every tick rewrites all three texts first, and the elapsed branch then
                // overwrites them. With inactivity 3 the ticks show 3, 2 and 1, and the fourth
                // tick shows the unassigned text.
                xStatus.Text = "Collect your assigned device from port with the blue light.";
                xTime.Text = RunningDuration.ToString();
                xSecs.Text = "Second(s)";

                if (IsTimerElapsed)
                {
                    xStatus.Text = "Device unassigned, Tap to reassign.";
                    xTime.Text = string.Empty;
                    xSecs.Text = string.Empty;
                    if (ExtraDuration-- < 0)
                    {
                        log.Trace($"Timer_Tick user not pick the device, closing the loader after {RunningDuration} secs");
                        timer?.Stop();
                        Close();
                    }
                }

                // Checked after the elapsed branch, so a pickup detected during the grace period
                // still closes the window on the next tick.
                if (IsPicked)
                {
                    log.Trace($"Timer_Tick user picked the device, closing the loader after {RunningDuration} secs");
                    timer?.Stop();
                    Close();
                }
                else
                {
                    // Also runs during the grace period, where only IsTimerElapsed and
                    // ExtraDuration still matter.
                    RunningDuration--;

                    if (RunningDuration <= 0) // Timer elapsed, give some more time for user to pick up the device
                    {
                        IsTimerElapsed = true;
                    }

                    CheckPickupStatus();
                }
            }
            catch (Exception ex)
            {
                log.Trace($"Exception on Timer_Tick, {ex.Message}");
            }
        }

        /// <summary>
        /// Stops the timer however the window was closed, including by the Close calls in
        /// Timer_Tick.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            log.Trace($"Window_Closed closing the loader");
            timer?.Stop();
        }

        private void CheckPickupStatus()
        {
            try
            {
                // A fresh registry query on every tick, so a removal is noticed within about one
                // second plus the query time.
                var devices = new DeviceRegistry().ListFilteredPowerSyncDevices();

                // Both sides are lowercased before comparing; a device with no serial number never
                // matches.
                var FilteredDevice = devices.FirstOrDefault(d => d.SerialNumber?.ToLower() == DeviceName.ToLower());
                // Absence counts as pickup, so a device that only disconnects is treated the same
                // way.
                if (FilteredDevice == null)
                {
                    log.Info($"CheckPickupStatus device '{DeviceName}' not found in the connected devices list. User may be picked up the device.");
                    IsPicked = true;
                }
            }
            catch (Exception ex)
            {
                log.Error($"Exception in CheckPickupStatus {DeviceName}, {ex.Message}");
            }
        }
    }
}
