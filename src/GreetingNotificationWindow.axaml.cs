using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace desktop
{
    /// <summary>
    /// A small toast in the bottom-right corner of the primary screen that closes itself: the
    /// greeting, update checks, network changes, milestones and announcements.
    /// </summary>
    public partial class GreetingNotificationWindow : Window
    {
        public GreetingNotificationWindow()
        {
            InitializeComponent();
        }

        public GreetingNotificationWindow(string caption, string title, string message, string kind) : this()
        {
            lblCaption.Text = caption;
            lblTitle.Text = title;
            lblMessage.Text = message;

            // The accent follows the kind; the greeting and any other kind get indigo.
            var accent = Brush.Parse(kind switch
            {
                "network_info" => "#3B82F6",
                "network_success" => "#10B981",
                "network_error" => "#EF4444",
                "milestone" => "#8B5CF6",
                "warning" => "#F59E0B",
                _ => "#6366F1"
            });
            borderAccent.Background = accent;
            lblCaption.Foreground = accent;
        }

        /// <summary>Shows the toast above other windows and closes it after the given seconds.</summary>
        public void ShowToast(int seconds)
        {
            try
            {
                // A display that marks no screen primary falls back to its first one.
                var primaryScreen = Screens?.Primary ?? Screens?.All.FirstOrDefault();
                if (primaryScreen != null)
                {
                    var bounds = primaryScreen.WorkingArea;
                    Position = new PixelPoint((int)(bounds.Right - Width - 20), (int)(bounds.Bottom - Height - 60));
                }

                Topmost = true;
                Show();
                DispatcherTimer.RunOnce(Close, TimeSpan.FromSeconds(seconds));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error showing toast: " + ex.Message);
            }
        }
    }
}
