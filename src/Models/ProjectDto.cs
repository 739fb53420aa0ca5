namespace desktop.Models;

public class ProjectDto
{
    public int id { get; set; }
    public string name { get; set; }
}
