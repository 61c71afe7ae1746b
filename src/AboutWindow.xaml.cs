using System.Windows;

namespace RelayDesktopStreamer;

/// <summary>The program's name and version.</summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        // ToString(3) keeps major.minor.build; a missing version leaves just "Version ".
        VersionText.Text = $"Version {typeof(AboutWindow).Assembly.GetName().Version?.ToString(3)}";
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
