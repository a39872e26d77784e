/*
 * Produces PDF files by two routes. Web-renderable items are loaded into a WebView2 through
 * PreviewService and printed with the browser's PDF printer. Word and Excel files are exported
 * through Office automation on a dedicated STA thread. ConvertWebAsync needs the order render,
 * wait for load, print, while PrintCurrentAsync prints whatever page the control already holds. A
 * web conversion navigates the control, so it replaces whatever page it currently shows.
 */
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Wpf;
using PDFify.Windows.Models;
using Excel = Microsoft.Office.Interop.Excel;
using Word = Microsoft.Office.Interop.Word;

namespace PDFify.Windows.Services;

public sealed class ConversionService
{
    /// <summary>
    /// Must be the control PreviewService renders into; otherwise WaitForNavigationAsync watches a
    /// control that never navigates and times out.
    /// </summary>
    private readonly WebView2 _webView;
    private readonly PreviewService _previewService;

    public ConversionService(WebView2 webView, PreviewService previewService)
    {
        _webView = webView;
        _previewService = previewService;
    }

    public async Task ConvertWebAsync(ConversionItem item, string outputPath,
        PageSizeOption pageSize, OrientationOption orientation,
        MarginOption margins, bool printBackground)
    {
        await _previewService.RenderAsync(item);
        // RenderAsync returns once navigation has started, not finished, so printing before this
        // wait could capture an empty or partly loaded page.
        await WaitForNavigationAsync();
        await PrintToPdfAsync(outputPath, pageSize, orientation, margins, printBackground);
    }

    public Task ConvertOfficeAsync(ConversionItem item, string outputPath, CancellationToken token)
    {
        // A token already cancelled returns a cancelled task without starting a thread.
        if (token.IsCancellationRequested)
        {
            return Task.FromCanceled(token);
        }

        // Only Word and Excel are handled; any other input type finishes successfully without
        // writing a file.
        return RunStaAsync(() =>
        {
            if (item.InputType == InputType.Word)
            {
                ConvertWordToPdf(item.FilePath, outputPath);
                return;
            }

            if (item.InputType == InputType.Excel)
            {
                ConvertExcelToPdf(item.FilePath, outputPath);
            }
        }, token);
    }

    public Task PrintCurrentAsync(string outputPath, PageSizeOption pageSize,
        OrientationOption orientation, MarginOption margins, bool printBackground)
    {
        return PrintToPdfAsync(outputPath, pageSize, orientation, margins, printBackground);
    }

    private async Task WaitForNavigationAsync()
    {
        var tcs = new TaskCompletionSource<bool>();

        void Handler(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            // Unsubscribe only on a final outcome, so a cancelled earlier navigation does not end
            // the wait.
            if (e.WebErrorStatus == Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.OperationCanceled)
            {
                // An earlier navigation, such as the selected item's preview, that this one replaced.
                return;
            }

            _webView.NavigationCompleted -= Handler;
            if (e.IsSuccess)
            {
                tcs.TrySetResult(true);
                return;
            }

            tcs.TrySetException(new InvalidOperationException($"Page failed to load: {e.WebErrorStatus}"));
        }

        _webView.NavigationCompleted += Handler;
        // The 10000 ms delay caps the wait; on timeout the handler is removed so a late event
        // cannot complete the abandoned source.
        if (await Task.WhenAny(tcs.Task, Task.Delay(10000)) != tcs.Task)
        {
            _webView.NavigationCompleted -= Handler;
            throw new TimeoutException("Page did not finish loading within 10 seconds.");
        }

        // Rethrows the load failure set by the handler, or returns on success.
        await tcs.Task;
    }

    private async Task PrintToPdfAsync(string outputPath, PageSizeOption pageSize,
        OrientationOption orientation, MarginOption margins, bool printBackground)
    {
        // Lets printing work even if no preview has initialized the control yet.
        if (_webView.CoreWebView2 == null)
        {
            await _webView.EnsureCoreWebView2Async();
        }

        var printSettings = _webView.CoreWebView2!.Environment.CreatePrintSettings();
        printSettings.ShouldPrintBackgrounds = printBackground;

        // WebView2 print sizes are in inches: A4 is 8.27 × 11.69 and Letter is 8.5 × 11.0.
        var (widthIn, heightIn) = pageSize == PageSizeOption.A4
            ? (8.27, 11.69)
            : (8.5, 11.0);

        // Landscape swaps the sides, so Letter becomes 11.0 wide by 8.5 high.
        if (orientation == OrientationOption.Landscape)
        {
            (widthIn, heightIn) = (heightIn, widthIn);
        }

        printSettings.PageWidth = widthIn;
        printSettings.PageHeight = heightIn;

        // One value for all four edges, in inches: Narrow 0.2, Wide 0.75, anything else 0.4.
        var marginValue = margins switch
        {
            MarginOption.Narrow => 0.2,
            MarginOption.Wide => 0.75,
            _ => 0.4
        };

        printSettings.MarginTop = marginValue;
        printSettings.MarginBottom = marginValue;
        printSettings.MarginLeft = marginValue;
        printSettings.MarginRight = marginValue;

        // The print call reports failure by returning false, turned here into an exception so
        // callers cannot mistake it for success.
        var success = await _webView.CoreWebView2.PrintToPdfAsync(outputPath, printSettings);
        if (!success)
        {
            throw new InvalidOperationException("Failed to generate PDF.");
        }
    }

    /// <summary>
    /// Runs the action on a new thread set to a single-threaded apartment, as COM automation
    /// objects like Word and Excel expect, and exposes its outcome as a task.
    /// </summary>
    private static Task RunStaAsync(Action action, CancellationToken token)
    {
        var tcs = new TaskCompletionSource<bool>();
        var thread = new Thread(() =>
        {
            try
            {
                // Covers cancellation that arrives between Start and the thread actually running.
                if (token.IsCancellationRequested)
                {
                    tcs.TrySetCanceled(token);
                    return;
                }

                action();
                tcs.TrySetResult(true);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });

        thread.SetApartmentState(ApartmentState.STA);
        // A background thread does not keep the process alive if the app exits mid-export.
        thread.IsBackground = true;
        thread.Start();

        // Cancelling after the action starts only completes the returned task as cancelled; the
        // thread keeps running until Office returns.
        token.Register(() => tcs.TrySetCanceled(token));
        return tcs.Task;
    }

    /// <summary>
    /// Opens the document read-only in a hidden Word instance, exports all of it to PDF, and always
    /// closes and releases both COM objects, even on failure.
    /// </summary>
    private static void ConvertWordToPdf(string inputPath, string outputPath)
    {
        Word.Application? wordApp = null;
        Word.Document? doc = null;

        try
        {
            wordApp = new Word.ApplicationClass
            {
                Visible = false
            };

            // Read-only and hidden, so the source cannot be changed and no window appears.
            doc = wordApp.Documents.Open(inputPath, ReadOnly: true, Visible: false);
            doc.ExportAsFixedFormat(outputPath, Word.WdExportFormat.wdExportFormatPDF,
                OpenAfterExport: false,
                OptimizeFor: Word.WdExportOptimizeFor.wdExportOptimizeForPrint,
                Range: Word.WdExportRange.wdExportAllDocument,
                From: 1,
                To: 1,
                Item: Word.WdExportItem.wdExportDocumentContent,
                IncludeDocProps: false,
                KeepIRM: true,
                CreateBookmarks: Word.WdExportCreateBookmarks.wdExportCreateNoBookmarks,
                DocStructureTags: true,
                BitmapMissingFonts: true,
                UseISO19005_1: false);
        }
        finally
        {
            // The document is closed before Word quits; if Open threw, doc is null and only the
            // application is shut down.
            if (doc != null)
            {
                doc.Close(Word.WdSaveOptions.wdDoNotSaveChanges);
                Marshal.FinalReleaseComObject(doc);
            }

            if (wordApp != null)
            {
                wordApp.Quit();
                Marshal.FinalReleaseComObject(wordApp);
            }
        }
    }

    /// <summary>
    /// Same pattern as the Word export, using a hidden Excel instance and passing only the PDF type
    /// and output path, so every other export option keeps Excel's default.
    /// </summary>
    private static void ConvertExcelToPdf(string inputPath, string outputPath)
    {
        Excel.Application? excelApp = null;
        Excel.Workbook? workbook = null;

        try
        {
            excelApp = new Excel.ApplicationClass
            {
                Visible = false
            };

            workbook = excelApp.Workbooks.Open(inputPath, ReadOnly: true);
            workbook.ExportAsFixedFormat(Excel.XlFixedFormatType.xlTypePDF, outputPath);
        }
        finally
        {
            if (workbook != null)
            {
                // Closing without saving leaves the source workbook untouched.
                workbook.Close(SaveChanges: false);
                Marshal.FinalReleaseComObject(workbook);
            }

            if (excelApp != null)
            {
                excelApp.Quit();
                Marshal.FinalReleaseComObject(excelApp);
            }
        }
    }
}
