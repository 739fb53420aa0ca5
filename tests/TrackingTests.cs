using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using desktop.Configuration;
using desktop.Models;
using desktop.Services;
using Xunit;

namespace desktop.Tests;

public class TrackingTests
{
    /// <summary>
    /// Signs in, creates a project and task with a unique name through the API, and selects both.
    /// It then starts tracking and returns the window with its tracker, so each caller begins from
    /// a running session.
    /// </summary>
    private static async Task<(MainWindow window, ActivityTracker tracker)> Tracking()
    {
        var window = await Session.SignedIn();
        await Session.ProjectWithTask(window, "Tracked " + Guid.NewGuid());
        await Private.CallAsync(window, "StartTracking");
        Assert.True(Private.Get<bool>(window, "_isTracking"));
        return (window, Private.Get<ActivityTracker>(window, "_tracker"));
    }

    [AvaloniaFact]
    public async Task A_started_and_stopped_session_lands_in_the_history_with_its_summary_and_seconds()
    {
        var (window, tracker) = await Tracking();
        Assert.Equal("STOP WORK", window.btnToggle.Content);
        Assert.True(Private.Get<Avalonia.Controls.NativeMenuItem>(window, "_trayBreakMenuItem").IsEnabled);
        // Waiting until at least two seconds are counted gives the stored session non-zero totals
        // to compare.
        await Windows.Until(() => tracker.ActiveSeconds + tracker.IdleSeconds >= 2);
        var summary = "Wrote the report " + Guid.NewGuid();
        window.txtTaskSummary.Text = summary;

        await Private.CallAsync(window, "StopTracking");

        Assert.False(Private.Get<bool>(window, "_isTracking"));
        Assert.Equal("START WORK", window.btnToggle.Content);
        var history = await Private.Get<ApiClient>(window, "_api").GetAsync<HistoryResponseDto>("desktop/history");
        // The unique summary picks out this session from the others earlier tests left in the
        // shared history.
        var session = history.sessions.Single(s => s.task_summary == summary);
        Assert.Equal(tracker.ActiveSeconds, session.active_seconds);
        Assert.Equal(tracker.IdleSeconds, session.idle_seconds);
        Assert.StartsWith("Tracked ", session.project_name);
    }

    [AvaloniaFact]
    public async Task An_active_tick_moves_the_timer_and_today_an_idle_one_today_idle_and_seven_hours_shows_the_milestone_once()
    {
        var window = await Session.SignedIn();
        // This is two seconds short of seven hours (25198). In the ticks below, each tick that
        // advances the active count adds one second to today's total.
        Private.Set(window, "_todayActiveSeconds", 7 * 3600 - 2);
        Private.Set(window, "_hasShown7HourMilestoneToday", false);

        // The first tick takes today's total to 25199, which shows as 6h 59m, while the timer
        // shows the tracker's own 65 seconds.
        Private.Call(window, "OnTrackerTick", 65, 0);
        Assert.Equal("00:01:05", window.lblTimer.Text);
        Assert.Equal("Idle: 00:00:00", window.lblIdle.Text);
        await Windows.Until(() => window.lblTodayActive.Text == "6h 59m");
        // The first of these ticks reaches 25200, which shows 7h 0m and crosses the milestone. The
        // second reaches 25201 while already above it, which is why Single below proves the toast
        // appears once.
        Private.Call(window, "OnTrackerTick", 66, 0);
        Private.Call(window, "OnTrackerTick", 67, 0);

        await Windows.Until(() => window.lblTodayActive.Text == "7h 0m");
        await Windows.Until(() => Windows.Of<GreetingNotificationWindow>().Any(t => t.lblCaption.Text!.Contains("7-HOUR")));
        Assert.Single(Windows.Of<GreetingNotificationWindow>(), t => t.lblCaption.Text!.Contains("7-HOUR"));

        var idle = Private.Get<int>(window, "_todayIdleSeconds");
        // An unchanged active count with one more idle second adds to today's idle total only, so
        // today's active stays at 25201.
        Private.Call(window, "OnTrackerTick", 67, 1);
        Assert.Equal("Idle: 00:00:01", window.lblIdle.Text);
        Assert.Equal(idle + 1, Private.Get<int>(window, "_todayIdleSeconds"));
        Assert.Equal(7 * 3600 + 1, Private.Get<int>(window, "_todayActiveSeconds"));
    }

    [AvaloniaFact]
    public async Task A_failed_ping_shows_offline_and_the_next_good_one_online()
    {
        var (window, _) = await Tracking();
        var api = Private.Get<ApiClient>(window, "_api");
        Private.Set(window, "_api", new ApiClient(new UriBuilder(AppConfig.Instance.ApiBaseUrl) { Port = 9 }.Uri.ToString()));

        await Private.CallAsync(window, "PingAsync");
        await Windows.Until(() => window.lblSyncStatus.Text == "Offline (Saving Locally)");
        Private.Set(window, "_api", api);
        await Private.CallAsync(window, "PingAsync");
        await Windows.Until(() => window.lblSyncStatus.Text == "Perfectly Syncing");
        Assert.Contains(Windows.Of<GreetingNotificationWindow>(), t => t.lblCaption.Text == "NETWORK RESTORED");

        await Private.CallAsync(window, "StopTracking");
    }

    [AvaloniaFact]
    public async Task A_break_stops_the_counting_and_shows_the_break_time()
    {
        var (window, tracker) = await Tracking();
        await Windows.Until(() => tracker.ActiveSeconds + tracker.IdleSeconds >= 1);

        // The break is taken through the tray icon's "Take Break" item, the same path a user's
        // click takes.
        var trayMenu = TrayIcon.GetIcons(Avalonia.Application.Current!)!.Single().Menu!;
        var breakItem = trayMenu.Items.OfType<NativeMenuItem>().Single(i => (string?)i.Header == "Take Break");
        ((INativeMenuItemExporterEventsImplBridge)breakItem).RaiseClicked();
        await Windows.Until(() => (string?)breakItem.Header == "End Break");
        await Windows.Until(() => window.lblIdle.Text == "Break: 00:00:01");
        // This snapshot is taken one second into the break. When two more seconds have passed, the
        // tracker totals and the timer text must be unchanged.
        var counted = tracker.ActiveSeconds + tracker.IdleSeconds;
        var timer = window.lblTimer.Text;
        await Windows.Until(() => window.lblIdle.Text == "Break: 00:00:03");
        Assert.Equal(counted, tracker.ActiveSeconds + tracker.IdleSeconds);
        Assert.Equal(timer, window.lblTimer.Text);

        ((INativeMenuItemExporterEventsImplBridge)breakItem).RaiseClicked();
        // After the break ends, counting resumes. For example, if 3 seconds were counted before
        // the break, the timer must reach 00:00:04.
        await Windows.Until(() => window.lblTimer.Text == TimeSpan.FromSeconds(counted + 1).ToString(@"hh\:mm\:ss"));
        await Private.CallAsync(window, "StopTracking");
    }

    [AvaloniaFact]
    public async Task Wellness_shows_the_reminder_once_its_interval_has_passed_and_otherwise_the_countdown()
    {
        var window = await Session.SignedIn();
        // Only the flag is set, without a real session, so the check runs as if tracking. The flag
        // is cleared at the end so no later step sees a phantom session.
        Private.Set(window, "_isTracking", true);
        Private.Set(window, "_lastWellnessPrompt", DateTime.Now);
        Private.Set(window, "_lastHydrationPrompt", DateTime.Now);

        Private.Call(window, "CheckWellness");
        // With both prompts just given, no reminder is due, and the label shows the next hydration
        // countdown instead.
        await Windows.Until(() => window.lblBreakReminder.Text == "Next water: 45m");

        // Moving the last wellness prompt back 61 minutes puts it past its interval, so the check
        // shows the break reminder and a notification window.
        Private.Set(window, "_lastWellnessPrompt", DateTime.Now.AddMinutes(-61));
        Private.Call(window, "CheckWellness");
        await Windows.Until(() => window.lblBreakReminder.Text == "⏰ Time for a break!");
        Assert.NotEmpty(Windows.Of<NotificationWindow>());
        Private.Set(window, "_isTracking", false);
    }

    [AvaloniaFact]
    public async Task Declining_to_finish_the_day_leaves_the_session_running()
    {
        var (window, _) = await Tracking();

        // The call is started but not awaited, because it waits on the confirm dialog that the
        // test must find and cancel first.
        var finish = Private.CallAsync(window, "FinishDayAsync");
        await Windows.Until(() => window.OwnedWindows.OfType<ConfirmDialogWindow>().Any());
        Session.Click(window.OwnedWindows.OfType<ConfirmDialogWindow>().Single().FindControl<Button>("btnCancel")!);
        await finish;

        Assert.True(Private.Get<bool>(window, "_isTracking"));
        Assert.True(window.IsVisible);
        await Private.CallAsync(window, "StopTracking");
    }

    [AvaloniaFact]
    public async Task Starting_without_a_task_says_so_and_starts_nothing()
    {
        var window = await Session.SignedIn();
        window.cmbTask.SelectedIndex = -1;
        var starts = Backend.Lines.Count(l => l.Contains("session/start"));

        var start = Private.CallAsync(window, "StartTracking");
        await Windows.Until(() => window.OwnedWindows.OfType<MessageWindow>().Any());
        // Closing the message lets the pending start call finish, so it can be awaited.
        window.OwnedWindows.OfType<MessageWindow>().Single().Close();
        await start;

        Assert.False(Private.Get<bool>(window, "_isTracking"));
        Assert.Equal(starts, Backend.Lines.Count(l => l.Contains("session/start")));
    }

    [AvaloniaFact]
    public async Task The_chart_puts_today_at_its_hours_capped_at_ten()
    {
        var window = await Session.SignedIn();
        // This maps DayOfWeek to a Monday-first index. For example, Sunday 0 becomes 6 and Monday
        // 1 becomes 0.
        var today = ((int)DateTime.Today.DayOfWeek + 6) % 7;
        var dot = new[] { window.dotMon, window.dotTue, window.dotWed, window.dotThu, window.dotFri, window.dotSat, window.dotSun }[today];

        Private.Set(window, "_dailyActiveHistory", Enumerable.Range(0, 7).Select(d => d == today ? 5 * 3600 : 0).ToArray());
        Private.Call(window, "RenderWeeklyChart");
        // Every expected coordinate has 4 subtracted. At 5 hours the dot's top is 43.5. Its left
        // is 15 plus 50 per day, so a Wednesday (index 2) gives 111.
        Assert.Equal(47.5 - 4, Canvas.GetTop(dot));
        Assert.Equal(15 + 50 * today - 4, Canvas.GetLeft(dot));

        Private.Set(window, "_dailyActiveHistory", Enumerable.Range(0, 7).Select(d => d == today ? 12 * 3600 : 0).ToArray());
        Private.Call(window, "RenderWeeklyChart");
        // Twelve hours is drawn at the ten-hour top, 11. The tooltip is placed 30 above that
        // point, at -15.
        Assert.Equal(15 - 4, Canvas.GetTop(dot));
        Assert.Equal(15 - 30, Canvas.GetTop(window.borderTooltip));
    }
}
