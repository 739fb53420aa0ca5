/*
 * Lets the user file a leave request against one of their leave balances. The constructor loads
 * the layout, sets both date pickers to today and queues a load of the balances, which fills the
 * leave-type box and selects its first entry. Submitting checks the dates and the chosen type,
 * posts the request, shows a green confirmation and closes the window a second later. Load and
 * submit errors are written to the same label in red.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using desktop.Models;
using desktop.Services;
using System;
using System.Text.Json;
using Avalonia.Layout;
using Avalonia.Media.Immutable;

namespace desktop;

public partial class LeaveRequestWindow : Window
{
    /// <summary>
    /// Null when the parameterless constructor is used; both calls dereference it with !, so the
    /// resulting exception lands in their catch blocks and its message is shown.
    /// </summary>
    private readonly ApiClient? _api;
    
    public LeaveRequestWindow() : this(null)
    {
    }
    
    public LeaveRequestWindow(ApiClient? api)
    {
        InitializeComponent();
        _api = api;

        var dpStartDate = this.FindControl<DatePicker>("dpStartDate");
        var dpEndDate = this.FindControl<DatePicker>("dpEndDate");

        if (dpStartDate != null) dpStartDate.SelectedDate = DateTimeOffset.Now;
        if (dpEndDate != null) dpEndDate.SelectedDate = DateTimeOffset.Now;

        // Posting to the UI thread runs the load after the constructor returns, so the window
        // opens without waiting on the request.
        Dispatcher.UIThread.Post(async () => await LoadLeaveTypesAsync());
    }
    
    private async System.Threading.Tasks.Task LoadLeaveTypesAsync()
    {
        try
        {
            var cmbLeaveType = this.FindControl<ComboBox>("cmbLeaveType");
            var leaveTypes = await _api!.GetAsync<System.Collections.Generic.List<LeaveBalanceDto>>("desktop/leave/balances");
            if (cmbLeaveType != null)
            {
                cmbLeaveType.ItemsSource = leaveTypes;
                // A null or empty list leaves nothing selected, so a later submit stops at the
                // leave-type check.
                if (leaveTypes != null && leaveTypes.Count > 0)
                {
                    cmbLeaveType.SelectedIndex = 0;
                }
            }
        }
        catch (Exception ex)
        {
            var lblError = this.FindControl<TextBlock>("lblError");
            if (lblError != null)
            {
                lblError.Foreground = Brushes.Red;
                lblError.Text = "Failed to load leave types: " + ex.Message;
            }
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private async void BtnSubmit_Click(object? sender, RoutedEventArgs e)
    {
        var lblError = this.FindControl<TextBlock>("lblError");
        var cmbLeaveType = this.FindControl<ComboBox>("cmbLeaveType");
        var dpStartDate = this.FindControl<DatePicker>("dpStartDate");
        var dpEndDate = this.FindControl<DatePicker>("dpEndDate");
        var txtReason = this.FindControl<TextBox>("txtReason");
        var btnSubmit = this.FindControl<Button>("btnSubmit");

        // Clears the previous message; its colour is left as last set.
        lblError.Text = "";
        
        if (dpStartDate.SelectedDate == null || dpEndDate.SelectedDate == null)
        {
            lblError.Text = "Please select both start and end dates";
            return;
        }

        // Equal dates pass this check, so a single-day request is accepted.
        if (dpStartDate.SelectedDate > dpEndDate.SelectedDate)
        {
            lblError.Text = "End date must be after start date";
            return;
        }

        try
        {
            var selectedBalance = cmbLeaveType?.SelectedItem as LeaveBalanceDto;
            if (selectedBalance == null)
            {
                lblError.Foreground = Brushes.Red;
                lblError.Text = "Please select a leave type.";
                return;
            }

            // The dates go out as year-month-day text, and leave_type carries the chosen balance's
            // slug rather than its display text.
            var payload = new
            {
                start_date = dpStartDate.SelectedDate.Value.ToString("yyyy-MM-dd"),
                end_date = dpEndDate.SelectedDate.Value.ToString("yyyy-MM-dd"),
                leave_type = selectedBalance.slug,
                reason = txtReason.Text
            };

            // Disabled while the request is out and through the pause after success, so repeated
            // clicks cannot send the same request twice.
            btnSubmit.IsEnabled = false;
            var result = await _api!.PostAsync<object>("desktop/leave/request", payload);
            // A null result shows no message and keeps the window open.
            if (result != null)
            {
                lblError.Foreground = Brushes.Green;
                lblError.Text = "✓ Leave request submitted successfully!";
                // The pause keeps the confirmation visible for one second before closing.
                await System.Threading.Tasks.Task.Delay(1000);
                this.Close();
            }
        }
        catch (Exception ex)
        {
            lblError.Foreground = Brushes.Red;
            lblError.Text = ex.Message;
        }
        finally
        {
            // A failure or a null result leaves the window open, so the button works again.
            btnSubmit.IsEnabled = true;
        }
    }
    
    private void BtnCancel_Click(object? sender, RoutedEventArgs e)
    {
        // Closes without sending anything.
        Close();
    }
}
