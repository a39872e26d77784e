// Stand-in for Microsoft Office's interop assembly Microsoft.Office.Interop.Word.
// It holds only what PDFify's ConversionService calls and converts nothing: starting Word throws.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word;

public enum WdExportFormat
{
    wdExportFormatPDF
}

public enum WdExportOptimizeFor
{
    wdExportOptimizeForPrint
}

public enum WdExportRange
{
    wdExportAllDocument
}

public enum WdExportItem
{
    wdExportDocumentContent
}

public enum WdExportCreateBookmarks
{
    wdExportCreateNoBookmarks
}

public enum WdSaveOptions
{
    wdDoNotSaveChanges
}

public interface Application
{
    bool Visible { get; set; }
    Documents Documents { get; }
    void Quit();
}

public interface Documents
{
    Document Open(string FileName, bool ReadOnly, bool Visible);
}

public interface Document
{
    void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat, bool OpenAfterExport,
        WdExportOptimizeFor OptimizeFor, WdExportRange Range, int From, int To, WdExportItem Item,
        bool IncludeDocProps, bool KeepIRM, WdExportCreateBookmarks CreateBookmarks,
        bool DocStructureTags, bool BitmapMissingFonts, bool UseISO19005_1);

    void Close(WdSaveOptions SaveChanges);
}

public sealed class ApplicationClass : Application
{
    public ApplicationClass()
    {
        throw new COMException("Microsoft Word is not available: this build uses the Office stand-in from stubs/.");
    }

    public bool Visible { get; set; }
    /// <summary>
    /// Throws on any access in this stub, unlike Word's interop, which returns the collection of
    /// open documents.
    /// </summary>
    public Documents Documents => throw new NotSupportedException();

    /// <summary>
    /// Does nothing in this stub, whereas the real Quit closes Word.
    /// </summary>
    public void Quit()
    {
    }
}
