/*
 * Shows a topmost pop-up near the bottom-right of the primary screen's working area and closes it
 * after a two-minute countdown or a skip click. ShowMessage sets the text, places and shows the
 * window, then starts a one-second timer whose tick updates the countdown label and closes at
 * zero; the skip handler stops that same timer before closing.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using desktop.Helpers;

namespace desktop
{
    public partial class NotificationWindow : Window
    {
        private DispatcherTimer? _countdownTimer;
        /// <summary>
        /// Counts down once per tick, so the window closes on the 120th tick.
        /// </summary>
        private int _secondsRemaining = 120; 

        public NotificationWindow()
        {
            InitializeComponent();
        }

        public void ShowMessage(string message)
        {
            try
            {
                var lblMessage = this.FindControl<TextBlock>("lblMessage");
                if (lblMessage != null) lblMessage.Text = message;

                // Width or Height is NaN when not set explicitly, so fixed fallbacks are used for
                // placement.
                double windowWidth = double.IsNaN(this.Width) ? 320.0 : this.Width;
                double windowHeight = double.IsNaN(this.Height) ? 100.0 : this.Height;

                var primaryScreen = this.Screens?.Primary;
                if (primaryScreen != null)
                {
                    var bounds = primaryScreen.WorkingArea;
                    // Offsets from the working area's bottom-right corner; Right 1920 with width
                    // 320 gives x = 1920 - 320 - 20 = 1580.
                    double x = bounds.Right - windowWidth - 20.0;
                    double y = bounds.Bottom - windowHeight - 60.0;
                    this.Position = new PixelPoint((int)x, (int)y);
                }

                this.Topmost = true;
                this.Show();
                this.Activate();

                _countdownTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                
                _countdownTimer.Tick += (s, e) => 
                {
                    try
                    {
                        _secondsRemaining--;
                        var lblTimer = this.FindControl<TextBlock>("lblTimer");
                        if (lblTimer != null)
                        {
                            // Clamped at zero so the label never shows a negative time; the first
                            // tick shows 01:59.
                            var timeSpan = TimeSpan.FromSeconds(Math.Max(0, _secondsRemaining));
                            lblTimer.Text = timeSpan.ToString(@"mm\:ss");
                        }

                        if (_secondsRemaining <= 0)
                        {
                            _countdownTimer.Stop();
                            this.Close();
                        }
                    }
                    catch { }
                };
                _countdownTimer.Start();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error showing notification: " + ex.Message);
            }
        }

        private void BtnSkip_Click(object? sender, RoutedEventArgs e)
        {
            // Null-conditional because the button can be clicked before ShowMessage has created
            // the timer.
            _countdownTimer?.Stop();
            this.Close();
        }
    }
}
