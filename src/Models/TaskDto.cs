using Avalonia.Media;

namespace desktop.Models;

public class TaskDto
{
    public int id { get; set; }
    public string name { get; set; }
    public string priority { get; set; }

    /// <summary>The dot beside the task's name in the task list: red, amber or green.</summary>
    public IBrush PriorityColor => priority?.ToLowerInvariant() switch
    {
        "high" => Brush.Parse("#EF4444"),
        "low" => Brush.Parse("#10B981"),
        _ => Brush.Parse("#F59E0B")
    };
}
