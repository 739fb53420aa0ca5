/*
 * Opens the dashboard's request and history cards with simulated mouse clicks and checks what each
 * dialog validates, sends and lists. Three tests work against the backend: they tag their rows
 * with a Guid marker and read them back through the API or the history lists. The last test starts
 * its own HttpListener on a free port with canned JSON bodies, to see which list the history
 * window takes from a wrapped claims answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using desktop.Models;
using desktop.Services;
using Xunit;

namespace desktop.Tests;

public class RequestWindowTests
{
    /// <summary>Clicks one of the dashboard's cards: 0 manual hours, 1 work history, 2 request leave, 3 finish day.</summary>
    private static async Task<T> OpenCard<T>(MainWindow window, int index) where T : Window
    {
        var card = (Control)window.pnlCards.Children[index];
        // BringIntoView and a short delay let the card scroll into place before its position is
        // read. A point 20,20 inside the card is then translated to window coordinates, and a
        // press and release there make one left click.
        card.BringIntoView();
        await Task.Delay(50);
        var point = card.TranslatePoint(new Point(20, 20), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        await Windows.Until(() => window.OwnedWindows.OfType<T>().Any());
        return window.OwnedWindows.OfType<T>().Single();
    }

    /// <summary>
    /// FindControl gives null for an unknown name, so a wrong list name fails here with a null
    /// reference.
    /// </summary>
    private static IEnumerable<T> Items<T>(Window window, string list) => window.FindControl<ListBox>(list)!.Items.Cast<T>();

    [AvaloniaFact]
    public async Task The_history_card_fills_the_four_lists_from_the_api()
    {
        var window = await Session.SignedIn();
        var api = Private.Get<ApiClient>(window, "_api");
        var marker = "History " + Guid.NewGuid();
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var (project, task) = await Session.ProjectWithTask(window, marker);
        // The seeded rows give known displays: 3900 active seconds is 65 minutes, shown as "1h
        // 05m"; 300 idle seconds is "5m"; and 09:00 to 10:30 is 1.5 hours, shown as "1h 30m". A
        // leave from today to today counts 1 day.
        await api.PostAsync<object>("desktop/session/start", new { project_id = project, task_id = task });
        await api.PostAsync<object>("desktop/session/stop", new { active_seconds = 3900, idle_seconds = 300, task_summary = marker });
        await api.PostAsync<object>("desktop/leave/request", new { start_date = today, end_date = today, leave_type = "annual", reason = marker });
        await api.PostAsync<object>("desktop/time-claims", new { work_date = today, start_time = "09:00", end_time = "10:30", project_id = project, reason = marker });

        var history = await OpenCard<HistoryWindow>(window, 1);
        // The overlay hiding marks the end of loading; the lists are read only after that.
        await Windows.Until(() => !history.FindControl<Grid>("LoadingOverlay")!.IsVisible);

        // Starting the session is expected to leave a punch-in on today's attendance row.
        Assert.Contains(Items<AttendanceDto>(history, "lstPunchLogs"), a => a.date == today && a.punch_in != null);
        var session = Items<SessionDto>(history, "lstTaskSubmissions").Single(s => s.task_summary == marker);
        Assert.Equal(("1h 05m", "5m", marker), (session.DurationDisplay, session.IdleDisplay, session.project_name));
        var leave = Items<LeaveDto>(history, "lstLeaveRequests").Single(l => l.reason == marker);
        Assert.Equal(("Annual Leave", 1, "pending"), (leave.type, leave.days, leave.status));
        var claim = Items<ManualHourDto>(history, "lstManualHours").Single(c => c.reason == marker);
        Assert.Equal(("1h 30m", marker), (claim.HoursDisplay, claim.ProjectDisplay));
        history.Close();
    }

    [AvaloniaFact]
    public async Task A_leave_request_sends_the_chosen_type_once_and_refuses_an_end_before_the_start()
    {
        var window = await Session.SignedIn();
        var marker = "Leave " + Guid.NewGuid();
        var dialog = await OpenCard<LeaveRequestWindow>(window, 2);
        var types = dialog.FindControl<ComboBox>("cmbLeaveType")!;
        // Three leave types are expected, with the first preselected and showing its balance of 14
        // days.
        await Windows.Until(() => types.ItemCount == 3);
        Assert.Equal("Annual Leave (14 days left)", ((LeaveBalanceDto)types.SelectedItem!).DisplayName);
        types.SelectedIndex = 1;
        dialog.FindControl<TextBox>("txtReason")!.Text = marker;

        // An end date of yesterday, against a start that the test leaves at its default of today,
        // must be refused before anything is sent.
        dialog.FindControl<DatePicker>("dpEndDate")!.SelectedDate = DateTimeOffset.Now.AddDays(-1);
        Session.Click(dialog.FindControl<Button>("btnSubmit")!);
        Assert.Equal("End date must be after start date", dialog.FindControl<TextBlock>("lblError")!.Text);

        dialog.FindControl<DatePicker>("dpEndDate")!.SelectedDate = DateTimeOffset.Now;
        Session.Click(dialog.FindControl<Button>("btnSubmit")!);
        // The button is disabled right after a valid click, so a second click cannot send the
        // request twice.
        Assert.False(dialog.FindControl<Button>("btnSubmit")!.IsEnabled);
        await Windows.Until(() => !dialog.IsVisible);

        var leaves = await Private.Get<ApiClient>(window, "_api").GetAsync<LeavesResponseDto>("desktop/leaves");
        var leave = leaves.leaves.Single(l => l.reason == marker);
        // Index 1 must arrive as Sick Leave, and today to today counts as 1 day.
        Assert.Equal(("Sick Leave", 1, DateTime.Today.ToString("yyyy-MM-dd")), (leave.type, leave.days, leave.start_date));
    }

    [AvaloniaFact]
    public async Task A_manual_hours_request_needs_a_reason_and_is_stored_once_with_its_hours()
    {
        var window = await Session.SignedIn();
        var marker = "Claim " + Guid.NewGuid();
        var dialog = await OpenCard<TimeClaimRequestWindow>(window, 0);
        dialog.FindControl<TimePicker>("tpStartTime")!.SelectedTime = new TimeSpan(9, 0, 0);
        // From 09:00 to 11:15 is 135 minutes, and 135 / 60 = 2.25 hours, the value checked below.
        dialog.FindControl<TimePicker>("tpEndTime")!.SelectedTime = new TimeSpan(11, 15, 0);

        Session.Click(dialog.FindControl<Button>("btnSubmit")!);
        // Valid times without a reason must still be refused with this message.
        Assert.Equal("Please provide a reason or work details.", dialog.FindControl<TextBlock>("lblError")!.Text);

        dialog.FindControl<TextBox>("txtReason")!.Text = marker;
        Session.Click(dialog.FindControl<Button>("btnSubmit")!);
        Assert.False(dialog.FindControl<Button>("btnSubmit")!.IsEnabled);
        await Windows.Until(() => !dialog.IsVisible);

        var claims = await Private.Get<ApiClient>(window, "_api").GetAsync<List<ManualHourDto>>("desktop/time-claims");
        var claim = claims.Single(c => c.reason == marker);
        Assert.Equal((2.25, "pending"), (claim.hours, claim.status));
    }

    [AvaloniaFact]
    public async Task Claims_answered_in_a_wrapper_show_its_first_non_empty_list()
    {
        // The time-claims body holds an empty time_claims, a filled claims and a filled data.
        // Expecting "Wrapped" means the empty list is skipped and claims wins over data.
        var answers = new Dictionary<string, string>
        {
            ["/desktop/history"] = "{\"attendance\":[],\"sessions\":[],\"manual_hours\":[],\"time_claims\":[],\"claims\":[]}",
            ["/desktop/leaves"] = "{\"leaves\":[]}",
            ["/desktop/time-claims"] = "{\"time_claims\":[],\"claims\":[{\"reason\":\"Wrapped\",\"hours\":2,\"status\":\"approved\"}],\"data\":[{\"reason\":\"Later\"}]}"
        };
        // Binding port 0 makes the system choose a free port. The port is read, then released for
        // HttpListener to use.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var server = new HttpListener { Prefixes = { $"http://localhost:{port}/" } };
        server.Start();
        // The loop is not awaited; it answers each request with the body stored under its path
        // until the listener stops.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                var body = Encoding.UTF8.GetBytes(answers[context.Request.Url!.AbsolutePath]);
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        // The window gets its own ApiClient pointed at this listener, so no sign-in or shared
        // backend is involved.
        var history = new HistoryWindow(new ApiClient($"http://localhost:{port}/"));
        history.Show();
        await Windows.Until(() => !history.FindControl<Grid>("LoadingOverlay")!.IsVisible);

        Assert.Equal("Wrapped", Items<ManualHourDto>(history, "lstManualHours").Single().reason);
        history.Close();
    }
}
