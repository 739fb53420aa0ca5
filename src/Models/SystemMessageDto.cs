namespace desktop.Models;

public class SystemMessageDto
{
    public int id { get; set; }
    public string title { get; set; }
    public string content { get; set; }
    public string type { get; set; }
}
