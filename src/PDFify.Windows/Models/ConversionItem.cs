/*
 * Represents one queued input and its conversion state as bindable properties; the
 * CommunityToolkit generator turns each [ObservableProperty] field into a public property with
 * change notification. The two constructors fill the names shown and used for output. File inputs
 * take these names from the path. URL inputs show the address and use a fixed output name. The
 * status label and brushes are computed from Status on every read and are re-announced whenever
 * Status changes.
 */
using System.IO;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PDFify.Windows.Models;

public partial class ConversionItem : ObservableObject
{
    [ObservableProperty] private string filePath = string.Empty;
    [ObservableProperty] private string displayName = string.Empty;
    [ObservableProperty] private string outputName = string.Empty;
    [ObservableProperty] private InputType inputType;
    [ObservableProperty] private ConversionStatus status;
    [ObservableProperty] private int progress;
    [ObservableProperty] private string? outputPath;
    [ObservableProperty] private bool isUrl;

    public ConversionItem(string filePath, InputType inputType)
    {
        // A path like "C:\docs\report.docx" gives DisplayName "report.docx" and OutputName
        // "report".
        FilePath = filePath;
        InputType = inputType;
        DisplayName = Path.GetFileName(filePath);
        OutputName = Path.GetFileNameWithoutExtension(filePath);
        Status = ConversionStatus.Ready;
    }

    public ConversionItem(string source, InputType inputType, bool isUrl)
    {
        FilePath = source;
        InputType = inputType;
        DisplayName = isUrl ? source : Path.GetFileName(source);
        // A URL has no usable file name, so every web page gets the same output name "webpage".
        OutputName = isUrl ? "webpage" : Path.GetFileNameWithoutExtension(source);
        IsUrl = isUrl;
        Status = ConversionStatus.Ready;
    }

    /// <summary>
    /// Each read creates a new brush; unlisted status values fall to the final default arm.
    /// </summary>
    public Brush StatusForeground => Status switch
    {
        ConversionStatus.Ready => new SolidColorBrush(Color.FromRgb(0x05, 0x96, 0x69)),
        ConversionStatus.InProgress => new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B)),
        ConversionStatus.Completed => new SolidColorBrush(Color.FromRgb(0x10, 0xB9, 0x81)),
        ConversionStatus.Failed => new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)),
        _ => new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B))
    };

    public Brush StatusBackground => Status switch
    {
        ConversionStatus.Ready => new SolidColorBrush(Color.FromRgb(0xEC, 0xFD, 0xF3)),
        ConversionStatus.InProgress => new SolidColorBrush(Color.FromRgb(0xFF, 0xF7, 0xED)),
        ConversionStatus.Completed => new SolidColorBrush(Color.FromRgb(0xF0, 0xFD, 0xFA)),
        ConversionStatus.Failed => new SolidColorBrush(Color.FromRgb(0xFE, 0xF2, 0xF2)),
        _ => new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9))
    };

    public string StatusLabel => Status switch
    {
        ConversionStatus.Ready => "Ready",
        ConversionStatus.InProgress => "Converting",
        ConversionStatus.Completed => "Done",
        ConversionStatus.Failed => "Failed",
        _ => "Unknown"
    };

    /// <summary>
    /// Status is the only input of the three computed properties, so their bindings refresh only
    /// because this hook raises their change events.
    /// </summary>
    partial void OnStatusChanged(ConversionStatus value)
    {
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(StatusForeground));
        OnPropertyChanged(nameof(StatusBackground));
    }
}
