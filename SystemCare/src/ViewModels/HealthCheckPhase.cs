namespace SystemCare.ViewModels;

/// <summary>
/// One of the health check's four phases, as the Dashboard lists them.
/// </summary>
public class HealthCheckPhase
{
    public string Name { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// A kind of issue the last health check found; Color is a "#RRGGBB" string.
/// </summary>
public class HealthIssueCategory
{
    public string Name { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public int IssueCount { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
}
