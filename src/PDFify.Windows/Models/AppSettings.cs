/*
 * Holds the user's export choices and recent items; new instances, and properties missing from a
 * loaded settings file, take the defaults set below.
 */
namespace PDFify.Windows.Models;

public sealed class AppSettings
{
    public PageSizeOption PageSize { get; set; } = PageSizeOption.A4;
    public OrientationOption Orientation { get; set; } = OrientationOption.Portrait;
    public MarginOption Margins { get; set; } = MarginOption.Default;
    public string OutputFolder { get; set; } = string.Empty;
    public bool PrintBackground { get; set; } = true;
    public bool OpenAfterExport { get; set; } = true;
    public List<string> RecentItems { get; set; } = new();
}
