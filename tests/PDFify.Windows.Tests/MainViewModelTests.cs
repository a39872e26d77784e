/*
 * Drives MainViewModel only through its public methods and commands, using real files created in a
 * temporary folder. Each test gets a fresh folder, which also serves as the settings location, so
 * one view model's saved options and recent list can be read by a later one. Status text is
 * checked right after the step that sets it, because each later call overwrites it.
 */
using PDFify.Windows.Models;
using PDFify.Windows.ViewModels;
using Xunit;

// The tests point $XDG_CONFIG_HOME, which is process-wide, at a folder of their own: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PDFify.Windows.Tests;

public sealed class MainViewModelTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("pdfify-tests-").FullName;

    /// <summary>
    /// This must run before any view model is created, so that every settings read and write in the
    /// test lands in this test's folder.
    /// </summary>
    public MainViewModelTests()
    {
        // SettingsService keeps settings.json under ApplicationData, which is $XDG_CONFIG_HOME on Linux.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
    }

    public void Dispose()
    {
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void AddFilesFromPaths_QueuesEachSupportedFileWithItsType()
    {
        (string Name, InputType Type)[] expected =
        [
            ("page.html", InputType.Html), ("page.htm", InputType.Html),
            ("letter.docx", InputType.Word), ("letter.doc", InputType.Word),
            ("sheet.xlsx", InputType.Excel), ("sheet.xls", InputType.Excel),
            ("notes.txt", InputType.Text), ("readme.md", InputType.Markdown),
            ("setup.ps1", InputType.Script), ("run.bat", InputType.Script),
            ("photo.jpg", InputType.Image), ("photo.jpeg", InputType.Image), ("PHOTO.PNG", InputType.Image)
        ];
        var paths = expected.Select(file => CreateFile(file.Name)).ToList();
        var viewModel = new MainViewModel();

        // Fifteen paths go in, but the zip and the path that does not exist must be skipped. That
        // leaves 13 items and the "Added 13 file(s)" status.
        viewModel.AddFilesFromPaths([.. paths, CreateFile("archive.zip"), Path.Combine(_folder, "missing.txt")]);

        // PHOTO.PNG expecting Image shows that extensions match regardless of case.
        Assert.Equal(expected.Select(file => file.Type), viewModel.Items.Select(item => item.InputType));
        Assert.Equal("Added 13 file(s)", viewModel.StatusText);
        // Recent items are listed newest first and capped at ten. With 13 files, that is expected
        // entries 12 down to 3, from PHOTO.PNG back to letter.doc.
        Assert.Equal(paths.AsEnumerable().Reverse().Take(10), viewModel.RecentItems);
    }

    [Fact]
    public void OpenRecent_QueuesUrlsAndExistingFilesAndWarnsForTheRest()
    {
        var viewModel = new MainViewModel();

        viewModel.OpenRecentCommand.Execute("https://example.com/");
        viewModel.OpenRecentCommand.Execute(CreateFile("readme.md"));
        viewModel.OpenRecentCommand.Execute(Path.Combine(_folder, "gone.txt"));
        Assert.Equal("File no longer exists", viewModel.StatusText);
        viewModel.OpenRecentCommand.Execute(CreateFile("archive.zip"));
        Assert.Equal("Unsupported file type", viewModel.StatusText);

        // Only the URL, flagged IsUrl, and the markdown file are queued. The missing file and the
        // zip add nothing.
        Assert.Equal([(InputType.Url, true), (InputType.Markdown, false)],
            viewModel.Items.Select(item => (item.InputType, item.IsUrl)));
    }

    [Fact]
    public void RecentItems_KeepTheTenNewestWithoutRepeatsAndDropRemovedEntries()
    {
        var viewModel = new MainViewModel();
        var urls = Enumerable.Range(0, 12).Select(i => $"https://example.com/{i}").ToList();

        // Trace: after urls 0–11 the list is 11 down to 2, since 0 and 1 fall past ten. Reopening
        // urls[5] moves it to the front without a repeat. Removing urls[9] then leaves nine
        // entries, and the dropped urls[1] does not come back.
        foreach (var url in urls.Append(urls[5]))
        {
            viewModel.OpenRecentCommand.Execute(url);
        }
        viewModel.RemoveRecentCommand.Execute(urls[9]);

        Assert.Equal([urls[5], urls[11], urls[10], urls[8], urls[7], urls[6], urls[4], urls[3], urls[2]],
            viewModel.RecentItems);
    }

    [Fact]
    public async Task Options_AreLoadedByTheNextStartOnceTheSaveDelayHasPassed()
    {
        var first = new MainViewModel
        {
            PageSize = PageSizeOption.Letter,
            Orientation = OrientationOption.Landscape,
            Margins = MarginOption.Wide,
            OutputFolder = _folder,
            PrintBackground = false,
            OpenAfterExport = false
        };
        first.OpenRecentCommand.Execute("https://example.com/");

        // The 1.5 s wait comes before the second view model is built, and that model is expected
        // to load the first one's options and recent list.
        await Task.Delay(1500);
        var second = new MainViewModel();

        Assert.Equal((PageSizeOption.Letter, OrientationOption.Landscape, MarginOption.Wide, _folder, false, false),
            (second.PageSize, second.Orientation, second.Margins, second.OutputFolder, second.PrintBackground, second.OpenAfterExport));
        Assert.Equal(["https://example.com/"], second.RecentItems);
    }

    [Fact]
    public async Task QueueCommands_SayWhatIsMissingAndClear()
    {
        var viewModel = new MainViewModel();

        // Both commands run with an empty queue and no selection, so each one only reports what is
        // missing.
        await viewModel.ConvertAllCommand.ExecuteAsync(null);
        Assert.Equal("No items to convert", viewModel.StatusText);
        await viewModel.ConvertSelectedCommand.ExecuteAsync(null);
        Assert.Equal("Select an item first", viewModel.StatusText);

        // Queues one file so that ClearQueue has something to remove.
        viewModel.AddFilesFromPaths([CreateFile("notes.txt")]);
        viewModel.ClearQueueCommand.Execute(null);
        Assert.Empty(viewModel.Items);
        viewModel.ClearLogsCommand.Execute(null);
        Assert.Empty(viewModel.Logs);
    }

    /// <summary>
    /// Writes the file's own name as its content so that it exists on disk, then returns its full
    /// path.
    /// </summary>
    private string CreateFile(string name)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, name);
        return path;
    }
}
