/*
 * Binds the window to one MainViewModel, hands the preview WebView to its initialize command once
 * the window has loaded, and passes files dropped on the queue to the model.
 */
using System.Windows;
using PDFify.Windows.ViewModels;

namespace PDFify.Windows;

public sealed partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;
        Loaded += (_, _) => _viewModel.InitializeWebViewCommand.Execute(PreviewWebView);
    }

    private void Queue_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            _viewModel.AddFilesFromPaths(paths);
        }
    }
}
