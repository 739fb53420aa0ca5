/*
 * Runs a small floating window that shows the current timer text, the task name and a coloured
 * status dot, and lets the user drag it or bring the main window back. Other code pushes new
 * values through the static UpdateTimer, which writes to the most recently constructed window held
 * in _instance. Closing the window only hides it while the main window is not exiting, so the same
 * instance keeps receiving updates. PositionTopRight places the window once per process, because
 * its flag is static.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;

namespace desktop
{
    public partial class FloatingWidgetWindow : Window
    {
        /// <summary>
        /// Cleared by the Closed handler and by a real close, after which UpdateTimer does nothing.
        /// </summary>
        private static FloatingWidgetWindow? _instance = null;
        /// <summary>
        /// Shared by all instances, so a window created later skips placement once any window has
        /// been placed.
        /// </summary>
        private static bool _hasSetInitialPosition = false;

        public FloatingWidgetWindow()
        {
            InitializeComponent();
            _instance = this;

            // Closed does not fire while OnClosing cancels, so a hidden window keeps _instance
            // set.
            Closed += (s, e) =>
            {
                _instance = null;
            };
        }

        private void InitializeComponent()
        {
            Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            if (MainWindow.Instance != null && !MainWindow.Instance.IsExiting)
            {
                // Cancelling and hiding keeps the window alive for reuse while the main window is
                // running.
                e.Cancel = true;
                this.Hide();
            }
            else
            {
                _instance = null;
                base.OnClosing(e);
            }
        }

        public static void UpdateTimer(string timerText, string taskName, bool isOnBreak = false)
        {
            if (_instance == null) return;

            // Any exception from the control lookup or brush parsing is swallowed, leaving the
            // display partly updated.
            try
            {
                var lblTimer = _instance.FindControl<TextBlock>("lblFloatingTimer");
                var lblTask = _instance.FindControl<TextBlock>("lblFloatingTask");
                var statusDot = _instance.FindControl<Border>("borderStatusDot");

                if (lblTimer != null)
                {
                    lblTimer.Text = timerText;
                }

                if (lblTask != null)
                {
                    if (isOnBreak)
                    {
                        // For example, a break with an empty name shows "☕ On Break", and a break
                        // with "Write report" shows "☕ Write report".
                        lblTask.Text = string.IsNullOrWhiteSpace(taskName) ? "☕ On Break" : $"☕ {taskName}";
                        lblTask.Foreground = Avalonia.Media.Brush.Parse("#FDBA74"); // Amber text
                    }
                    else
                    {
                        lblTask.Text = string.IsNullOrWhiteSpace(taskName) ? "Active Session" : taskName;
                        lblTask.Foreground = Avalonia.Media.Brush.Parse("#94A3B8");
                    }
                }

                if (statusDot != null)
                {
                    if (isOnBreak)
                    {
                        statusDot.Background = Avalonia.Media.Brush.Parse("#F59E0B"); // Amber dot
                        statusDot.BoxShadow = Avalonia.Media.BoxShadows.Parse("0 0 10 2 #90F59E0B");
                    }
                    else
                    {
                        statusDot.Background = Avalonia.Media.Brush.Parse("#10B981"); // Green dot
                        statusDot.BoxShadow = Avalonia.Media.BoxShadows.Parse("0 0 10 2 #9010B981");
                    }
                }
            }
            catch
            {
            }
        }

        public void PositionTopRight()
        {
            if (_hasSetInitialPosition) return;

            try
            {
                var screens = this.Screens;
                // When there is no primary screen, the first listed screen is used; with no
                // screens the flag stays false, so a later call can try again.
                var screen = screens.Primary ?? (screens.All.Count > 0 ? screens.All[0] : null);

                if (screen != null)
                {
                    // For example, a working area 1920 wide and a window 300 wide give x = 1580,
                    // leaving 40 between the window's right edge and the area's edge.
                    int x = screen.WorkingArea.Width - (int)this.Width - 40;
                    int y = 50;
                    this.Position = new PixelPoint(screen.WorkingArea.X + x, screen.WorkingArea.Y + y);
                    _hasSetInitialPosition = true;
                }
            }
            catch
            {
            }
        }

        private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only the left button starts a drag; other buttons are ignored.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }

        private void OnDoubleTapped(object? sender, TappedEventArgs e)
        {
            RestoreMainWindow();
        }

        private void BtnRestoreApp_Click(object? sender, RoutedEventArgs e)
        {
            RestoreMainWindow();
        }

        private void RestoreMainWindow()
        {
            if (MainWindow.Instance != null)
            {
                MainWindow.Instance.ShowMainWindow();
            }
        }
    }
}
