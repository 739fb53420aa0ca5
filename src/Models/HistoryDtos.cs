using System;
using System.Collections.Generic;
using Avalonia.Media;

namespace desktop.Models;

/// <summary>A row of the history window: its status badge is coloured by status.</summary>
public abstract class HistoryRowDto
{
    public string date { get; set; }
    public string status { get; set; }

    public IBrush StatusBg => Brush.Parse(status?.ToLowerInvariant() switch
    {
        "approved" or "completed" => "#DCFCE7",
        "rejected" => "#FEE2E2",
        _ => "#FEF3C7"
    });

    public IBrush StatusColor => Brush.Parse(status?.ToLowerInvariant() switch
    {
        "approved" or "completed" => "#166534",
        "rejected" => "#991B1B",
        _ => "#92400E"
    });

    /// <summary>Hours and minutes, e.g. 3900 seconds gives "1h 05m" and 300 gives "5m".</summary>
    protected static string Duration(double seconds)
    {
        var ts = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds)));
        return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}h {ts.Minutes:00}m" : $"{ts.Minutes}m";
    }
}

public class AttendanceDto : HistoryRowDto
{
    public string punch_in { get; set; }
    public string punch_out { get; set; }
    public int worked_seconds { get; set; }
    public int idle_seconds { get; set; }

    public string WorkedDisplay => Duration(worked_seconds);
    public string IdleDisplay => Duration(idle_seconds);
}

public class SessionDto : HistoryRowDto
{
    public string project_name { get; set; }
    public string task_summary { get; set; }
    public int active_seconds { get; set; }
    public int idle_seconds { get; set; }

    public string DurationDisplay => Duration(active_seconds);
    public string IdleDisplay => Duration(idle_seconds);
}

public class LeaveDto : HistoryRowDto
{
    public string start_date { get; set; }
    public string end_date { get; set; }
    public int days { get; set; }
    public string type { get; set; }
    public string reason { get; set; }
}

public class ManualHourDto : HistoryRowDto
{
    public string project_name { get; set; }
    public double hours { get; set; }
    public string reason { get; set; }

    public string ProjectDisplay => string.IsNullOrWhiteSpace(project_name) ? "—" : project_name;
    public string HoursDisplay => Duration(hours * 3600);
    public string ReasonDisplay => string.IsNullOrWhiteSpace(reason) ? "—" : reason;
}

public class HistoryResponseDto
{
    public List<AttendanceDto> attendance { get; set; } = new();
    public List<SessionDto> sessions { get; set; } = new();
    public List<ManualHourDto> manual_hours { get; set; } = new();
    public List<ManualHourDto> time_claims { get; set; } = new();
    public List<ManualHourDto> claims { get; set; } = new();
}

public class LeavesResponseDto
{
    public List<LeaveDto> leaves { get; set; } = new();
}

public class TimeClaimsResponseDto
{
    public List<ManualHourDto> time_claims { get; set; } = new();
    public List<ManualHourDto> claims { get; set; } = new();
    public List<ManualHourDto> manual_hours { get; set; } = new();
    public List<ManualHourDto> data { get; set; } = new();
}
