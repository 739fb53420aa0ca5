/*
 * Main window of a desktop time tracker: the constructor wires an API client, an activity tracker
 * whose callbacks are posted to the UI thread, a 30-second ping timer, control templates, a tray
 * icon and network-change handlers. On the first Opened event it starts an update check and, if an
 * email and password were saved, signs in automatically. PerformLogin authenticates, stores the
 * token, swaps the login panel for the tracking panel and loads the profile, projects, dashboard
 * totals, unread notifications and system messages. CheckWellness uses SafeGetBool and SafeGetInt
 * on the signed-in user to decide when to pop wellness and hydration reminders.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using System.Net.Http;
using System.Linq;
using System.Security.Cryptography;
using Avalonia.Threading;
using Newtonsoft.Json.Linq;
using Avalonia.Markup.Xaml;
using desktop.Services;
using desktop.Configuration;
using System.Runtime.CompilerServices;
using Avalonia.LogicalTree;

namespace desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Assigned in the constructor, so it refers to the most recently constructed window.
        /// </summary>
        public static MainWindow Instance { get; private set; }
        /// <summary>
        /// Reads the volatile field, so a thread other than the UI thread sees the latest value.
        /// </summary>
        public bool IsExiting => _isExiting;

        private ApiClient _api;
        /// <summary>
        /// Holds the "user" JObject from the login response and stays null until a login succeeds;
        /// CheckWellness returns early while it is null.
        /// </summary>
        private dynamic _user;
        private readonly ActivityTracker _tracker;
        private readonly DispatcherTimer _pingTimer;
        private Avalonia.Controls.TrayIcon _trayIcon;
        private Avalonia.Controls.NativeMenuItem _trayBreakMenuItem;
        private FloatingWidgetWindow _floatingWidget;
        private System.Threading.EventWaitHandle _showEvent;
        private System.Threading.Thread _signalThread;
        private readonly System.Collections.Generic.HashSet<int> _displayedMessageIds = new();

        private volatile bool _isExiting;
        private bool _isTracking;
        private bool _isOnBreak;
        private bool _isClosingFromEndDay;
        private bool _isOfflineAlertShown;
        private bool _hasShown7HourMilestoneToday;
        private int _breakSeconds;
        private int _unreadNotificationsCount;

        private int _todayActiveSeconds;
        private int _todayIdleSeconds;
        private int _sessionIdleSeconds;
        private int _weeklyActiveSeconds;
        /// <summary>
        /// 2400 minutes is 40 hours; PerformLogin uses the same value as its fallback and divides
        /// it by 60 for the progress bar.
        /// </summary>
        private int _weeklyGoalMinutes = 2400;
        /// <summary>
        /// One entry per day of the week; PerformLogin only replaces it with an array of exactly
        /// seven values.
        /// </summary>
        private int[] _dailyActiveHistory = new int[7];
        /// <summary>
        /// Both prompt clocks start at construction time, so the first reminder of each kind comes
        /// one full interval after the window is created.
        /// </summary>
        private DateTime _lastWellnessPrompt = DateTime.Now;
        private DateTime _lastHydrationPrompt = DateTime.Now;

        public MainWindow()
        {
            InitializeComponent();
            Instance = this;
            _api = new ApiClient(AppConfig.Instance.ApiBaseUrl);

            // The tracker's callback is posted to the UI thread, so OnTrackerTick can update
            // controls whichever thread raised it.
            _tracker = new ActivityTracker((active, idle) => Dispatcher.UIThread.Post(() => OnTrackerTick(active, idle)));
            _pingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            // The timer is created but not started here.
            _pingTimer.Tick += async (s, e) => await PingAsync();

            cmbProject.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<desktop.Models.ProjectDto>((_, _) => XamlTemplates.BuildNameTemplate());
            cmbTask.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<desktop.Models.TaskDto>((_, _) => XamlTemplates.BuildPriorityNameTemplate());
            // This runs after InitializeComponent so the logical tree already holds every button;
            // all but btnToggle get the border template, and controls added afterwards are not
            // affected.
            foreach (var button in this.GetLogicalDescendants().OfType<Button>().Where(b => b != btnToggle))
                button.Template = new Avalonia.Controls.Templates.FuncControlTemplate((_, scope) => XamlTemplates.BuildBorderButtonTemplate(scope));
            btnToggle.Template = new Avalonia.Controls.Templates.FuncControlTemplate((_, _) => XamlTemplates.BuildSuccessButtonTemplate());

            SetupTrayIcon();
            StartSingleInstanceSignalListener();
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;

            // The first three cards open modal dialogs that share the same API client, and with it
            // the token set at login; the fourth runs FinishDayAsync directly.
            pnlCards.Children.Add(ShortcutCard(BuildManualHoursCard(), () => new TimeClaimRequestWindow(_api).ShowDialog(this)));
            pnlCards.Children.Add(ShortcutCard(BuildWorkHistoryCard(), () => new HistoryWindow(_api).ShowDialog(this)));
            pnlCards.Children.Add(ShortcutCard(BuildRequestLeaveCard(), () => new LeaveRequestWindow(_api).ShowDialog(this)));
            pnlCards.Children.Add(ShortcutCard(BuildFinishDayCard(), FinishDayAsync));

            lblVersion.Text = $"v{AppConfig.Instance.AppVersion}";

            var savedEmail = Properties.Settings.Default.SavedEmail;
            var savedPassword = Properties.Settings.Default.SavedPassword;
            // Auto sign-in needs both a saved email and a saved password; an email on its own is
            // only prefilled into the field.
            var hasSavedSignIn = !string.IsNullOrEmpty(savedEmail) && !string.IsNullOrEmpty(savedPassword);
            if (hasSavedSignIn) txtEmail.Text = savedEmail;

            // Opened is raised again each time the hidden window is shown, so this runs once.
            async void OnFirstOpened(object sender, EventArgs e)
            {
                Opened -= OnFirstOpened;
                // The update check is started before the login is awaited so both run
                // concurrently; awaiting it afterwards lets its exception surface here.
                var updateCheck = CheckForUpdatesAsync();
                if (hasSavedSignIn) await PerformLogin(savedEmail, savedPassword);
                await updateCheck;
            }
            Opened += OnFirstOpened;
        }

        /// <summary>Makes a dashboard card clickable: a click opens what the card leads to.</summary>
        private static Control ShortcutCard(Control card, Func<System.Threading.Tasks.Task> open)
        {
            card.Margin = new Avalonia.Thickness(4);
            card.Cursor = new Cursor(StandardCursorType.Hand);
            // Each press calls open again and awaits it inside the handler.
            card.PointerPressed += async (s, e) => await open();
            return card;
        }

        private async System.Threading.Tasks.Task PerformLogin(string email, string password)
        {
            // The button stays disabled after a successful login because the login panel is
            // hidden; only the catch block enables it again.
            btnLogin.IsEnabled = false;
            lblError.Text = "";
            try
            {
                var result = await _api.PostAsync<JObject>("desktop/login", new { email, password });
                // The token is stored before the profile, project, dashboard and notification
                // requests that follow.
                _api.SetToken((string)result["token"]);
                _user = (JObject)result["user"];

                // Credentials are saved only after the server has accepted them.
                Properties.Settings.Default.SavedEmail = email;
                Properties.Settings.Default.SavedPassword = password;
                Properties.Settings.Default.Save();

                LoginPanel.IsVisible = false; TrackingPanel.IsVisible = true; btnLogout.IsVisible = true; btnNotifications.IsVisible = true; lblUserPanel.IsVisible = true;
                // Dynamic member access on the JObject yields a JToken, which the cast turns into
                // a string.
                string name = (string)_user.name;
                lblUser.Text = name;

                await LoadProfilePictureAsync((string)_user.profile_picture);
                await LoadProjectsAsync();

                // TryFetchAsync can yield null, which every SafeGetInt call below turns into its
                // default.
                var dashboard = await TryFetchAsync<JObject>("desktop/dashboard", email);
                _todayActiveSeconds = SafeGetInt(dashboard, "today_active_seconds", 0);
                _todayIdleSeconds = SafeGetInt(dashboard, "today_idle_seconds", 0);
                _weeklyActiveSeconds = SafeGetInt(dashboard, "week_active_seconds", 0);
                // A missing array or one of the wrong length becomes seven zeros; for example a
                // five-element array is discarded.
                _dailyActiveHistory = dashboard?["week_daily_active_seconds"]?.ToObject<int[]>() is { Length: 7 } days ? days : new int[7];
                _weeklyGoalMinutes = SafeGetInt(dashboard, "weekly_goal_minutes", 2400);
                // The bar's maximum is in hours: 2400 minutes gives 40.
                pbWeeklyProgress.Maximum = _weeklyGoalMinutes / 60.0;
                RefreshPerformanceUI();

                var notifications = await TryFetchAsync<System.Collections.Generic.List<desktop.Models.NotificationDto>>("desktop/notifications", email);
                // A null list counts as zero unread notifications.
                UpdateNotificationBadge(notifications?.Count(n => !n.is_read) ?? 0);

                // Hours 0–11 give morning, 12–17 afternoon and 18–23 evening; at 17:59 the
                // greeting is "Good afternoon".
                var greeting = DateTime.Now.Hour < 12 ? "Good morning" : DateTime.Now.Hour < 18 ? "Good afternoon" : "Good evening";
                new GreetingNotificationWindow(greeting.ToUpper(), $"{greeting}, {name}!",
                    MotivationalQuotes[Random.Shared.Next(MotivationalQuotes.Length)], "greeting").ShowToast(6);

                await FetchAndDisplaySystemMessagesAsync(email);
            }
            catch (Exception ex)
            {
                // An exception from any step, including the ones after the panels were swapped,
                // ends up here.
                lblError.Text = ex.Message;
                btnLogin.IsEnabled = true;
            }
        }

        /// <summary>
        /// The twin of SafeGetInt: defaultValue whenever the value is null, missing, JSON null or
        /// not a boolean, or reading it throws.
        /// </summary>
        private static bool SafeGetBool(dynamic obj, string propertyName, bool defaultValue)
        {
            try
            {
                object val = null;
                if (obj is JObject jObj)
                {
                    var token = jObj[propertyName];
                    if (token != null && token.Type != JTokenType.Null) val = token;
                }
                else if (obj != null)
                {
                    val = obj.GetType().GetProperty(propertyName)?.GetValue(obj, null);
                }
                // bool.TryParse ignores case, so a JSON true, whose ToString gives "True", parses;
                // strings such as "yes" or "1" fall back to defaultValue.
                return val != null && bool.TryParse(val.ToString(), out bool parsed) ? parsed : defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Returns the value only when it parses as a positive int; 0, negatives, decimals such as
        /// "12.5" and non-numeric text all yield defaultValue, so "wellness_interval_minutes": 0
        /// keeps the configured interval.
        /// </summary>
        private static int SafeGetInt(dynamic obj, string propertyName, int defaultValue)
        {
            if (obj == null) return defaultValue;
            try
            {
                object val = null;
                if (obj is Newtonsoft.Json.Linq.JObject jObj)
                {
                    var token = jObj[propertyName];
                    if (token != null && token.Type != Newtonsoft.Json.Linq.JTokenType.Null)
                    {
                        // For a JSON string "30" ToString gives the unquoted 30, and a JSON number
                        // gives its digits, so both parse.
                        val = token.ToString();
                    }
                }
                else
                {
                    // Objects that are not a JObject are read by reflection, and a missing
                    // property leaves val null.
                    var prop = obj.GetType().GetProperty(propertyName);
                    if (prop != null)
                    {
                        val = prop.GetValue(obj, null);
                    }
                }

                if (val == null) return defaultValue;
                if (int.TryParse(val.ToString(), out int parsed) && parsed > 0)
                    return parsed;
                return defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Checks run in order: clocked in and signed in, the global AppConfig switch, then the
        /// user's own flag, which defaults to enabled. Configured intervals of zero or less fall
        /// back to 60 minutes, and a positive per-user interval overrides them.
        /// </summary>
        private void CheckWellness()
        {
            try
            {
                // 1. Validation: Only when CLOCKED IN
                if (!_isTracking || _user == null) return;

                // 2. Check Configs (LOCALLY from AppConfig, then the user's own setting)
                if (!desktop.Configuration.AppConfig.Instance.EnableWellnessAlerts) return;
                if (!SafeGetBool(_user, "wellness_reminders_enabled", true)) return;
                int wellnessInterval = desktop.Configuration.AppConfig.Instance.DefaultWellnessIntervalMinutes > 0 ? desktop.Configuration.AppConfig.Instance.DefaultWellnessIntervalMinutes : 60;
                int hydrationInterval = desktop.Configuration.AppConfig.Instance.DefaultHydrationIntervalMinutes > 0 ? desktop.Configuration.AppConfig.Instance.DefaultHydrationIntervalMinutes : 60;
                // 3. Interval checks (popup notification)
                int wellnessMinutes = SafeGetInt(_user, "wellness_interval_minutes", wellnessInterval);
                // Example: last prompt 10:00, now 11:05, interval 60 gives 65 minutes, which is at
                // least 60, so the reminder fires.
                double minsSinceWellness = (DateTime.Now - _lastWellnessPrompt).TotalMinutes;
                if (minsSinceWellness >= wellnessMinutes)
                {
                    // The clock is reset before the UI post, so a later call does not fire again
                    // while the popup is still queued.
                    _lastWellnessPrompt = DateTime.Now;
                    Dispatcher.UIThread.Post(() =>
                    {
                        try
                        {
                            if (lblBreakReminder != null)
                            {
                                lblBreakReminder.Text = $"⏰ Time for a break!";
                                lblBreakReminder.Foreground = Avalonia.Media.Brushes.OrangeRed;
                            }

                            var notifyWindow = new NotificationWindow();
                            notifyWindow.ShowMessage("🧘 Wellness Break: Time to stand up and stretch for 2 minutes!");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Wellness notification error: {ex.Message}");
                        }
                    });
                }

                // Hydration is checked on its own; if both fire in one call, the hydration post is
                // queued second and its label text is the one left showing.
                int hydrationMinutes = SafeGetInt(_user, "hydration_interval_minutes", hydrationInterval);
                double minsSinceHydration = (DateTime.Now - _lastHydrationPrompt).TotalMinutes;
                if (minsSinceHydration >= hydrationMinutes)
                {
                    _lastHydrationPrompt = DateTime.Now;
                    Dispatcher.UIThread.Post(() =>
                    {
                        try
                        {
                            if (lblBreakReminder != null)
                            {
                                lblBreakReminder.Text = $"🥤 Drink Water!";
                                lblBreakReminder.Foreground = Avalonia.Media.Brushes.DeepSkyBlue;
                            }

                            var notifyWindow = new NotificationWindow();
                            notifyWindow.ShowMessage("💧 Hydration Alert: Time to drink a glass of water!");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Hydration notification error: {ex.Message}");
                        }
                    });
                }

                // The countdown is shown only when neither reminder fired in this call, using the
                // minutes measured before any reset.
                if (minsSinceWellness < wellnessMinutes && minsSinceHydration < hydrationMinutes)
                {
                    // Example: 45.7 minutes since the last break with a 60-minute interval
                    // truncates to 45, leaving 15; hydration at 20 of 60 leaves 40, so the label
                    // reads "Next break: 15m". A tie goes to the break.
                    int wellnessRem = Math.Max(0, wellnessMinutes - (int)minsSinceWellness);
                    int hydrationRem = Math.Max(0, hydrationMinutes - (int)minsSinceHydration);
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (lblBreakReminder != null)
                        {
                            if (wellnessRem <= hydrationRem)
                            {
                                lblBreakReminder.Text = $"Next break: {wellnessRem}m";
                            }
                            else
                            {
                                lblBreakReminder.Text = $"Next water: {hydrationRem}m";
                            }
                            lblBreakReminder.Foreground = Avalonia.Media.Brushes.SlateGray;
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure is only written to the console, so a bad user field never escapes to
                // the caller.
                Console.WriteLine($"[WELLNESS ERROR] Exception in CheckWellness: {ex.Message}");
            }
        }



        private void SetupTrayIcon()
        {
            // The tray icon is visible as soon as it is created.
            _trayIcon = new Avalonia.Controls.TrayIcon
            {
                ToolTipText = "ETS - Employee Time Tracker",
                IsVisible = true
            };

            try {
                // If the asset cannot be loaded the error is only logged and the tray icon is
                // still registered without an image.
                using (var stream = Avalonia.Platform.AssetLoader.Open(new Uri("avares://VelsaBex/Assets/brand_fixed.png")))
                {
                    _trayIcon.Icon = new Avalonia.Controls.WindowIcon(stream);
                }
            } catch (Exception ex) { Console.WriteLine("Failed to load tray icon: " + ex.Message); }



            var trayMenu = new Avalonia.Controls.NativeMenu();
            var showItem = new Avalonia.Controls.NativeMenuItem { Header = "Show Window" };
            showItem.Click += (s, e) => ShowMainWindow();
            
            // The break item starts disabled and is enabled elsewhere; clicking it runs the same
            // ToggleBreakAsync as the window.
            _trayBreakMenuItem = new Avalonia.Controls.NativeMenuItem { Header = "Take Break", IsEnabled = false };
            _trayBreakMenuItem.Click += async (s, e) => await ToggleBreakAsync();
            
            var updateItem = new Avalonia.Controls.NativeMenuItem { Header = "Check for Updates" };
            updateItem.Click += async (s, e) => {
                // The window is shown first so the update check's result appears in front of the
                // user.
                ShowMainWindow(); // ensure user sees what's happening
                await CheckForUpdatesAsync(true);
            };

            var exitItem = new Avalonia.Controls.NativeMenuItem { Header = "Exit" };
            exitItem.Click += (s, e) => 
            {
                // The flag is set before ExitApplicationCleanly runs, so any close handling that
                // reads it already sees it.
                _isClosingFromEndDay = true;
                ExitApplicationCleanly();
            };

            trayMenu.Items.Add(showItem);
            trayMenu.Items.Add(_trayBreakMenuItem);
            trayMenu.Items.Add(updateItem);
            trayMenu.Items.Add(exitItem);

            _trayIcon.Menu = trayMenu;
            _trayIcon.Clicked += (s, e) => ShowMainWindow();
            // Registers this one icon with the application; without this call the icon would not
            // appear.
            Avalonia.Controls.TrayIcon.SetIcons(Avalonia.Application.Current, new Avalonia.Controls.TrayIcons { _trayIcon });
        }

        private async void LblVersion_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Passes true, the same argument the tray's update item uses, unlike the startup
            // check, which passes none.
            await CheckForUpdatesAsync(true);
        }

    }


}
