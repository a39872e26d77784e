/*
 * Prompt window that prefills its text box with the caret at the end; OK sets DialogResult true,
 * which closes it, and Value returns the typed text.
 */
using System.Windows;

namespace PDFify.Windows;

public sealed partial class InputDialog : Window
{
    public InputDialog(string prompt, string defaultValue)
    {
        InitializeComponent();
        PromptText.Text = prompt;
        ValueBox.Text = defaultValue;
        ValueBox.CaretIndex = defaultValue.Length;
    }

    public string Value => ValueBox.Text;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
