/*
 * Closed option sets for input kinds, item status and page layout; the layout options are written
 * to the settings file by System.Text.Json as numbers by default, so member order matters.
 */
namespace PDFify.Windows.Models;

public enum InputType
{
    Html,
    Url,
    Word,
    Excel,
    Text,
    Markdown,
    Script,
    Image,
    Unknown
}

public enum ConversionStatus
{
    Ready,
    InProgress,
    Completed,
    Failed
}

public enum PageSizeOption
{
    A4,
    Letter
}

public enum OrientationOption
{
    Portrait,
    Landscape
}

public enum MarginOption
{
    Default,
    Narrow,
    Wide
}
