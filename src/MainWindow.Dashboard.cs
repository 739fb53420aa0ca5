/*
 * Drives the main window's tracking dashboard: it turns each tracker tick into counters, labels, a
 * weekly chart and the floating widget. It also switches between the main window and the floating
 * widget, and handles closing and shutdown. A background thread listens on a named system event,
 * so another process can bring the window back. Project and task combo boxes are filled from the
 * API, and the profile picture is uploaded and shown here. UI changes from other threads are
 * posted to the Avalonia UI thread, and the `_isExiting` flag stops most of these paths once
 * shutdown has begun.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using desktop.Services;
using MsBox.Avalonia;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using desktop.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Called once per tracker tick with the session's running active and idle totals in
        /// seconds. During a break only the break counter moves, so break time never reaches the
        /// daily, weekly or chart totals.
        /// </summary>
        private void OnTrackerTick(int active, int idle)
        {
            if (_isOnBreak)
            {
                // Counts one second per tick, so the break clock depends on ticks arriving once a
                // second.
                _breakSeconds++;
                var tsBreak = TimeSpan.FromSeconds(_breakSeconds);
                lblIdle.Text = $"Break: {tsBreak:hh\\:mm\\:ss}";
                
                if (_floatingWidget != null && _floatingWidget.IsVisible)
                {
                    // The widget's first argument is the session timer as last shown, which
                    // freezes during the break because the code below is skipped.
                    FloatingWidgetWindow.UpdateTimer(lblTimer.Text, $"On Break ({tsBreak:mm\\:ss})", isOnBreak: true);
                }
                
                return;
            }

            // The main timer shows the whole session, active plus idle; for example 3000 active
            // and 600 idle shows 01:00:00.
            var ts = TimeSpan.FromSeconds(active + idle);
            lblTimer.Text = ts.ToString(@"hh\:mm\:ss");

            var tsIdle = TimeSpan.FromSeconds(idle);
            lblIdle.Text = $"Idle: {tsIdle:hh\\:mm\\:ss}";

            // Every tick that gets here adds exactly one to either the active or the idle total. A
            // running meeting app counts as active even when the second was idle. The tracker hands
            // on the session's running totals, so the second was idle when the idle total grew.
            bool idleSecond = idle > _sessionIdleSeconds;
            // Stored so the next tick can compare its idle total against this one.
            _sessionIdleSeconds = idle;
            if (_tracker.IsMeetingAppActive || !idleSecond) // Active or in meeting
            {
                _todayActiveSeconds++;
                _weeklyActiveSeconds++;
                
                // Maps DayOfWeek (Sunday = 0) to a Monday-first index: Monday 1 becomes 0 and
                // Sunday 0 becomes (0 + 6) % 7 = 6, matching the chart's order.
                int dayIndex = ((int)DateTime.Today.DayOfWeek + 6) % 7;
                _dailyActiveHistory[dayIndex]++;
                
                // Milestone 7-Hour Achievement Check
                if (_todayActiveSeconds >= 7 * 3600 && !_hasShown7HourMilestoneToday)
                {
                    // Set before the toast is posted, so later ticks past 25200 seconds do not
                    // queue more toasts while the flag stays true.
                    _hasShown7HourMilestoneToday = true;
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        // Uses the user's name when the user object has one and falls back to the
                        // user label's text; a blank result drops the ", name" suffix from the
                        // title.
                        string userName = _user is not null && _user.name != null ? Convert.ToString(_user.name) : lblUser.Text ?? "";
                        string nameSuffix = string.IsNullOrWhiteSpace(userName) ? "" : ", " + userName;
                        var toast = new GreetingNotificationWindow(
                            "🎉 7-HOUR MILESTONE ACHIEVED!",
                            $"Fantastic Work{nameSuffix}!",
                            "You've completed 7 hours of active work today. Outstanding dedication! Stay balanced and keep shining!",
                            "milestone"
                        );
                        toast.ShowToast(8);
                    });
                }
            }
            else
            {
                _todayIdleSeconds++;
            }

            // Refreshes the cards and chart on every tick, including idle seconds, so the idle
            // card stays current.
            UpdatePerformanceUI();
            MeetingBadge.IsVisible = _tracker.IsMeetingAppActive;

            if (_floatingWidget != null && _floatingWidget.IsVisible)
            {
                string taskSummary = txtTaskSummary?.Text ?? "";
                // Non-break updates pass the task summary instead of a break message, which
                // restores the widget's normal text once a break ends.
                FloatingWidgetWindow.UpdateTimer(lblTimer.Text, taskSummary);
            }
        }

        /// <summary>
        /// Posted to the UI thread, so callers on any thread can use it; the tracking and exit
        /// checks run when the post executes, not when it is queued.
        /// </summary>
        public void ShowFloatingWidget()
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    if (!_isTracking || _isExiting) return; // only show widget while tracking
                    
                    if (_floatingWidget == null)
                    {
                        _floatingWidget = new FloatingWidgetWindow();
                        // Clearing the field on close makes the next call build a new widget
                        // rather than reuse a closed window.
                        _floatingWidget.Closed += (s, e) => { _floatingWidget = null; };
                    }

                    // Always reposition to top-right of current screen to prevent Z-fighting off-screen issues
                    _floatingWidget.PositionTopRight();
                    
                    // Sync initial timer and task
                    string taskSummary = txtTaskSummary?.Text ?? "";
                    // Falls back to a zero time when the timer label is missing, so a widget
                    // created before the first tick still shows a value.
                    FloatingWidgetWindow.UpdateTimer(lblTimer?.Text ?? "00:00:00", taskSummary);
                    
                    if (!_floatingWidget.IsVisible)
                    {
                        _floatingWidget.Show();
                    }
                    _floatingWidget.Activate();
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("[SHOW FLOATING WIDGET ERROR] " + ex.Message);
                    // Dropping the reference after a failure makes the next call start over with a
                    // new widget.
                    _floatingWidget = null;
                }
            });
        }

        /// <summary>
        /// Hides only; the widget instance is kept so a later show can reuse it.
        /// </summary>
        public void HideFloatingWidget()
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    if (_floatingWidget != null && _floatingWidget.IsVisible)
                    {
                        _floatingWidget.Hide();
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("[HIDE FLOATING WIDGET ERROR] " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Restores a minimised window to Normal and brings it to the front, after swapping the
        /// widget out.
        /// </summary>
        public void ShowMainWindow()
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    if (_isExiting) return;
                    // Hide widget explicitly before showing or switching to main window
                    HideFloatingWidget();

                    if (!this.IsVisible)
                    {
                        this.Show();
                    }
                    WindowState = WindowState.Normal;
                    Activate();
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("[SHOW MAIN WINDOW ERROR] " + ex.Message);
                }
            });
        }

        /// <summary>
        /// The counterpart of ShowMainWindow: the main window goes away and, only while tracking,
        /// the floating widget takes its place.
        /// </summary>
        public void HideMainWindow()
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    if (_isExiting) return;
                    
                    // Hide main window
                    if (this.IsVisible)
                    {
                        this.Hide();
                    }

                    // Show widget only if tracking is in progress
                    if (_isTracking)
                    {
                        // ShowFloatingWidget checks tracking and exit state again when its own
                        // post runs.
                        ShowFloatingWidget();
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("[HIDE MAIN WINDOW ERROR] " + ex.Message);
                }
            });
        }

        private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Lets the custom title bar drag the window, since a press anywhere on it starts a
            // move.
            BeginMoveDrag(e);
        }

        private void BtnMinimize_Click(object? sender, RoutedEventArgs e)
        {
            HideMainWindow();
        }

        private void BtnClose_Click(object? sender, RoutedEventArgs e)
        {
            // While the tracking panel is shown, the close button hides to the widget; otherwise
            // it exits the whole app.
            if (TrackingPanel.IsVisible)
            {
                HideMainWindow();
            }
            else
            {
                ExitApplicationCleanly();
            }
        }

        /// <summary>
        /// Shuts the app down once: the flag makes repeat calls return at once and lets OnClosing
        /// and the signal thread see that exit has begun.
        /// </summary>
        public void ExitApplicationCleanly()
        {
            if (_isExiting) return;
            _isExiting = true;

            try
            {
                // Stops the timer and the tracker first so no further ticks or pings run during
                // teardown.
                _pingTimer?.Stop();
                _tracker?.Stop();
                HideFloatingWidget();

                if (_showEvent != null)
                {
                    // Disposing the event handle removes the handle the signal thread waits on;
                    // its loop also checks `_isExiting`, which is already set.
                    try { _showEvent.Dispose(); } catch { }
                    _showEvent = null;
                }

                if (_trayIcon != null)
                {
                    _trayIcon.IsVisible = false;
                    // The tray icon is hidden before disposal so it is removed from the tray along
                    // with the process.
                    _trayIcon.Dispose();
                    _trayIcon = null;
                }

                var lifetime = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
                if (lifetime != null)
                {
                    // Shutdown closes windows, which re-enters OnClosing; because `_isExiting` is
                    // already true that path lets the close proceed.
                    lifetime.Shutdown(0);
                }
            }
            catch { }
            finally
            {
                // Guaranteed final exit to prevent stuck processes
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Sets up a single-instance wake-up: a second launch can signal the named event, and this
        /// process answers by showing its main window.
        /// </summary>
        private void StartSingleInstanceSignalListener()
        {
            try
            {
                // AutoReset means each Set releases exactly one WaitOne, so one signal produces
                // one show request.
                _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "VelsaBexTrackerShowSignal");
                _signalThread = new Thread(() =>
                {
                    while (_showEvent != null && !_isExiting)
                    {
                        try
                        {
                            // Blocks with no timeout until another process signals the event.
                            if (_showEvent.WaitOne())
                            {
                                if (_isExiting) break;
                                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                                {
                                    ShowMainWindow();
                                });
                            }
                        }
                        catch
                        {
                            // Any exception from waiting, such as after the handle is disposed,
                            // ends the loop and the thread.
                            break;
                        }
                    }
                });
                // As a background thread it cannot keep the process alive after the UI shuts down.
                _signalThread.IsBackground = true;
                _signalThread.Start();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("[SIGNAL LISTENER ERROR] " + ex.Message);
            }
        }

        /// <summary>
        /// Decides what a window close means: proceed during shutdown or update, hide while
        /// tracking, or run the full exit otherwise.
        /// </summary>
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            if (_isExiting)
            {
                base.OnClosing(e);
                return;
            }

            // During an update only the tray icon is removed and the close is not cancelled, so
            // the window closes without the full exit path.
            if (IsUpdating)
            {
                _trayIcon?.Dispose();
                return;
            }

            // `_isClosingFromEndDay` sends an end-of-day close to the exit branch even while the
            // tracking panel is visible.
            if (TrackingPanel.IsVisible && !_isClosingFromEndDay)
            {
                // Hide window instead of exiting when user closes main window while tracking
                e.Cancel = true;
                HideMainWindow();
            }
            else
            {
                // The close is cancelled so that ExitApplicationCleanly controls the shutdown
                // order and the final process exit.
                e.Cancel = true;
                ExitApplicationCleanly();
            }
        }


        /// <summary>
        /// Downloads the image bytes, decodes them into a bitmap and swaps the fallback avatar for
        /// the picture; any failure, including a bad URL or undecodable data, shows the fallback
        /// instead.
        /// </summary>
        private async Task LoadProfilePictureAsync(string? url)
        {
            try
            {
                using (var httpClient = new System.Net.Http.HttpClient())
                {
                    var imageBytes = await httpClient.GetByteArrayAsync(url);
                    using (var stream = new System.IO.MemoryStream(imageBytes))
                    {
                        var bitmap = new Avalonia.Media.Imaging.Bitmap(stream);
                        imgAvatar.Source = bitmap;
                        borderAvatarImage.IsVisible = true;
                        borderAvatarFallback.IsVisible = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to load profile picture: " + ex.Message);
                borderAvatarImage.IsVisible = false;
                borderAvatarFallback.IsVisible = true;
            }
        }

        /// <summary>
        /// Opens a picker for one image, uploads it and shows the returned picture; cancelling the
        /// picker changes nothing.
        /// </summary>
        private async void BtnProfilePic_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only react to left-click
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;

            try
            {
                var files = await this.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Select Profile Picture",
                    AllowMultiple = false,
                    FileTypeFilter = new[] { FilePickerFileTypes.ImageAll }
                });

                if (files != null && files.Count > 0)
                {
                    var filePath = files[0].Path.LocalPath;
                    var newPicUrl = await _api.UploadProfilePictureAsync(filePath);
                    // Only a non-empty URL from the upload updates the avatar and the stored user
                    // field; the field is set after the picture loads.
                    if (!string.IsNullOrEmpty(newPicUrl))
                    {
                        await LoadProfilePictureAsync(newPicUrl);
                        _user.profile_picture = newPicUrl;
                    }
                }
            }
            catch (Exception ex)
            {
                await MessageBoxManager.GetMessageBoxStandard("Error", "Failed to upload profile picture: " + ex.Message, MsBox.Avalonia.Enums.ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, WindowStartupLocation.CenterScreen).ShowAsync();
            }
        }

        private async void BtnLogin_Click(object? sender, RoutedEventArgs e)
        {
            // Delegates to PerformLogin with the raw field text, which may be null if a box was
            // never edited.
            await PerformLogin(txtEmail.Text, txtPassword.Text);
        }

        /// <summary>
        /// Formats seconds as "Xh Ym", or "Ym" under an hour: 3725 seconds gives 1h 2m and 125
        /// gives 2m. It then updates the cards, the weekly goal and the chart on the UI thread.
        /// </summary>
        private void UpdatePerformanceUI()
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // 1. Format & update Sidebar Today's Cards
                int todayActiveH = _todayActiveSeconds / 3600;
                int todayActiveM = (_todayActiveSeconds % 3600) / 60;
                string todayActiveStr = todayActiveH > 0 ? $"{todayActiveH}h {todayActiveM}m" : $"{todayActiveM}m";

                int todayIdleH = _todayIdleSeconds / 3600;
                int todayIdleM = (_todayIdleSeconds % 3600) / 60;
                string todayIdleStr = todayIdleH > 0 ? $"{todayIdleH}h {todayIdleM}m" : $"{todayIdleM}m";

                // The goal is stored in minutes and shown in whole hours, for example 2400 minutes
                // gives "40h".
                double goalH = _weeklyGoalMinutes / 60.0;

                lblTodayActive.Text = todayActiveStr;
                lblTodayIdle.Text = todayIdleStr;
                // The chart tooltip shows today's active time, since the chart anchors it to
                // today's point.
                lblChartTooltip.Text = todayActiveStr;

                // 2. Format & update Weekly Goal
                int weekActiveH = _weeklyActiveSeconds / 3600;
                int weekActiveM = (_weeklyActiveSeconds % 3600) / 60;
                string weekActiveStr = weekActiveH > 0 ? $"{weekActiveH}h {weekActiveM}m" : $"{weekActiveM}m";

                lblWeeklyProgress.Text = $"{weekActiveStr} / {goalH:F0}h";

                // The progress bar is fed hours, so its Maximum must be set in hours to match the
                // goal.
                pbWeeklyProgress.Value = _weeklyActiveSeconds / 3600.0;

                // 3. Render the weekly activity chart
                RenderWeeklyChart();
            });
        }

        /// <summary>
        /// Draws seven Monday-first points from `_dailyActiveHistory`, builds a line and a filled
        /// area under it, then places the day markers and today's tooltip. Errors are logged so a
        /// rendering problem does not break the tick.
        /// </summary>
        private void RenderWeeklyChart()
        {
            try
            {
                // X coordinates stay fixed: Mon=15, Tue=65, Wed=115, Thu=165, Fri=215, Sat=265, Sun=315
                double[] x = { 15, 65, 115, 165, 215, 265, 315 };
                int todayIndex = ((int)DateTime.Today.DayOfWeek + 6) % 7; // 0 = Mon, 1 = Tue, ..., 6 = Sun

                // Days above 10 hours are clamped, so they all plot at the top.
                double maxHours = 10.0;
                double[] y = new double[7];

                for (int d = 0; d < 7; d++)
                {
                    double hours = _dailyActiveHistory[d] / 3600.0;
                    double cappedHours = Math.Min(maxHours, hours);
                    // Maps 0 to 10 hours onto y from 80 down to 15 (y grows downward): 5 hours
                    // gives 80 - 32.5 = 47.5.
                    y[d] = 80 - (cappedHours / maxHours * 65.0);
                }

                // Build Line path
                var lineGeo = new PathGeometry();
                var lineFigure = new PathFigure { StartPoint = new Avalonia.Point(x[0], y[0]), IsClosed = false };
                for (int i = 1; i < 7; i++)
                {
                    lineFigure.Segments.Add(new LineSegment { Point = new Avalonia.Point(x[i], y[i]) });
                }
                lineGeo.Figures.Add(lineFigure);
                ChartLinePath.Data = lineGeo;

                // Build Area path
                var areaGeo = new PathGeometry();
                // The area starts and ends at y = 85, below the zero line at 80, so its fill
                // reaches under the lowest point.
                var areaFigure = new PathFigure { StartPoint = new Avalonia.Point(x[0], 85), IsClosed = true };
                for (int i = 0; i < 7; i++)
                {
                    areaFigure.Segments.Add(new LineSegment { Point = new Avalonia.Point(x[i], y[i]) });
                }
                areaFigure.Segments.Add(new LineSegment { Point = new Avalonia.Point(x[6], 85) });
                areaGeo.Figures.Add(areaFigure);
                ChartAreaPath.Data = areaGeo;

                // Update markers and position active tooltip anchor
                var dots = new[] { dotMon, dotTue, dotWed, dotThu, dotFri, dotSat, dotSun };

                for (int d = 0; d < 7; d++)
                {
                    if (dots[d] != null)
                    {
                        Avalonia.Controls.Canvas.SetLeft(dots[d], x[d] - 4);
                        Avalonia.Controls.Canvas.SetTop(dots[d], y[d] - 4);
                        // Markers show only for days up to today; later days in the week stay
                        // hidden but are still drawn in the line.
                        dots[d].IsVisible = (d <= todayIndex);
                    }
                }

                if (borderTooltip != null)
                {
                    // Anchors the tooltip above and to the left of today's point, using the same
                    // coordinates as that day's marker.
                    Avalonia.Controls.Canvas.SetLeft(borderTooltip, x[todayIndex] - 22);
                    Avalonia.Controls.Canvas.SetTop(borderTooltip, y[todayIndex] - 30);
                    borderTooltip.IsVisible = true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error rendering weekly chart: " + ex.Message);
            }
        }

        /// <summary>
        /// Fills the project list and, when a target project is found, selects it and loads its
        /// tasks with the target task. Otherwise the first project is selected if nothing is
        /// selected yet.
        /// </summary>
        private async Task LoadProjectsAsync(int? targetProjectId = null, int? targetTaskId = null)
        {
            try
            {
                var projects = await _api.GetAsync<List<ProjectDto>>("desktop/projects");
                cmbProject.ItemsSource = projects;
                
                if (projects != null && projects.Count > 0)
                {
                    if (targetProjectId.HasValue)
                    {
                        var target = projects.FirstOrDefault(p => p.id == targetProjectId.Value);
                        if (target != null)
                        {
                            cmbProject.SelectedItem = target;
                            // Called directly because the selection handler loads tasks without a
                            // target task id.
                            await LoadTasksAsync(target.id, targetTaskId);
                            return;
                        }
                    }
                    
                    if (cmbProject.SelectedIndex < 0)
                    {
                        // Changing the selection fires CmbProject_SelectionChanged, which loads
                        // that project's tasks.
                        cmbProject.SelectedIndex = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to load projects: " + ex.Message);
            }
        }

        private async void CmbProject_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Fires when the selection is set in code as well; a cleared selection loads nothing.
            if (cmbProject.SelectedItem is ProjectDto project)
            {
                await LoadTasksAsync(project.id);
            }
        }

        /// <summary>
        /// Same pattern as LoadProjectsAsync: replace the items, pick the target task if it exists,
        /// otherwise default to the first task when none is selected.
        /// </summary>
        private async Task LoadTasksAsync(int projectId, int? targetTaskId = null)
        {
            try
            {
                var tasks = await _api.GetAsync<List<TaskDto>>($"desktop/projects/{projectId}/tasks");
                
                // A null result clears the task list, and the selection steps below are skipped.
                cmbTask.ItemsSource = tasks;
                
                if (tasks != null && tasks.Count > 0)
                {
                    if (targetTaskId.HasValue)
                    {
                        var target = tasks.FirstOrDefault(t => t.id == targetTaskId.Value);
                        if (target != null)
                        {
                            cmbTask.SelectedItem = target;
                            return;
                        }
                    }
                    
                    if (cmbTask.SelectedIndex < 0)
                    {
                        cmbTask.SelectedIndex = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to load tasks: " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing without a selected project; after the dialog, the task list is reloaded
        /// only if a task was added.
        /// </summary>
        private async void BtnAddTask_Click(object? sender, RoutedEventArgs e)
        {
            if (cmbProject.SelectedItem is ProjectDto project)
            {
                var addTaskWindow = new AddTaskWindow(_api, project.id);
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime)
                {
                    await addTaskWindow.ShowDialog(this);
                }
                else
                {
                    // On the non-modal path, TaskAdded is read right after Show returns.
                    addTaskWindow.Show();
                }

                if (addTaskWindow.TaskAdded)
                {
                    await LoadTasksAsync(project.id);
                }
            }
        }

        private async void BtnAddProject_Click(object? sender, RoutedEventArgs e)
        {
            var addProjectWindow = new AddProjectWindow(_api);
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime)
            {
                await addProjectWindow.ShowDialog(this);
            }
            else
            {
                addProjectWindow.Show();
            }

            if (addProjectWindow.ProjectAdded && addProjectWindow.AddedProject != null)
            {
                // Reloading may auto-select the first project, so the loop below moves the
                // selection to the project that was just added, matched by id.
                await LoadProjectsAsync();
                
                // Select the newly added project
                var items = cmbProject.ItemsSource;
                if (items != null)
                {
                    foreach (var item in items)
                    {
                        if (item is ProjectDto p && p.id == addProjectWindow.AddedProject.id)
                        {
                            cmbProject.SelectedItem = p;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Switches between starting and stopping tracking, disabling the button during the await
        /// to block a second click.
        /// </summary>
        private async void BtnToggle_Click(object? sender, RoutedEventArgs e)
        {
            btnToggle.IsEnabled = false;
            try
            {
                if (!_isTracking)
                {
                    await StartTracking();
                }
                else
                {
                    await StopTracking();
                }
            }
            finally
            {
                // Re-enabled in finally so a failed start or stop does not leave the button dead.
                btnToggle.IsEnabled = true;
            }
        }
    }
}
