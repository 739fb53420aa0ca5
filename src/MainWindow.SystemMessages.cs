/*
 * Fetches new administrative announcements for a user and shows each one as a toast plus a message
 * window. When that window closes, the message is reported as read to the server. TryFetchAsync
 * wraps a generic GET so that a failure logs a warning instead of throwing.
 * FetchAndDisplaySystemMessagesAsync records shown ids in the shared _displayedMessageIds set
 * under a lock, so overlapping fetches skip ids already taken. Messages are handled one after
 * another.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Newtonsoft.Json;
using desktop.Models;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.Models;
using System.Linq.Expressions;
using Microsoft.Win32;

namespace desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Any exception is logged and the caller receives default(T), which is null for reference
        /// and nullable types, so a failed call and a null result look the same.
        /// </summary>
        private async Task<T?> TryFetchAsync<T>(string endpoint, string userEmail)
        {
            try
            {
                return await _api.GetAsync<T>(endpoint, userEmail);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[WARN] Failed to fetch {endpoint}: {ex.Message}");
                return default;
            }
        }
        private async Task FetchAndDisplaySystemMessagesAsync(string userEmail)
        {
            try
            {
                var messages = await _api.GetAsync<SystemMessageDto[]?>("desktop/message/new", userEmail);
                if (messages != null)
                {
                    foreach (var message in messages)
                    {
                        // Each announcement is shown once per sign-in, even while its window is
                        // still open and a ping fetches it again.
                        lock (_displayedMessageIds)
                        {
                            // Add returning false means the id was already recorded, so the
                            // message is skipped; ids are only added here, never removed.
                            if (!_displayedMessageIds.Add(message.id)) continue;
                        }

                        try
                        {
                            string previewText;
                            // A 100-character body becomes its first 80 characters plus "...", 83
                            // in all; 80 or fewer stay whole, null gets the fallback sentence, and
                            // an empty string stays empty.
                            if (!string.IsNullOrEmpty(message.content) && message.content.Length > 80)
                            {
                                previewText = message.content.Substring(0, 80) + "...";
                            }
                            else
                            {
                                previewText = message.content ?? "You have a new message from administration.";
                            }
                            
                            var notification = new GreetingNotificationWindow(
                                "WEB ANNOUNCEMENT",
                                message.title,
                                previewText,
                                "warning"
                            );
                            
                            notification.ShowToast(7);

                            var messageWindow = new MessageWindow(message);
                            messageWindow.Topmost = true;
                            
                            // Subscribed before showing, so the read report is sent however the
                            // window closes; a failed report is only logged.
                            messageWindow.Closed += async (s, e) =>
                            {
                                try
                                {
                                    await _api.PostAsync<object>("desktop/message/read", new { message_id = message.id });
                                    System.Console.WriteLine($"[MESSAGE] Marked message #{message.id} as read.");
                                }
                                catch (Exception ex)
                                {
                                    System.Console.WriteLine($"Failed to mark message {message.id} as read: {ex.Message}");
                                }
                            };

                            // When the main window is visible, the await holds the loop until this
                            // dialog closes; otherwise the window opens modeless and the loop
                            // moves straight on.
                            if (this.IsVisible)
                            {
                                await messageWindow.ShowDialog(this);
                            }
                            else
                            {
                                messageWindow.Show();
                                messageWindow.Activate();
                                messageWindow.Focus();
                            }
                        }
                        catch (Exception ex)
                        {
                            System.Console.WriteLine("Error displaying message: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error displaying message: " + ex.Message);
            }
        }
    }}
