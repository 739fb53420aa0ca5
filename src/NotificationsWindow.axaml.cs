using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using desktop.Models;
using desktop.Services;
using Newtonsoft.Json.Linq;

namespace desktop
{
    /// <summary>Lists the employee's notifications and marks them read.</summary>
    public partial class NotificationsWindow : Window
    {
        private readonly ApiClient _api;

        /// <summary>Raised with the new unread count after notifications are marked read.</summary>
        public event Action<int> UnreadCountUpdated;

        public NotificationsWindow()
        {
            InitializeComponent();
        }

        public NotificationsWindow(ApiClient api) : this()
        {
            _api = api;
            Opened += async (s, e) => await LoadNotificationsAsync();
        }

        private async Task LoadNotificationsAsync()
        {
            try
            {
                var notifications = await _api.GetAsync<List<NotificationDto>>("desktop/notifications");
                lstNotifications.ItemsSource = notifications;
                lblEmpty.IsVisible = notifications.Count == 0;
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Failed to load notifications: " + ex.Message;
            }
        }

        private async Task MarkReadAsync(string endpoint)
        {
            try
            {
                var result = await _api.PostAsync<JObject>(endpoint, new { });
                UnreadCountUpdated?.Invoke((int?)result?["unread_count"] ?? 0);
                await LoadNotificationsAsync();
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Failed to mark as read: " + ex.Message;
            }
        }

        private async void BtnMarkRead_Click(object? sender, RoutedEventArgs e)
        {
            if ((sender as Control)?.DataContext is NotificationDto notification)
                await MarkReadAsync($"desktop/notifications/{notification.id}/read");
        }

        private async void BtnMarkAllRead_Click(object? sender, RoutedEventArgs e)
        {
            await MarkReadAsync("desktop/notifications/read-all");
        }

        private void BtnClose_Click(object? sender, RoutedEventArgs e) => Close();
    }
}
