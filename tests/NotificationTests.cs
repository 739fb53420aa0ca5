/*
 * Checks the notification bell and announcements against the backend: the unread badge count, the
 * list window and its mark-read button, the toast and message window raised by a new announcement
 * during login, and a toast closing itself on its timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using desktop.Models;
using desktop.Services;
using Xunit;

namespace desktop.Tests;

public class NotificationTests
{
    [AvaloniaFact]
    public async Task The_bell_lists_the_notifications_and_marking_the_unread_one_clears_the_badge()
    {
        var window = await Session.SignedIn();
        // Sign-in is expected to show one unread notification; the list below holds two, of which
        // only one is unread.
        await Windows.Until(() => window.badgeNotifications.IsVisible && window.txtNotificationsCount.Text == "1");

        Session.Click(window.btnNotifications);
        await Windows.Until(() => window.OwnedWindows.OfType<NotificationsWindow>().Any());
        var list = window.OwnedWindows.OfType<NotificationsWindow>().Single();
        await Windows.Until(() => list.lstNotifications.ItemCount == 2);
        Assert.Single(list.lstNotifications.Items.Cast<NotificationDto>(), n => !n.is_read);

        // Only a button with IsEffectivelyVisible counts, so exactly one Mark read button, the
        // unread row's, must match.
        await Windows.Until(() => list.GetVisualDescendants().OfType<Button>().Any(b => b.IsEffectivelyVisible && Equals(b.Content, "Mark read")));
        Session.Click(list.GetVisualDescendants().OfType<Button>().Single(b => b.IsEffectivelyVisible && Equals(b.Content, "Mark read")));

        await Windows.Until(() => !window.badgeNotifications.IsVisible);
        await Windows.Until(() => list.lstNotifications.Items.Cast<NotificationDto>().All(n => n.is_read));
        list.Close();
    }

    [AvaloniaFact]
    public async Task A_new_announcement_shows_its_toast_and_window_once_and_is_read_when_closed()
    {
        var window = Session.OpenWindow();
        var api = Private.Get<ApiClient>(window, "_api");
        // PerformLogin is started but not awaited, because the announcement window opens while it
        // runs. The task is awaited only after that window is closed.
        var login = Private.CallAsync(window, "PerformLogin", Backend.Email, Backend.Password);
        await Windows.Until(() => window.OwnedWindows.OfType<MessageWindow>().Any());

        var announcement = (await api.GetAsync<List<SystemMessageDto>>("desktop/message/new")).Single();
        var toast = Windows.Of<GreetingNotificationWindow>().Single(t => t.lblCaption.Text == "WEB ANNOUNCEMENT");
        // The toast shows the first 80 characters plus "...". This assumes the announcement is
        // longer than 80 characters, since Substring throws otherwise.
        Assert.Equal(announcement.content.Substring(0, 80) + "...", toast.lblMessage.Text);
        var message = window.OwnedWindows.OfType<MessageWindow>().Single();
        Assert.Equal(announcement.content, message.FindControl<TextBlock>("txtContent")!.Text);

        message.Close();
        await login;
        // Closing the message window must mark the announcement read, so the new-message list
        // empties.
        await Windows.Until(async () => (await api.GetAsync<List<SystemMessageDto>>("desktop/message/new")).Count == 0);
    }

    [AvaloniaFact]
    public async Task A_toast_closes_itself_after_its_seconds()
    {
        var toast = new GreetingNotificationWindow("NETWORK ALERT", "Offline", "Saved locally.", "network_error");

        // ShowToast(1) sets a one-second lifetime; Until is given a longer limit so the timer has
        // room to fire.
        toast.ShowToast(1);

        Assert.True(toast.IsVisible);
        await Windows.Until(() => !toast.IsVisible, 3);
    }
}
