/*
 * Fetches a user's attendance, sessions, leave requests and manual hour claims from the API and
 * binds them to four list boxes found by name in the XAML. The ApiClient given to the constructor
 * is the only data source, and loading starts on the window's Opened event. The overlay is hidden
 * once loading ends, whether or not a request failed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using desktop.Models;
using desktop.Services;
using System;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;

namespace desktop
{
    public partial class HistoryWindow : Window
    {
        private readonly ApiClient _api;

        /// <summary>
        /// This constructor leaves _api null and registers no Opened handler, so no history is
        /// loaded through it.
        /// </summary>
        public HistoryWindow()
        {
            InitializeComponent();
        }

        public HistoryWindow(ApiClient api) : this()
        {
            _api = api;
            // The async lambda runs as a fire-and-forget event handler, so LoadHistoryAsync
            // catches its own exceptions.
            this.Opened += async (s, e) => await LoadHistoryAsync();
        }
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private async System.Threading.Tasks.Task LoadHistoryAsync()
        {
            // FindControl returns null for a name absent from the XAML, so each control is
            // null-checked before use.
            var loadingOverlay = this.FindControl<Grid>("LoadingOverlay");
            var lstPunchLogs = this.FindControl<ListBox>("lstPunchLogs");
            var lstTaskSubmissions = this.FindControl<ListBox>("lstTaskSubmissions");
            var lstLeaveRequests = this.FindControl<ListBox>("lstLeaveRequests");
            var lstManualHours = this.FindControl<ListBox>("lstManualHours");

            try
            {
                var response = await _api.GetAsync<HistoryResponseDto>("desktop/history");
                if (response != null)
                {
                    if (lstPunchLogs != null)
                    {
                        lstPunchLogs.ItemsSource = response.attendance;
                    }

                    if (lstTaskSubmissions != null)
                    {
                        lstTaskSubmissions.ItemsSource = response.sessions;
                    }

                    if (lstManualHours != null)
                    {
                        // Uses the first non-empty list in the order manual_hours, time_claims,
                        // claims. For example, with manual_hours empty and three time_claims,
                        // time_claims is shown. If both are empty, claims is taken and the check
                        // below may leave the list unbound.
                        var hoursList = response.manual_hours.Count > 0 ? response.manual_hours :
                                        (response.time_claims.Count > 0 ? response.time_claims : response.claims);
                        if (hoursList != null && hoursList.Count > 0)
                        {
                            lstManualHours.ItemsSource = hoursList;
                        }
                    }
                }

                var leavesResponse = await _api.GetAsync<LeavesResponseDto>("desktop/leaves");
                if (leavesResponse != null && lstLeaveRequests != null)
                {
                    lstLeaveRequests.ItemsSource = leavesResponse.leaves;
                }

                // Fetch manual claims to list in UI
                try
                {
                    // Non-empty claims from this endpoint replace any list bound from the history
                    // response. If the body is not a bare list, the call throws and the catch
                    // retries the same endpoint as a wrapper object.
                    var claimsList = await _api.GetAsync<System.Collections.Generic.List<ManualHourDto>>("desktop/time-claims");
                    if (claimsList != null && claimsList.Count > 0 && lstManualHours != null)
                    {
                        lstManualHours.ItemsSource = claimsList;
                    }
                }
                catch
                {
                    try
                    {
                        var claimsResponse = await _api.GetAsync<TimeClaimsResponseDto>("desktop/time-claims");
                        if (claimsResponse != null && lstManualHours != null)
                        {
                            // The fallback order is time_claims, claims, manual_hours, then data.
                            var itemsList = claimsResponse.time_claims.Count > 0 ? claimsResponse.time_claims :
                                            (claimsResponse.claims.Count > 0 ? claimsResponse.claims :
                                            (claimsResponse.manual_hours.Count > 0 ? claimsResponse.manual_hours : claimsResponse.data));
                            if (itemsList != null && itemsList.Count > 0)
                            {
                                lstManualHours.ItemsSource = itemsList;
                            }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Only history or leaves failures reach here, because claim errors are swallowed
                // above.
                Console.WriteLine($"Error loading history logs: {ex.Message}");
                var msgBox = MessageBoxManager.GetMessageBoxStandard("Error", $"Failed to retrieve history logs: {ex.Message}", ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, Avalonia.Controls.WindowStartupLocation.CenterScreen);
                await msgBox.ShowAsync();
            }
            finally
            {
                if (loadingOverlay != null) loadingOverlay.IsVisible = false;
            }
        }

        /// <summary>
        /// Closes the window without saving anything.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
