/*
 * Part of the main window's code: it handles logout, the unread-notifications badge, update checks
 * and the shutdown before an update, reactions to network changes, and the sync-status badge. The
 * members share window state: the tracking flag with its tracker and ping timer, the API client,
 * the set of displayed message ids, the offline-alert flag and the unread count. Network events
 * reset the API's HTTP client and then ping through the UI dispatcher when tracking is on, and the
 * sync badge raises one toast per offline/online change. PrepareForUpdate sets the static
 * IsUpdating flag, stops work and then closes the window.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.Controls.Shapes;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Avalonia.Input;
using Avalonia.Styling;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using desktop.Services;
using System.Threading.Tasks;

namespace desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static, so it can be read without a window instance; it starts false and
        /// PrepareForUpdate sets it to true before the window closes.
        /// </summary>
        public static bool IsUpdating { get; set; } = false;

        /// <summary>
        /// Seven fixed strings, each already wrapped in escaped double quotes so it can be shown as
        /// it stands.
        /// </summary>
        private static readonly string[] MotivationalQuotes = {
            "\"The secret of getting ahead is getting started.\" - Mark Twain",
            "\"Small daily improvements over time lead to stunning results.\"",
            "\"Quality is not an act, it is a habit.\" - Aristotle",
            "\"Opportunities don't happen, you create them.\" - Chris Grosser",
            "\"Your focus determines your reality. Make today count!\"",
            "\"Success is the sum of small efforts repeated day in and day out.\"",
            "\"Believe you can and you're halfway there.\" - Theodore Roosevelt"
        };

        /// <summary>
        /// Clears the stored credentials and persists the empty values with Save(). It stops the
        /// tracker and ping timer only while tracking is on, drops the API token, and returns the
        /// window to its login state.
        /// </summary>
        private void BtnLogout_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.SavedEmail = "";
            Properties.Settings.Default.SavedPassword = "";
            Properties.Settings.Default.Save();
            // The tracking flag is cleared together with the stops, so the network handlers below
            // no longer start pings after logout.
            if (_isTracking) { _tracker.Stop(); _pingTimer.Stop(); _isTracking = false; }
            _api.SetToken(null);
            
            // Clear duplicate message tracking on logout
            lock (_displayedMessageIds)
            {
                // The set is locked because other code may reach it from another thread; clearing
                // it lets messages seen in one session show again after the next login.
                _displayedMessageIds.Clear();
            }
            
            // Hides every signed-in control, including the badge, so no old count stays visible on
            // the login panel.
            LoginPanel.IsVisible = true; TrackingPanel.IsVisible = false; btnLogout.IsVisible = false; btnNotifications.IsVisible = false; badgeNotifications.IsVisible = false; lblUserPanel.IsVisible = false;
            txtPassword.Text = ""; lblError.Text = ""; btnLogin.IsEnabled = true;
            
            Console.WriteLine("Logged out successfully");
        }

        /// <summary>
        /// Stores the count at once on the calling thread and posts the visual change to the UI
        /// thread, so it can be called from any thread. Example: 150 shows "99+", 7 shows "7", and
        /// 0 or a negative number hides the badge.
        /// </summary>
        public void UpdateNotificationBadge(int count)
        {
            _unreadNotificationsCount = count;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (count > 0)
                {
                    badgeNotifications.IsVisible = true;
                    // The lambda uses the count parameter rather than the field, so each post
                    // shows the value it was given.
                    txtNotificationsCount.Text = count > 99 ? "99+" : count.ToString();
                }
                else
                {
                    badgeNotifications.IsVisible = false;
                }
            });
        }

        /// <summary>
        /// An async void event handler, so every exception is caught and logged here; an uncaught
        /// one could not reach the caller.
        /// </summary>
        private async void BtnNotifications_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var notificationsWindow = new NotificationsWindow(_api);
                // While the dialog is open, each count the window reports goes straight to the
                // badge.
                notificationsWindow.UnreadCountUpdated += (count) =>
                {
                    UpdateNotificationBadge(count);
                };
                await notificationsWindow.ShowDialog(this);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[NOTIFICATIONS WINDOW ERROR] " + ex.Message);
            }
        }

        /// <summary>
        /// Order matters. IsUpdating is set first so it is already true when Close() runs at the
        /// end. The timers and tracker are stopped before closing so no ping starts
        /// during shutdown.
        /// </summary>
        public void PrepareForUpdate()
        {
            IsUpdating = true;
            _pingTimer.Stop();
            _tracker.Stop();
            if (_trayIcon != null)
            {
                _trayIcon.IsVisible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }
            Close();
        }

        /// <summary>
        /// Handles three outcomes. A newer version opens the update dialog whether or not the user
        /// asked; an up-to-date result or a null result (no answer) shows a message only on a
        /// manual check; background checks log to the console and stay silent.
        /// </summary>
        private async Task CheckForUpdatesAsync(bool isManualCheck = false)
        {
            try
            {
                if (isManualCheck)
                {
                    // The toast is posted and not awaited, so the server call starts without
                    // waiting for the toast.
                    Dispatcher.UIThread.Post(() =>
                    {
                        var toast = new GreetingNotificationWindow(
                            "CHECKING FOR UPDATES",
                            "Checking Latest Version",
                            "Contacting server to verify application version...",
                            "network_info"
                        );
                        toast.ShowToast(3);
                    });
                }

                var updateService = new UpdateService();
                var updateInfo = await updateService.CheckForUpdatesAsync();

                if (updateInfo != null && updateInfo.UpdateAvailable)
                {
                    Console.WriteLine($"Update available: {updateInfo.Version}");
                    // Awaiting InvokeAsync holds this method until the update dialog on the UI
                    // thread is closed.
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        var updateWindow = new UpdateWindow(updateInfo);
                        await updateWindow.ShowDialog(this);
                    });
                }
                else if (updateInfo != null && !updateInfo.UpdateAvailable)
                {
                    Console.WriteLine("Application is up to date");
                    if (isManualCheck)
                    {
                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            var msgWindow = new MessageWindow(
                                "App Is Up To Date",
                                $"You are running the latest version of VelsaBex Tracker (v{Configuration.AppConfig.Instance.AppVersion}). No update is required at this time.",
                                "info"
                            );
                            await msgWindow.ShowDialog(this);
                        });
                    }
                }
                else
                {
                    Console.WriteLine("Could not check for updates");
                    if (isManualCheck)
                    {
                        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            var msgWindow = new MessageWindow(
                                "Update Check Failed",
                                "Unable to connect to update server. Please check your internet connection and try again.",
                                "info"
                            );
                            await msgWindow.ShowDialog(this);
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception is also shown to the user only on a manual check.
                Console.WriteLine($"Update check failed: {ex.Message}");
                if (isManualCheck)
                {
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        var msgWindow = new MessageWindow(
                            "Update Check Error",
                            $"An error occurred while checking for updates: {ex.Message}",
                            "info"
                        );
                        await msgWindow.ShowDialog(this);
                    });
                }
            }
        }

        /// <summary>
        /// Recreates the HTTP client before any request, so the ping runs on a client built after
        /// the address change.
        /// </summary>
        private void OnNetworkChanged(object sender, EventArgs e)
        {
            Console.WriteLine("[NETWORK] Network address change detected (Internet switch/reconnect). Recreating HTTP client & triggering sync...");
            _api?.ResetHttpClient();

            if (_isTracking)
            {
                // Not awaited: the ping is queued on the UI thread and the handler returns at
                // once.
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await PingAsync();
                });
            }
        }

        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            Console.WriteLine($"[NETWORK] Network availability changed: IsAvailable={e.IsAvailable}");
            // The client is reset even when the network went away; a ping runs only when it is
            // available again and tracking is on.
            _api?.ResetHttpClient();

            if (e.IsAvailable && _isTracking)
            {
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await PingAsync();
                });
            }
        }

        /// <summary>
        /// Sets the badge text, colours and tooltip for the online or offline state, with
        /// customMessage replacing the default text. Everything runs on the UI thread, which is
        /// also where _isOfflineAlertShown is read and set.
        /// </summary>
        private void UpdateSyncBadgeStatus(bool isOnline, string customMessage = null)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // If any of the three controls is still null, the call does nothing and the
                    // flag stays as it is.
                    if (lblSyncStatus != null && SyncDot != null && SyncBadgeBorder != null)
                    {
                        if (isOnline)
                        {
                            lblSyncStatus.Text = customMessage ?? "Perfectly Syncing";
                            lblSyncStatus.Foreground = Avalonia.Media.Brushes.MediumSeaGreen;
                            SyncDot.Fill = Avalonia.Media.Brushes.MediumSeaGreen;
                            SyncBadgeBorder.Background = Avalonia.Media.Brush.Parse("#F8FAFC");
                            SyncBadgeBorder.BorderBrush = Avalonia.Media.Brush.Parse("#E2E8F0");
                            
                            ToolTip.SetTip(SyncBadgeBorder, "Connected to server. Activity synced.");

                            // Only show Back Online alert if we previously displayed an offline state alert
                            if (_isOfflineAlertShown)
                            {
                                _isOfflineAlertShown = false;
                                var backOnlineAlert = new GreetingNotificationWindow(
                                    "NETWORK RESTORED",
                                    "Back Online!",
                                    "Reconnected to VelsaBex Smart Web. Synced offline records.",
                                    "network_success"
                                );
                                backOnlineAlert.ShowToast(5);
                            }
                        }
                        else
                        {
                            lblSyncStatus.Text = customMessage ?? "Offline (Saving Locally)";
                            lblSyncStatus.Foreground = Avalonia.Media.Brushes.DarkOrange;
                            SyncDot.Fill = Avalonia.Media.Brushes.DarkOrange;
                            SyncBadgeBorder.Background = Avalonia.Media.Brush.Parse("#FFFBEB");
                            SyncBadgeBorder.BorderBrush = Avalonia.Media.Brush.Parse("#FDE68A");
                            
                            ToolTip.SetTip(SyncBadgeBorder, "Network disconnected or switching. All tracking data saved locally & auto-retried.");

                            // Only show offline alert once to prevent spamming
                            if (!_isOfflineAlertShown)
                            {
                                _isOfflineAlertShown = true;
                                var networkAlert = new GreetingNotificationWindow(
                                    "NETWORK ALERT",
                                    "Unable to reach VelsaBex Smart Web",
                                    "Network issue detected. Your work is safely saved offline and will auto-sync.",
                                    "network_error"
                                );
                                networkAlert.ShowToast(7);
                            }
                        }
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Delegates to UpdatePerformanceUI and adds no work of its own.
        /// </summary>
        private void RefreshPerformanceUI()
        {
            UpdatePerformanceUI();
        }
    }
}
