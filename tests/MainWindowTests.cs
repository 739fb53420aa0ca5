/*
 * Drives the main window headlessly against a running backend: signing in with a wrong and then a
 * right password, signing in again on restart and signing out, the project and task pickers, the
 * add-project and add-task dialogs, the picture upload and the unread badge. Two plain facts call
 * private helpers without any window. Fields and methods such as _api or PerformLogin are reached
 * through Private by name strings, so a rename in the window is not caught by the compiler.
 * Project names carry a fresh Guid so each test can pick out its own rows among whatever else the
 * backend holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using desktop.Configuration;
using desktop.Models;
using desktop.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace desktop.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public async Task Signs_in_with_the_api_answer_signs_in_again_at_restart_and_signs_out()
    {
        var window = Session.OpenWindow();
        // A failed login must leave the login panel showing and the button enabled again, so the
        // user can retry.
        await Private.CallAsync(window, "PerformLogin", Backend.Email, "wrong");
        Assert.Equal("Invalid email or password.", window.lblError.Text);
        Assert.True(window.LoginPanel.IsVisible);
        Assert.True(window.btnLogin.IsEnabled);

        window = await Session.SignedIn();
        // The dashboard is fetched straight from the API so the window's cached weekly figures can
        // be compared with the server's numbers rather than with constants.
        var api = Private.Get<ApiClient>(window, "_api");
        var dashboard = await api.GetAsync<JObject>("desktop/dashboard");
        Assert.Equal("Alex Morgan", window.lblUser.Text);
        Assert.True(window.btnLogout.IsVisible && window.btnNotifications.IsVisible && window.lblUserPanel.IsVisible);
        Assert.Equal((int)dashboard["week_active_seconds"]!, Private.Get<int>(window, "_weeklyActiveSeconds"));
        Assert.Equal(dashboard["week_daily_active_seconds"]!.ToObject<int[]>(), Private.Get<int[]>(window, "_dailyActiveHistory"));
        // The maximum is in hours; for example, a 2400-minute weekly goal gives 2400 / 60 = 40.
        // The label is awaited because it may be filled after sign-in returns.
        Assert.Equal(40, window.pbWeeklyProgress.Maximum);
        await Windows.Until(() => window.lblWeeklyProgress.Text?.EndsWith(" / 40h") == true);

        var restarted = new MainWindow();
        // Pre-filling _displayedMessageIds with ids 1 to 100 before Show treats those messages as
        // already displayed, so the restarted window is not held up by them. It must then reach
        // the tracking panel on its own, without PerformLogin.
        Private.Get<HashSet<int>>(restarted, "_displayedMessageIds").UnionWith(Enumerable.Range(1, 100));
        restarted.Show();
        await Windows.Until(() => restarted.TrackingPanel.IsVisible);
        Assert.Equal("Alex Morgan", restarted.lblUser.Text);

        // Signing out must hide every signed-in control and also clear the saved email.
        Session.Click(window.btnLogout);
        Assert.True(window.LoginPanel.IsVisible);
        Assert.False(window.TrackingPanel.IsVisible || window.btnLogout.IsVisible || window.lblUserPanel.IsVisible);
        Assert.Equal("", Properties.Settings.Default.SavedEmail);
    }

    [AvaloniaFact]
    public async Task Choosing_a_project_loads_its_tasks()
    {
        var window = await Session.SignedIn();
        // Two projects each get one task; selecting the first must leave exactly its own task in
        // the list, not the tasks of both.
        var (first, _) = await Session.ProjectWithTask(window, "Alpha " + Guid.NewGuid());
        await Session.ProjectWithTask(window, "Beta " + Guid.NewGuid());

        window.cmbProject.SelectedItem = window.cmbProject.Items.Cast<ProjectDto>().Single(p => p.id == first);

        await Windows.Until(() => window.cmbTask.Items.Cast<TaskDto>().Any(t => t.name.StartsWith("Alpha")));
        Assert.Single(window.cmbTask.Items);
    }

    [AvaloniaFact]
    public async Task Adds_a_project_refusing_an_empty_name_then_a_task()
    {
        var window = await Session.SignedIn();
        var name = "Gamma " + Guid.NewGuid();

        // Handlers are invoked directly with null sender and arguments. The dialog appears later,
        // so it is awaited through OwnedWindows.
        Private.Call(window, "BtnAddProject_Click", null, null);
        await Windows.Until(() => window.OwnedWindows.OfType<AddProjectWindow>().Any());
        var addProject = window.OwnedWindows.OfType<AddProjectWindow>().Single();
        // Submitting with an empty name must show the error and keep the dialog open.
        Session.Click(addProject.FindControl<Button>("btnSubmit")!);
        Assert.Equal("Project name is required.", addProject.FindControl<TextBlock>("lblError")!.Text);
        addProject.FindControl<TextBox>("txtProjectName")!.Text = name;
        Session.Click(addProject.FindControl<Button>("btnSubmit")!);
        // A saved project is expected to become the selected item in the picker.
        await Windows.Until(() => (window.cmbProject.SelectedItem as ProjectDto)?.name == name);

        Private.Call(window, "BtnAddTask_Click", null, null);
        await Windows.Until(() => window.OwnedWindows.OfType<AddTaskWindow>().Any());
        var addTask = window.OwnedWindows.OfType<AddTaskWindow>().Single();
        addTask.FindControl<TextBox>("txtTaskName")!.Text = "Write tests";
        // Index 0 of the priority list must reach the task as "high".
        addTask.FindControl<ComboBox>("cmbPriority")!.SelectedIndex = 0;
        Session.Click(addTask.FindControl<Button>("btnSubmit")!);
        await Windows.Until(() => window.cmbTask.Items.Cast<TaskDto>().Any(t => t.name == "Write tests" && t.priority == "high"));
    }

    [AvaloniaFact]
    public async Task An_uploaded_profile_picture_is_served_back_at_its_url()
    {
        var window = await Session.SignedIn();
        var picture = Path.Combine(Backend.Folder, "avatar.png");

        // The returned URL is fetched with a bare HttpClient that sends no sign-in data, and the
        // bytes must equal the file byte for byte.
        var url = await Private.Get<ApiClient>(window, "_api").UploadProfilePictureAsync(picture);

        using var client = new HttpClient();
        Assert.Equal(File.ReadAllBytes(picture), await client.GetByteArrayAsync(url));
    }

    /// <summary>
    /// Builds a response locally and sends nothing. xUnit's ThrowsAsync&lt;Exception&gt; requires
    /// exactly Exception, not a subclass, so HandleErrorResponse must throw that plain type.
    /// </summary>
    private static async Task<string> ErrorMessage(HttpStatusCode status, string body)
    {
        var api = new ApiClient(AppConfig.Instance.ApiBaseUrl);
        var response = new HttpResponseMessage(status) { Content = new StringContent(body) };
        return (await Assert.ThrowsAsync<Exception>(() => Private.CallAsync(api, "HandleErrorResponse", response))).Message;
    }

    [Fact]
    public async Task Api_errors_read_the_field_errors_the_message_or_the_status()
    {
        // Field errors are flattened in order, arrays and single strings alike, and joined by
        // spaces: email gives "a", "b", then name gives "c", so the result is "a b c". Without
        // errors the message field is used. A body that is not JSON is appended after the status
        // code, and an empty body leaves only the code.
        Assert.Equal("a b c", await ErrorMessage(HttpStatusCode.UnprocessableEntity, "{\"errors\":{\"email\":[\"a\",\"b\"],\"name\":\"c\"}}"));
        Assert.Equal("Invalid email or password.", await ErrorMessage(HttpStatusCode.Unauthorized, "{\"message\":\"Invalid email or password.\"}"));
        Assert.Equal("API Error: 500 - <html>oops</html>", await ErrorMessage(HttpStatusCode.InternalServerError, "<html>oops</html>"));
        Assert.Equal("API Error: 404", await ErrorMessage(HttpStatusCode.NotFound, ""));
    }

    [Fact]
    public void Settings_fall_back_to_their_default_when_missing_or_not_positive()
    {
        var user = JObject.Parse("{\"a\":\"45\",\"b\":0,\"c\":\"abc\",\"d\":null,\"e\":-3}");
        // SafeGetInt is static on MainWindow and is called here with 60 as the fallback.
        int Int(object? obj, string name) => (int)Private.Call(typeof(MainWindow), "SafeGetInt", obj, name, 60)!;

        Assert.Equal(45, Int(user, "a"));
        // The string "45" parses, but zero, text, JSON null, a negative number and an absent key
        // all give 60. A null object also gives 60, and an anonymous object is read through its
        // property, so the helper takes more than JObject.
        Assert.Equal(new[] { 60, 60, 60, 60, 60 }, new[] { Int(user, "b"), Int(user, "c"), Int(user, "d"), Int(user, "e"), Int(user, "missing") });
        Assert.Equal(60, Int(null, "a"));
        Assert.Equal(12, Int(new { minutes = 12 }, "minutes"));
    }

    [AvaloniaFact]
    public async Task The_unread_badge_caps_at_99_and_hides_at_zero()
    {
        var window = await Session.SignedIn();

        // Counts above 99 show "99+", exactly 99 shows "99", and 0 hides the badge. Each step is
        // awaited rather than asserted at once.
        window.UpdateNotificationBadge(150);
        await Windows.Until(() => window.txtNotificationsCount.Text == "99+");
        window.UpdateNotificationBadge(99);
        await Windows.Until(() => window.txtNotificationsCount.Text == "99");
        Assert.True(window.badgeNotifications.IsVisible);
        window.UpdateNotificationBadge(0);
        await Windows.Until(() => !window.badgeNotifications.IsVisible);
    }
}
