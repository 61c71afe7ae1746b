using System.Windows;

namespace RelayDesktopStreamer;

/// <summary>
/// A small question: a message, a text box when <c>response</c> is given, and OK/Cancel.
/// ShowDialog returns true only for OK.
/// </summary>
public partial class PromptWindow : Window
{
    public PromptWindow(string title, string message, string? response, string okText)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        OkButton.Content = okText;

        if (response is not null)
        {
            ResponseTextBox.Text = response;
            ResponseTextBox.Visibility = Visibility.Visible;
            Loaded += (_, _) =>
            {
                ResponseTextBox.Focus();
                ResponseTextBox.SelectAll();
            };
        }
    }

    /// <summary>What was typed in the text box.</summary>
    public string ResponseText => ResponseTextBox.Text;

    private void OkButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
