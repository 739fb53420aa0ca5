/*
 * Shows a dialog describing an available update and, on request, downloads and launches its
 * installer. The constructor that takes an UpdateInfo fills the labels from it and, for a critical
 * update, disables the Later button. Clicking Update locks both buttons and streams download
 * percentages into the progress bar through the UI dispatcher. It then hands the installer path to
 * UpdateService and ends the process. Any failure shows the message in red and re-enables the
 * buttons that were allowed before.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using desktop.Services;
using System;
using System.Threading.Tasks;

namespace desktop
{
    public partial class UpdateWindow : Window
    {
        private readonly UpdateInfo _updateInfo;
        private readonly UpdateService _updateService;

        public UpdateWindow()
        {
            InitializeComponent();
        }

        public UpdateWindow(UpdateInfo updateInfo) : this()
        {
            _updateInfo = updateInfo;
            _updateService = new UpdateService();

            // Populate UI
            lblVersion.Text = "Version " + updateInfo.Version;
            txtReleaseNotes.Text = updateInfo.ReleaseNotes;
            lblDate.Text = updateInfo.ReleaseDate?.ToString("MMM dd, yyyy") ?? "Unknown";

            if (updateInfo.FileSize > 0)
            {
                // Bytes are divided twice by 1024; for example 5,242,880 bytes gives 5.0 MB. A
                // zero or negative size falls to the else branch and shows Unknown.
                double sizeMb = updateInfo.FileSize / 1024.0 / 1024.0;
                lblSize.Text = $"{sizeMb:F1} MB";
            }
            else
            {
                lblSize.Text = "Unknown";
            }

            // Show critical badge
            CriticalBadge.IsVisible = updateInfo.IsCritical;

            if (updateInfo.IsCritical)
            {
                btnLater.IsEnabled = false;
                btnLater.Opacity = 0.5;
            }
        }

        private void BtnLater_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            btnUpdate.IsEnabled = false;
            btnLater.IsEnabled = false;
            ProgressSection.IsVisible = true;

            try
            {
                // Create progress reporter
                var progress = new Progress<int>(value =>
                {
                    // The progress callback may run off the UI thread, so control updates are
                    // posted to the dispatcher.
                    Dispatcher.UIThread.Post(() =>
                    {
                        pbDownload.Value = value;
                        lblPercent.Text = $"{value}%";
                    });
                });

                lblStatus.Text = "Downloading update...";

                // Download the update
                string installerPath = await _updateService.DownloadUpdateAsync(_updateInfo, progress);

                // A null or empty path is turned into an exception so the catch block reports it
                // like any other download failure.
                if (string.IsNullOrEmpty(installerPath))
                {
                    throw new Exception("Failed to download installer.");
                }

                lblStatus.Text = "Ready to install. Closing application...";
                // Keeps the ready message visible for one second before the process exits.
                await Task.Delay(1000);

                // Start installer and close app
                _updateService.InstallUpdate(installerPath);
                // Ends the whole process with exit code 0 right after starting the installer.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Error: " + ex.Message;
                lblStatus.Foreground = Avalonia.Media.Brushes.Red;
                btnUpdate.IsEnabled = true;

                // For a critical update Later stays disabled, matching the constructor.
                if (!_updateInfo.IsCritical)
                {
                    btnLater.IsEnabled = true;
                }
            }
        }
    }
}
