// Stand-in for Microsoft Office's interop assembly Microsoft.Office.Interop.Excel.
// It holds only what PDFify's ConversionService calls and converts nothing: starting Excel throws.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel;

public enum XlFixedFormatType
{
    xlTypePDF
}

public interface Application
{
    bool Visible { get; set; }
    Workbooks Workbooks { get; }
    void Quit();
}

public interface Workbooks
{
    Workbook Open(string Filename, bool ReadOnly);
}

public interface Workbook
{
    void ExportAsFixedFormat(XlFixedFormatType Type, string Filename);
    void Close(bool SaveChanges);
}

public sealed class ApplicationClass : Application
{
    public ApplicationClass()
    {
        throw new COMException("Microsoft Excel is not available: this build uses the Office stand-in from stubs/.");
    }

    public bool Visible { get; set; }
    /// <summary>
    /// Throws here, whereas the interop property returns Excel's workbooks.
    /// </summary>
    public Workbooks Workbooks => throw new NotSupportedException();

    public void Quit()
    {
    }
}
