/*
 * Collects a manual time claim (a date, start and end times, an optional project and a reason) and
 * posts it to the API. The constructor fills in default values and queues the project list to load
 * on the UI thread, and that list feeds the project combo box. Submitting checks the inputs,
 * formats the times as HH:mm, posts the claim, then shows a success message and closes the window.
 * The lblError text block is shared by loading and submitting, and shows either errors in red or
 * success in green.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using desktop.Models;
using desktop.Services;
using System;
using System.Collections.Generic;

namespace desktop;

public partial class TimeClaimRequestWindow : Window
{
    /// <summary>
    /// Null when the parameterless constructor is used. The calls below then throw inside their try
    /// blocks, so the error label shows the message.
    /// </summary>
    private readonly ApiClient? _api;

    public TimeClaimRequestWindow()
        : this(null)
    {
    }

    public TimeClaimRequestWindow(ApiClient? api)
    {
        InitializeComponent();
        _api = api;

        // Set defaults — date = today, time = now
        var dpDate = this.FindControl<DatePicker>("dpDate");
        if (dpDate != null)
            dpDate.SelectedDate = DateTimeOffset.Now;

        var tpStartTime = this.FindControl<TimePicker>("tpStartTime");
        if (tpStartTime != null)
        {
            var now = DateTime.Now.TimeOfDay;
            // Seconds are dropped, so 14:37:52 becomes 14:37:00 and the time matches the minute
            // precision that is later sent.
            tpStartTime.SelectedTime = new TimeSpan(now.Hours, now.Minutes, 0);
        }

        var tpEndTime = this.FindControl<TimePicker>("tpEndTime");
        if (tpEndTime != null)
        {
            var now = DateTime.Now.TimeOfDay;
            tpEndTime.SelectedTime = new TimeSpan(now.Hours, now.Minutes, 0);
        }

        // Posting defers the load until after construction returns, so the window can show while
        // the request runs. Exceptions are caught inside LoadProjectsAsync rather than escaping
        // the dispatcher.
        Dispatcher.UIThread.Post(async () => await LoadProjectsAsync());
    }

    private async System.Threading.Tasks.Task LoadProjectsAsync()
    {
        try
        {
            var cmbProjects = this.FindControl<ComboBox>("cmbProjects");
            // A null result leaves the combo box with no items, and no project will be sent.
            var projects = await _api!.GetAsync<List<ProjectDto>>("desktop/projects");

            if (cmbProjects != null)
            {
                cmbProjects.ItemsSource = projects;
                // Selecting the first project makes it the default. An empty list leaves nothing
                // selected.
                if (projects != null && projects.Count > 0)
                    cmbProjects.SelectedIndex = 0;
            }
        }
        catch (Exception ex)
        {
            var lbl = this.FindControl<TextBlock>("lblError");
            if (lbl != null)
            {
                lbl.Foreground = Avalonia.Media.Brushes.Red;
                lbl.Text = "Failed to load projects: " + ex.Message;
            }
        }
    }

    private async void BtnSubmit_Click(object? sender, RoutedEventArgs e)
    {
        var lblError = this.FindControl<TextBlock>("lblError")!;
        var cmbProjects = this.FindControl<ComboBox>("cmbProjects")!;
        var dpDate = this.FindControl<DatePicker>("dpDate")!;
        var tpStartTime = this.FindControl<TimePicker>("tpStartTime")!;
        var tpEndTime = this.FindControl<TimePicker>("tpEndTime")!;
        var txtReason = this.FindControl<TextBox>("txtReason")!;
        var btnSubmit = this.FindControl<Button>("btnSubmit")!;

        // Clears any message from an earlier attempt or from the project load before validating
        // again.
        lblError.Text = "";

        if (dpDate.SelectedDate == null)
        {
            lblError.Foreground = Avalonia.Media.Brushes.Red;
            lblError.Text = "Please select a date.";
            return;
        }

        if (tpStartTime.SelectedTime == null || tpEndTime.SelectedTime == null)
        {
            lblError.Foreground = Avalonia.Media.Brushes.Red;
            lblError.Text = "Please select both start and end times.";
            return;
        }

        if (string.IsNullOrWhiteSpace(txtReason?.Text))
        {
            lblError.Foreground = Avalonia.Media.Brushes.Red;
            lblError.Text = "Please provide a reason or work details.";
            return;
        }

        // With no selected project, project_id is sent as null.
        int? projectId = null;
        if (cmbProjects?.SelectedItem is ProjectDto project)
        {
            projectId = project.id;
        }

        // D2 pads to two digits, so 9:05 becomes "09:05".
        var startTime = $"{tpStartTime.SelectedTime.Value.Hours:D2}:{tpStartTime.SelectedTime.Value.Minutes:D2}";
        var endTime = $"{tpEndTime.SelectedTime.Value.Hours:D2}:{tpEndTime.SelectedTime.Value.Minutes:D2}";

        try
        {
            // Disabled while the request is out and through the pause after success, so repeated
            // clicks cannot post the same claim twice.
            btnSubmit.IsEnabled = false;
            var response = await _api!.PostAsync<dynamic>(
                "desktop/time-claims",
                new
                {
                    work_date = dpDate.SelectedDate.Value.ToString("yyyy-MM-dd"),
                    start_time = startTime,
                    end_time = endTime,
                    project_id = projectId,
                    reason = txtReason.Text.Trim()
                });

            // A null response leaves the window open with an empty message.
            if (response != null)
            {
                lblError.Foreground = Avalonia.Media.Brushes.Green;
                lblError.Text = "✓ Manual hours submitted successfully!";

                // The one-second pause lets the user read the green message before the window
                // closes.
                await System.Threading.Tasks.Task.Delay(1000);

                this.Close();
            }
        }
        catch (Exception ex)
        {
            lblError.Foreground = Avalonia.Media.Brushes.Red;
            lblError.Text = ex.Message;
        }
        finally
        {
            // A failure or a null response leaves the window open, so the button works again.
            btnSubmit.IsEnabled = true;
        }
    }

    private void BtnCancel_Click(object? sender, RoutedEventArgs e)
    {
        // Closes without posting anything.
        this.Close();
    }
}
