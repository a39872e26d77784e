using System.Windows;

namespace PDFify.Windows;

public sealed partial class App : Application
{
}
