/*
 * Keeps a queue of local files and URLs, previews entries in a WebView2 and converts them to PDF
 * in the chosen output folder. It also keeps a recent-entries list capped at 10 and an in-memory
 * log capped at 200, newest first. InitializeWebViewAsync has to run first, because it creates the
 * ConversionService that every conversion and print path checks for. Output options and recent
 * entries are saved through a 500 ms debounce. _isLoadingSettings stops LoadSettings from
 * scheduling saves while it fills properties, and _batchCts links ConvertAllAsync to
 * CancelConversion.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using PDFify.Windows.Models;
using PDFify.Windows.Services;
using System.Text;

namespace PDFify.Windows.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly PreviewService _previewService;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Null until InitializeWebViewAsync has run; until then conversions and printing stop with
    /// "WebView not ready".
    /// </summary>
    private ConversionService? _conversionService;
    private WebView2? _webView;
    /// <summary>
    /// Exists only while ConvertAllAsync runs, which disposes and clears it in its finally block;
    /// CancelConversion cancels it.
    /// </summary>
    private CancellationTokenSource? _batchCts;
    /// <summary>
    /// Token of the pending debounced save; each new ScheduleSettingsSave cancels the previous one
    /// so only the last save in a burst runs.
    /// </summary>
    private CancellationTokenSource? _settingsSaveCts;
    /// <summary>
    /// True while LoadSettings assigns properties, so their change hooks do not schedule saves.
    /// </summary>
    private bool _isLoadingSettings;

    public MainViewModel()
    {
        _previewService = new PreviewService();
        _settingsService = new SettingsService();
        Items = new ObservableCollection<ConversionItem>();
        RecentItems = new ObservableCollection<string>();
        Logs = new ObservableCollection<LogEntry>();
        StatusText = "Ready to convert";
        // Changing the empty default fires OnOutputFolderChanged before loading starts, so a save
        // is scheduled here; it runs after the delay and writes whatever values LoadSettings has
        // set by then.
        OutputFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // Runs after the collections exist, because it refills RecentItems and may replace the
        // desktop default folder.
        LoadSettings();
    }

    public ObservableCollection<ConversionItem> Items { get; }
    public ObservableCollection<string> RecentItems { get; }
    public ObservableCollection<LogEntry> Logs { get; }

    /// <summary>
    /// Setting this triggers OnSelectedItemChanged, which renders the item in the preview.
    /// </summary>
    [ObservableProperty]
    private ConversionItem? selectedItem;

    [ObservableProperty]
    private string statusText = string.Empty;

    [ObservableProperty]
    private int overallProgress;

    [ObservableProperty]
    private string outputFolder = string.Empty;

    [ObservableProperty]
    private PageSizeOption pageSize;

    [ObservableProperty]
    private OrientationOption orientation;

    [ObservableProperty]
    private MarginOption margins;

    [ObservableProperty]
    private bool printBackground = true;

    [ObservableProperty]
    private bool openAfterExport = true;

    /// <summary>
    /// Only ConvertAllAsync sets this, and it uses it to refuse a second batch while one is
    /// running.
    /// </summary>
    [ObservableProperty]
    private bool isConverting;

    /// <summary>
    /// ZoomIn and ZoomOut keep this within 0.5 to 2.0.
    /// </summary>
    [ObservableProperty]
    private double previewZoom = 1.0;

    [RelayCommand]
    private async Task InitializeWebViewAsync(WebView2 webView)
    {
        // The ConversionService is created only after the preview service has initialized the same
        // WebView2, so both share one browser instance.
        _webView = webView;
        _previewService.AttachWebView(webView);
        await _previewService.EnsureInitializedAsync();
        _conversionService = new ConversionService(webView, _previewService);
    }

    [RelayCommand]
    private void AddFiles()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "All supported|*.html;*.htm;*.doc;*.docx;*.xls;*.xlsx;*.txt;*.md;*.ps1;*.bat;*.jpg;*.jpeg;*.png|All files|*.*",
            Multiselect = true
        };

        if (dialog.ShowDialog() == true)
        {
            AddFilesFromPaths(dialog.FileNames);
        }
    }

    /// <summary>
    /// Paths that do not exist or have an unsupported extension are skipped silently. For example,
    /// three paths with one missing file and one .zip add one item and report "Added 1 file(s)"; if
    /// nothing is added, StatusText is left unchanged.
    /// </summary>
    public void AddFilesFromPaths(IEnumerable<string> files)
    {
        var added = 0;
        foreach (var path in files)
        {
            if (!File.Exists(path))
            {
                continue;
            }

            var type = DetectInputType(path);
            if (type == InputType.Unknown)
            {
                continue;
            }
            Items.Add(new ConversionItem(path, type));
            TrackRecent(path);
            added++;
        }

        if (added > 0)
        {
            StatusText = $"Added {added} file(s)";
            AddLog("Info", StatusText);
        }
    }

    [RelayCommand]
    private void AddUrl()
    {
        var dialog = new InputDialog("Enter a URL to convert", "https://")
        {
            Owner = Application.Current?.MainWindow
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var url = dialog.Value;
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        // Only absolute URIs are queued; relative or malformed text is logged as an error.
        if (!Uri.TryCreate(url, UriKind.Absolute, out _))
        {
            StatusText = "Invalid URL";
            AddLog("Error", StatusText);
            return;
        }

        Items.Add(new ConversionItem(url, InputType.Url, isUrl: true));
        TrackRecent(url);
        StatusText = "URL added to queue";
        AddLog("Info", StatusText);
    }

    [RelayCommand]
    private void OpenRecent(string? entry)
    {
        if (string.IsNullOrWhiteSpace(entry))
        {
            return;
        }

        // Recent entries mix URLs and file paths. A path such as C:\docs\a.txt parses as an
        // absolute file URI, so IsFile sends it on to the file checks below; only non-file URIs
        // are queued as URLs.
        if (Uri.TryCreate(entry, UriKind.Absolute, out var uri) && !uri.IsFile)
        {
            Items.Add(new ConversionItem(entry, InputType.Url, isUrl: true));
            StatusText = "URL added to queue";
            AddLog("Info", StatusText);
            TrackRecent(entry);
            return;
        }

        if (!File.Exists(entry))
        {
            StatusText = "File no longer exists";
            AddLog("Warning", StatusText + ": " + entry);
            return;
        }

        var type = DetectInputType(entry);
        if (type == InputType.Unknown)
        {
            StatusText = "Unsupported file type";
            AddLog("Warning", StatusText + ": " + entry);
            return;
        }

        Items.Add(new ConversionItem(entry, type));
        StatusText = "Added from recent";
        AddLog("Info", StatusText);
        TrackRecent(entry);
    }

    [RelayCommand]
    private void PreviewRecent(string? entry)
    {
        if (string.IsNullOrWhiteSpace(entry))
        {
            return;
        }

        if (Uri.TryCreate(entry, UriKind.Absolute, out var uri) && !uri.IsFile)
        {
            var item = new ConversionItem(entry, InputType.Url, isUrl: true);
            // Rendering runs on the UI dispatcher and is not awaited, so errors are caught inside
            // the lambda; the entry is previewed without being added to the queue.
            _ = Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    await _previewService.RenderAsync(item);
                    ApplyZoom();
                    StatusText = "Previewing URL";
                    AddLog("Info", StatusText);
                    // The entry moves to the front of the recent list only after a successful
                    // render.
                    TrackRecent(entry);
                }
                catch (Exception ex)
                {
                    StatusText = "Preview failed: " + ex.Message;
                    AddLog("Error", StatusText);
                }
            });
            return;
        }

        if (!File.Exists(entry))
        {
            StatusText = "File no longer exists";
            AddLog("Warning", StatusText + ": " + entry);
            return;
        }

        var type = DetectInputType(entry);
        if (type == InputType.Unknown)
        {
            StatusText = "Unsupported file type";
            AddLog("Warning", StatusText + ": " + entry);
            return;
        }

        var previewItem = new ConversionItem(entry, type);
        _ = Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                await _previewService.RenderAsync(previewItem);
                ApplyZoom();
                StatusText = "Previewing recent file";
                AddLog("Info", StatusText);
                TrackRecent(entry);
            }
            catch (Exception ex)
            {
                StatusText = "Preview failed: " + ex.Message;
                AddLog("Error", StatusText);
            }
        });
    }

    [RelayCommand]
    private void RemoveRecent(string? entry)
    {
        if (string.IsNullOrWhiteSpace(entry))
        {
            return;
        }

        // Matching ignores case, the same rule TrackRecent uses.
        var match = RecentItems.FirstOrDefault(item => string.Equals(item, entry, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
        {
            RecentItems.Remove(match);
            StatusText = "Removed from recent";
            AddLog("Info", StatusText);
            ScheduleSettingsSave();
        }
    }

    [RelayCommand]
    private void ChooseOutput()
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select output folder"
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            OutputFolder = dialog.SelectedPath;
        }
    }

    [RelayCommand]
    private async Task ConvertSelectedAsync()
    {
        if (SelectedItem is null)
        {
            StatusText = "Select an item first";
            AddLog("Warning", StatusText);
            return;
        }

        // A single conversion gets no cancellation token, so CancelConversion cannot stop it, and
        // it does not set IsConverting.
        await ConvertItemAsync(SelectedItem, CancellationToken.None);
    }

    [RelayCommand]
    private async Task ConvertAllAsync()
    {
        if (Items.Count == 0)
        {
            StatusText = "No items to convert";
            AddLog("Warning", StatusText);
            return;
        }

        if (IsConverting)
        {
            return;
        }

        IsConverting = true;
        OverallProgress = 0;
        _batchCts = new CancellationTokenSource();
        var token = _batchCts.Token;

        try
        {
            var completed = 0;
            // A snapshot lets the loop keep going if the queue is changed or cleared during an
            // await; items added mid-batch are not converted.
            var items = Items.ToList();
            foreach (var item in items)
            {
                // Cancellation is checked between items, so the item already in progress finishes
                // or fails before the loop stops.
                if (token.IsCancellationRequested)
                {
                    StatusText = "Conversion cancelled";
                    AddLog("Warning", StatusText);
                    break;
                }

                await ConvertItemAsync(item, token);
                completed++;
                // ConvertItemAsync handles its own failures, so failed items still count. With 3
                // items, progress goes 33, 66, 100 because the cast truncates.
                OverallProgress = (int)((double)completed / items.Count * 100);
            }

            if (!token.IsCancellationRequested)
            {
                StatusText = "Batch conversion complete";
                AddLog("Info", StatusText);
            }
        }
        catch (OperationCanceledException)
        {
            StatusText = "Conversion cancelled";
            AddLog("Warning", StatusText);
        }
        catch (Exception ex)
        {
            StatusText = "Batch failed: " + ex.Message;
            AddLog("Error", StatusText);
        }
        finally
        {
            IsConverting = false;
            _batchCts?.Dispose();
            _batchCts = null;
        }
    }

    [RelayCommand]
    private void CancelConversion()
    {
        // Has no effect on the batch when none is running, though the status still reads
        // "Cancelling...".
        _batchCts?.Cancel();
        StatusText = "Cancelling...";
        AddLog("Warning", StatusText);
    }

    [RelayCommand]
    private void ClearQueue()
    {
        // Running batches keep converting their own snapshot even after the queue is cleared.
        Items.Clear();
        StatusText = "Queue cleared";
        OverallProgress = 0;
        AddLog("Info", StatusText);
    }

    [RelayCommand]
    private void RefreshPreview()
    {
        _webView?.Reload();
    }

    [RelayCommand]
    private void ZoomIn()
    {
        // Steps by 0.1 and caps at 2.0; for example, 1.95 becomes 2.0, not 2.05.
        PreviewZoom = Math.Min(2.0, PreviewZoom + 0.1);
        ApplyZoom();
    }

    [RelayCommand]
    private void ZoomOut()
    {
        PreviewZoom = Math.Max(0.5, PreviewZoom - 0.1);
        ApplyZoom();
    }

    [RelayCommand]
    private async Task PrintPreviewAsync()
    {
        if (_conversionService is null)
        {
            StatusText = "WebView not ready";
            AddLog("Warning", StatusText);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = "PDF File|*.pdf",
            FileName = "preview.pdf"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Prints whatever page the WebView currently shows, using the current page size,
            // orientation, margin and background options.
            await _conversionService.PrintCurrentAsync(dialog.FileName, PageSize, Orientation, Margins, PrintBackground);
            StatusText = "Saved: " + dialog.FileName;
            AddLog("Info", StatusText);
        }
        catch (Exception ex)
        {
            StatusText = "Print failed: " + ex.Message;
            AddLog("Error", StatusText);
        }
    }

    [RelayCommand]
    private void ExportLogs()
    {
        if (Logs.Count == 0)
        {
            StatusText = "No logs to export";
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = "Text File|*.txt",
            FileName = "pdfify-logs.txt"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Logs keeps the newest entry first, so the exported file is in newest-first order.
        var builder = new StringBuilder();
        foreach (var entry in Logs)
        {
            builder.AppendLine(entry.Display);
        }

        File.WriteAllText(dialog.FileName, builder.ToString());
        StatusText = "Logs exported: " + dialog.FileName;
        AddLog("Info", StatusText);
    }

    [RelayCommand]
    private void ClearLogs()
    {
        // Nothing is logged here, so the cleared list stays empty.
        Logs.Clear();
        StatusText = "Logs cleared";
    }

    [RelayCommand]
    private void OpenOutput(ConversionItem? item)
    {
        if (item?.OutputPath is null)
        {
            return;
        }

        TryOpen(item.OutputPath);
    }

    [RelayCommand]
    private void ShowInFolder(ConversionItem? item)
    {
        if (item?.OutputPath is null)
        {
            return;
        }

        try
        {
            // The /select switch opens Explorer with the file highlighted; the quotes keep paths
            // with spaces in one argument.
            var args = $"/select,\"{item.OutputPath}\"";
            Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true });
        }
        catch
        {
            // ignore explorer errors
        }
    }

    private void ApplyZoom()
    {
        // Before CoreWebView2 exists the zoom is only stored, and it is applied on the next
        // render.
        if (_webView?.CoreWebView2 is not null)
        {
            _webView.ZoomFactor = PreviewZoom;
        }
    }

    private async Task ConvertItemAsync(ConversionItem item, CancellationToken token)
    {
        if (_conversionService is null)
        {
            StatusText = "WebView not ready";
            AddLog("Warning", StatusText);
            return;
        }

        if (token.IsCancellationRequested)
        {
            return;
        }

        // Built before any work starts, so later changes to the output options do not affect this
        // item.
        var outputPath = BuildOutputPath(item);
        item.Status = ConversionStatus.InProgress;
        item.Progress = 5;
        StatusText = $"Converting {item.DisplayName}";
        AddLog("Info", StatusText);

        try
        {
            // Word and Excel files go through the Office route, which receives the cancellation
            // token. Progress moves from 5 to 15 and then to 90 here, or to 20 and then to 90 on
            // the web route.
            if (item.InputType == InputType.Word || item.InputType == InputType.Excel)
            {
                item.Progress = 15;
                await _conversionService.ConvertOfficeAsync(item, outputPath, token);
                item.Progress = 90;
            }
            else
            {
                item.Progress = 20;
                // InvokeAsync with an async lambda returns an operation wrapping a Task. The first
                // await yields that inner Task and the second waits for the conversion itself,
                // which runs on the UI thread and gets no token.
                await await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    await _conversionService.ConvertWebAsync(item, outputPath, PageSize, Orientation, Margins, PrintBackground);
                });
                item.Progress = 90;
            }

            // If cancellation arrives after the file is produced, the item keeps InProgress status
            // and no OutputPath, and OpenOutput and ShowInFolder stay inactive for it.
            if (token.IsCancellationRequested)
            {
                return;
            }

            item.Status = ConversionStatus.Completed;
            item.Progress = 100;
            item.OutputPath = outputPath;
            StatusText = $"Saved: {outputPath}";
            AddLog("Info", StatusText);

            if (OpenAfterExport)
            {
                TryOpen(outputPath);
            }
        }
        catch (OperationCanceledException)
        {
            item.Status = ConversionStatus.Failed;
            StatusText = "Conversion cancelled";
            AddLog("Warning", StatusText);
        }
        catch (Exception ex)
        {
            item.Status = ConversionStatus.Failed;
            StatusText = $"Failed: {ex.Message}";
            AddLog("Error", StatusText);
        }
    }

    private string BuildOutputPath(ConversionItem item)
    {
        // A URL without an OutputName becomes "webpage". Two items that resolve to the same base
        // name target the same file in the output folder.
        var baseName = string.IsNullOrWhiteSpace(item.OutputName)
            ? (item.IsUrl ? "webpage" : Path.GetFileNameWithoutExtension(item.FilePath))
            : item.OutputName;

        // Runs of invalid characters collapse into one underscore because empty pieces are
        // dropped. For example, "Q3:<report" becomes "Q3_report.pdf".
        var safeName = string.Join("_", baseName.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        return Path.Combine(OutputFolder, $"{safeName}.pdf");
    }

    private static InputType DetectInputType(string filePath)
    {
        // Lowercasing makes ".DOCX" match; a path without an extension yields an empty string and
        // maps to Unknown.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext switch
        {
            ".html" or ".htm" => InputType.Html,
            ".docx" or ".doc" => InputType.Word,
            ".xlsx" or ".xls" => InputType.Excel,
            ".txt" => InputType.Text,
            ".md" => InputType.Markdown,
            ".ps1" or ".bat" => InputType.Script,
            ".jpg" or ".jpeg" or ".png" => InputType.Image,
            _ => InputType.Unknown
        };
    }

    private void TrackRecent(string entry)
    {
        // A repeated entry moves to the front in its new spelling instead of appearing twice; the
        // list is trimmed from the end to 10 entries.
        var existing = RecentItems.FirstOrDefault(item => string.Equals(item, entry, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            RecentItems.Remove(existing);
        }

        RecentItems.Insert(0, entry);
        while (RecentItems.Count > 10)
        {
            RecentItems.RemoveAt(RecentItems.Count - 1);
        }

        ScheduleSettingsSave();
    }

    private void LoadSettings()
    {
        _isLoadingSettings = true;
        var settings = _settingsService.Load();
        // A blank stored folder keeps the desktop default set in the constructor.
        if (!string.IsNullOrWhiteSpace(settings.OutputFolder))
        {
            OutputFolder = settings.OutputFolder;
        }
        PageSize = settings.PageSize;
        Orientation = settings.Orientation;
        Margins = settings.Margins;
        PrintBackground = settings.PrintBackground;
        OpenAfterExport = settings.OpenAfterExport;

        RecentItems.Clear();
        foreach (var item in settings.RecentItems)
        {
            RecentItems.Add(item);
        }
        _isLoadingSettings = false;
    }

    private void ScheduleSettingsSave()
    {
        if (_isLoadingSettings)
        {
            return;
        }

        // Debounce: three setting changes within 500 ms cancel the first two pending saves, so
        // only one save runs.
        _settingsSaveCts?.Cancel();
        var cts = new CancellationTokenSource();
        _settingsSaveCts = cts;
        // The delay and the save run on a thread-pool thread; the cancellation caught below is the
        // normal outcome for a superseded save.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(500, cts.Token);
                if (!cts.Token.IsCancellationRequested)
                {
                    SaveSettings();
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    private void SaveSettings()
    {
        var settings = new AppSettings
        {
            OutputFolder = OutputFolder,
            PageSize = PageSize,
            Orientation = Orientation,
            Margins = Margins,
            PrintBackground = PrintBackground,
            OpenAfterExport = OpenAfterExport,
            RecentItems = RecentItems.ToList()
        };

        _settingsService.Save(settings);
    }

    private void AddLog(string level, string message)
    {
        // The newest entry goes to index 0, and once the list passes 200 the oldest entry at the
        // end is dropped.
        Logs.Insert(0, new LogEntry
        {
            Level = level,
            Message = message
        });

        if (Logs.Count > 200)
        {
            Logs.RemoveAt(Logs.Count - 1);
        }
    }

    private static void TryOpen(string filePath)
    {
        try
        {
            // UseShellExecute opens the file with whatever application Windows associates with its
            // extension.
            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
        }
        catch
        {
            // ignore shell errors
        }
    }

    partial void OnSelectedItemChanged(ConversionItem? value)
    {
        // Clearing the selection leaves the last preview on screen.
        if (value is null)
        {
            return;
        }

        // Not awaited, so render failures are reported to StatusText and the log from inside the
        // lambda.
        _ = Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                await _previewService.RenderAsync(value);
                ApplyZoom();
            }
            catch (Exception ex)
            {
                StatusText = $"Preview failed: {ex.Message}";
                AddLog("Error", StatusText);
            }
        });
    }

    partial void OnOutputFolderChanged(string value)
    {
        // Each persisted option has a hook like this one, so any change leads to a debounced save.
        ScheduleSettingsSave();
    }

    partial void OnPageSizeChanged(PageSizeOption value)
    {
        ScheduleSettingsSave();
    }

    partial void OnOrientationChanged(OrientationOption value)
    {
        ScheduleSettingsSave();
    }

    partial void OnMarginsChanged(MarginOption value)
    {
        ScheduleSettingsSave();
    }

    partial void OnPrintBackgroundChanged(bool value)
    {
        ScheduleSettingsSave();
    }

    partial void OnOpenAfterExportChanged(bool value)
    {
        ScheduleSettingsSave();
    }
}
