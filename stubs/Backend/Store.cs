// Stand-in for the time-tracker app's backend: the in-memory data, its JSON shapes and the seeding.
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;

namespace Backend;

static class F
{
    public static string D(DateTime d) => d.ToString("yyyy-MM-dd");
    public static string T(DateTime d) => d.ToString("HH:mm");
    public static string ContentTypeOf(string name) =>
        new FileExtensionContentTypeProvider().TryGetContentType(name, out var t) ? t : "application/octet-stream";
}

class User
{
    public int Id;
    public string Name = "", Email = "", Password = "";
    public string? Picture; // a name in Store.Files
    public bool WellnessEnabled;
    public int WellnessMinutes, HydrationMinutes, WeeklyGoalMinutes;
}

record LeaveType(string Slug, string Name, double Balance);
record StoredFile(byte[] Bytes, string ContentType);

record Project(int Id, string Name, string Description, string Status)
{
    public object Json() => new { id = Id, name = Name, description = Description, status = Status };
}

record TaskItem(int Id, int ProjectId, string Name, string Priority, string Status)
{
    public object Json() => new { id = Id, project_id = ProjectId, name = Name, priority = Priority, status = Status };
}

class Session
{
    public int Id, Active, Idle;
    public string ProjectName = "";
    public string? TaskName, Summary;
    public bool OnBreak;
    public DateTime StartedAt;
    public DateTime? EndedAt, LastPingAt;

    public object Json() => new
    {
        id = Id, date = F.D(StartedAt), project_name = ProjectName, task_name = TaskName, task_summary = Summary,
        active_seconds = Active, idle_seconds = Idle, started_at = F.T(StartedAt),
        ended_at = EndedAt is { } e ? F.T(e) : null, status = EndedAt == null ? "running" : "completed",
    };
}

record Leave(int Id, DateTime Start, DateTime End, LeaveType Type, string Reason, string Status, DateTime CreatedAt)
{
    public object Json() => new
    {
        id = Id, start_date = F.D(Start), end_date = F.D(End), days = (End - Start).Days + 1,
        leave_type = Type.Slug, type = Type.Name, reason = Reason, status = Status,
        created_at = CreatedAt.ToString("yyyy-MM-dd HH:mm"),
    };
}

record TimeClaim(int Id, DateTime Date, TimeOnly Start, TimeOnly End, int? ProjectId, string? ProjectName, string Reason, string Status)
{
    public object Json() => new
    {
        id = Id, date = F.D(Date), start_time = Start.ToString("HH:mm"), end_time = End.ToString("HH:mm"),
        hours = Math.Round((End - Start).TotalMinutes / 60.0, 2), project_id = ProjectId, project_name = ProjectName,
        reason = Reason, status = Status,
    };
}

class Announcement
{
    public int Id;
    public string Title = "", Content = "", Type = "info";
    public bool Read;
    public object Json() => new { id = Id, title = Title, content = Content, type = Type };
}

class Notification
{
    public int Id;
    public string Title = "", Message = "", CreatedAt = "";
    public bool IsRead;
    public object Json() => new { id = Id, title = Title, message = Message, created_at = CreatedAt, is_read = IsRead };
}

class Release
{
    public string Version = "", Notes = "", Date = "", InstallerName = "";
    public bool Critical;
    public byte[] Installer = [];
}

/// <summary>Everything the stand-in knows. Guard every use with lock (store).</summary>
class Store
{
    public User User = new();
    public List<LeaveType> LeaveTypes = [];
    public List<Announcement> Announcements = [];
    public List<Notification> Notifications = [];
    public Release Release = new();
    public Dictionary<string, StoredFile> Files = [];
    public HashSet<string> Tokens = [];
    public List<Project> Projects = [];
    public List<TaskItem> Tasks = [];
    public List<Session> Sessions = [];
    public List<Leave> Leaves = [];
    public List<TimeClaim> TimeClaims = [];
    public Dictionary<DateTime, DateTime> PunchOuts = []; // day -> punch-out time

    public Session? Running => Sessions.FirstOrDefault(s => s.EndedAt == null);

    /// <summary>Reads a data file such as seed.json; file names inside it are relative to its folder.</summary>
    public static Store Load(string path)
    {
        var dir = Path.GetDirectoryName(path)!;
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var root = doc.RootElement;
        var s = new Store();

        var u = root.GetProperty("user");
        s.User = new User
        {
            Id = Int(u, "id", 1), Name = Str(u, "name"), Email = Str(u, "email"), Password = Str(u, "password"),
            WellnessEnabled = Bool(u, "wellness_reminders_enabled"), WellnessMinutes = Int(u, "wellness_interval_minutes", 60),
            HydrationMinutes = Int(u, "hydration_interval_minutes", 45), WeeklyGoalMinutes = Int(u, "weekly_goal_minutes", 2400),
        };
        if (Str(u, "profile_picture") is { Length: > 0 } pic)
        {
            s.User.Picture = Path.GetFileName(pic);
            s.Files[s.User.Picture] = new StoredFile(File.ReadAllBytes(Path.Combine(dir, pic)), F.ContentTypeOf(pic));
        }

        foreach (var t in Arr(root, "leave_types"))
            s.LeaveTypes.Add(new LeaveType(Str(t, "slug"), Str(t, "name"), t.TryGetProperty("balance", out var b) ? b.GetDouble() : 0));
        foreach (var a in Arr(root, "announcements"))
            s.Announcements.Add(new Announcement { Id = Int(a, "id", 0), Title = Str(a, "title"), Content = Str(a, "content"), Type = Str(a, "type", "info"), Read = Bool(a, "is_read") });
        foreach (var n in Arr(root, "notifications"))
            s.Notifications.Add(new Notification { Id = Int(n, "id", 0), Title = Str(n, "title"), Message = Str(n, "message"), CreatedAt = Str(n, "created_at"), IsRead = Bool(n, "is_read") });

        if (root.TryGetProperty("release", out var r))
        {
            s.Release = new Release
            {
                Version = Str(r, "version"), Notes = Str(r, "release_notes"), Date = Str(r, "release_date"),
                Critical = Bool(r, "is_critical"), InstallerName = Path.GetFileName(Str(r, "installer")),
            };
            if (Str(r, "installer") is { Length: > 0 } inst)
                s.Release.Installer = File.ReadAllBytes(Path.Combine(dir, inst));
        }
        return s;
    }

    static string Str(JsonElement e, string k, string d = "") =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : d;
    static int Int(JsonElement e, string k, int d) => e.TryGetProperty(k, out var v) && v.TryGetInt32(out var i) ? i : d;
    static bool Bool(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
    static IEnumerable<JsonElement> Arr(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().ToList() : [];
}
