/*
 * Dialog that posts a new active task with the entered name and priority to the project given at
 * construction. TaskAdded lets the caller check, once the window closes, whether the request
 * succeeded.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using desktop.Services;
using System;
using System.Net.Http;

namespace desktop;

public partial class AddTaskWindow : Window
{
    private readonly ApiClient _api;
    private readonly int _projectId;
    public bool TaskAdded { get; private set; }

    public AddTaskWindow() : this(null!, 0) { }

    public AddTaskWindow(ApiClient api, int projectId)
    {
        InitializeComponent();
        _api = api;
        _projectId = projectId;
    }

    private async void BtnSubmit_Click(object? sender, RoutedEventArgs e)
    {
        var name = this.FindControl<TextBox>("txtTaskName")?.Text ?? "";
        // The priority is the selected item's text in lower case, so "High" becomes "high". It
        // falls back to "medium" when nothing is selected.
        var priority = (this.FindControl<ComboBox>("cmbPriority")?.SelectedItem as ComboBoxItem)?.Content?.ToString()?.ToLower() ?? "medium";

        if (string.IsNullOrWhiteSpace(name)) {
            if (this.FindControl<TextBlock>("lblError") is { } err) err.Text = "Task name is required.";
            return;
        }

        try {
            var btn = this.FindControl<Button>("btnSubmit");
            // The button stays disabled while the request runs, so repeated clicks cannot send
            // duplicate posts.
            if (btn != null) btn.IsEnabled = false;
            
            await _api.PostAsync<object>($"desktop/projects/{_projectId}/tasks", new {
                task_name = name,
                priority = priority,
                status = "active"
            });
            
            // Set only after the post completes without throwing.
            TaskAdded = true;
            Close();
        } catch (Exception ex) {
            // Any failure shows its message and re-enables the button so the user can retry.
            if (this.FindControl<TextBlock>("lblError") is { } err) err.Text = "Failed to add task: " + ex.Message;
            var btn = this.FindControl<Button>("btnSubmit");
            if (btn != null) btn.IsEnabled = true;
        }
    }

    private void BtnCancel_Click(object? sender, RoutedEventArgs e) => Close();
}
