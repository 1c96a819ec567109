namespace Dalrotix.Core.Chrome;

/// <summary>
/// Configuration options for Chrome process health monitoring
/// </summary>
public class ChromeProcessHealthOptions
{
    /// <summary>
    /// Interval between health checks
    /// </summary>
    public TimeSpan HealthCheckInterval { get; set; } = TimeSpan.FromSeconds(30);
    
    /// <summary>
    /// Maximum consecutive failures before considering Chrome process dead
    /// </summary>
    public int MaxConsecutiveFailures { get; set; } = 3;
    
    /// <summary>
    /// Timeout for individual health check attempts
    /// </summary>
    public TimeSpan HealthCheckTimeout { get; set; } = TimeSpan.FromSeconds(5);
    
    /// <summary>
    /// Whether to automatically restart Chrome when it becomes unhealthy
    /// </summary>
    public bool EnableAutoRestart { get; set; } = true;
    
    /// <summary>
    /// Maximum number of restart attempts per hour to prevent restart loops
    /// </summary>
    public int MaxRestartsPerHour { get; set; } = 5;
}
