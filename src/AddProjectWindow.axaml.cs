/*
 * Collects a project name and description, posts them with status "active" to desktop/projects
 * through the supplied ApiClient, and closes once the request succeeds. After the window closes,
 * callers read ProjectAdded and AddedProject to learn whether and which project was created.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using desktop.Models;
using desktop.Services;

namespace desktop;

public partial class AddProjectWindow : Window
{
    private readonly ApiClient _api;

    /// <summary>
    /// Set true only after PostAsync returns without throwing, just before Close.
    /// </summary>
    public bool ProjectAdded { get; private set; } = false;
    public ProjectDto? AddedProject { get; private set; } = null;

    public AddProjectWindow()
        : this(null)
    {
    }

    public AddProjectWindow(ApiClient? api)
    {
        InitializeComponent();
        _api = api!;
    }

    private async void BtnSubmit_Click(object? sender, RoutedEventArgs e)
    {
        var projectNameBox = this.FindControl<TextBox>("txtProjectName");
        var projectDescBox = this.FindControl<TextBox>("txtProjectDescription");

        string? name = projectNameBox?.Text;
        string? desc = projectDescBox?.Text;

        // Whitespace-only names are rejected before any request; the description may be empty or
        // null.
        if (string.IsNullOrWhiteSpace(name))
        {
            var lblError = this.FindControl<TextBlock>("lblError");
            if (lblError is not null) lblError.Text = "Project name is required.";
            return;
        }

        try
        {
            var btnSubmit = this.FindControl<Button>("btnSubmit");
            // Kept disabled while the request runs; it is re-enabled only in the catch, since
            // success closes the window.
            if (btnSubmit is not null) btnSubmit.IsEnabled = false;

            AddedProject = await _api.PostAsync<ProjectDto>("desktop/projects", new 
            { 
                name = name, 
                description = desc, 
                status = "active" 
            });

            ProjectAdded = true;
            Close();
        }
        catch (Exception ex)
        {
            var lblError = this.FindControl<TextBlock>("lblError");
            // The window stays open so the user can edit and retry.
            if (lblError is not null) 
                lblError.Text = "Failed to add project: " + ex.Message;
                
            var btnSubmit = this.FindControl<Button>("btnSubmit");
            if (btnSubmit is not null) btnSubmit.IsEnabled = true;
        }
    }

    private void BtnCancel_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
