/*
 * Immutable log line whose timestamp defaults to local creation time.
 */
namespace PDFify.Windows.Models;

public sealed class LogEntry
{
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public string Level { get; init; } = "Info";
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// For example, Level "Info" and Message "Saved" at 14:05:09 display as "[14:05:09] Info:
    /// Saved".
    /// </summary>
    public string Display => $"[{Timestamp:HH:mm:ss}] {Level}: {Message}";
}
