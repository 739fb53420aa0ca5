namespace desktop.Models;

public class LeaveBalanceDto
{
    public string slug { get; set; }
    public string name { get; set; }
    public double balance { get; set; }

    public string DisplayName => $"{name} ({balance:0.#} days left)";
}
