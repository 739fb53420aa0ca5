using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using desktop.Models;

namespace desktop
{
    public partial class MainWindow : Window
    {
        private async Task StartTracking()
        {
            if (cmbProject.SelectedItem is not ProjectDto project || cmbTask.SelectedItem is not TaskDto task)
            {
                await new MessageWindow("Choose a Task", "Select a project and a task before you start working.", "warning").ShowDialog(this);
                return;
            }

            try
            {
                await _api.PostAsync<object>("desktop/session/start", new { project_id = project.id, task_id = task.id });
            }
            catch (Exception ex)
            {
                await new MessageWindow("Session Not Started", ex.Message, "alert").ShowDialog(this);
                return;
            }

            _isTracking = true;
            _lastWellnessPrompt = _lastHydrationPrompt = DateTime.Now;
            _sessionIdleSeconds = 0;
            _tracker.Start();
            _pingTimer.Start();
            btnToggle.Content = "STOP WORK";
            btnToggle.Template = new FuncControlTemplate((_, _) => XamlTemplates.BuildDangerButtonTemplate());
            _trayBreakMenuItem.IsEnabled = true;
            UpdateSyncBadgeStatus(true);
        }

        /// <summary>Sends the session's final figures; if that fails the session keeps running so it can be sent again.</summary>
        private async Task StopTracking()
        {
            try
            {
                await _api.PostAsync<object>("desktop/session/stop", new
                {
                    active_seconds = _tracker.ActiveSeconds,
                    idle_seconds = _tracker.IdleSeconds,
                    task_summary = txtTaskSummary.Text ?? ""
                });
            }
            catch (Exception ex)
            {
                UpdateSyncBadgeStatus(false);
                await new MessageWindow("Session Not Stopped", ex.Message, "alert").ShowDialog(this);
                return;
            }

            _tracker.Stop();
            _pingTimer.Stop();
            _isTracking = false;
            _isOnBreak = false;
            btnToggle.Content = "START WORK";
            btnToggle.Template = new FuncControlTemplate((_, _) => XamlTemplates.BuildSuccessButtonTemplate());
            _trayBreakMenuItem.IsEnabled = false;
            _trayBreakMenuItem.Header = "Take Break";
            HideFloatingWidget();
        }

        private async Task PingAsync()
        {
            if (!_isTracking) return;
            try
            {
                await _api.PostAsync<object>("desktop/session/ping", new
                {
                    active_seconds = _tracker.ActiveSeconds,
                    idle_seconds = _tracker.IdleSeconds,
                    is_on_break = _isOnBreak
                });
                UpdateSyncBadgeStatus(true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[SYNC] Ping failed: " + ex.Message);
                UpdateSyncBadgeStatus(false);
            }

            CheckWellness();
            if (_user != null) await FetchAndDisplaySystemMessagesAsync((string)_user.email);
        }

        private async Task ToggleBreakAsync()
        {
            if (!_isTracking) return;
            _isOnBreak = !_isOnBreak;
            _tracker.IsPaused = _isOnBreak;
            _breakSeconds = 0;
            _trayBreakMenuItem.Header = _isOnBreak ? "End Break" : "Take Break";
            await PingAsync();
        }

        private async Task FinishDayAsync()
        {
            var confirmed = await new ConfirmDialogWindow("FINISH WORK DAY",
                "Are you sure you want to finish your work day? A running session is stopped and your punch-out is recorded.").ShowDialog<bool>(this);
            if (!confirmed) return;

            if (_isTracking)
            {
                await StopTracking();
                if (_isTracking) return;
            }

            try
            {
                await _api.PostAsync<object>("desktop/finish-day", new { });
            }
            catch (Exception ex)
            {
                await new MessageWindow("Day Not Finished", ex.Message, "alert").ShowDialog(this);
                return;
            }

            _isClosingFromEndDay = true;
            Close();
        }
    }
}
