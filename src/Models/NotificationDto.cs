namespace desktop.Models;

public class NotificationDto
{
    public int id { get; set; }
    public string title { get; set; }
    public string message { get; set; }
    public string created_at { get; set; }
    public bool is_read { get; set; }
}
