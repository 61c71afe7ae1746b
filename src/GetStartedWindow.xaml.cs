/*
 * A startup window whose checkbox reports an inverted show-on-launch preference through a
 * callback; it also opens a guide and closes itself.
 */
using System;
using System.Windows;
using RelayDesktopStreamer.Services;

namespace RelayDesktopStreamer;

public partial class GetStartedWindow : Window
{
    private readonly Action<bool> _setShowOnLaunch;
    private readonly bool _ready;

    public GetStartedWindow(bool showOnLaunch, Action<bool> setShowOnLaunch)
    {
        InitializeComponent();
        _setShowOnLaunch = setShowOnLaunch;
        DontShowAgainCheckBox.IsChecked = !showOnLaunch;
        _ready = true;
    }

    private void DontShowAgainCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Setting IsChecked in the constructor can raise this handler; until setup finishes, the
        // guard keeps that initial value from being written back.
        if (!_ready)
            return;
        // Checked means "don't show", so the inverse is reported; a null state counts as unchecked
        // and reports true.
        _setShowOnLaunch(!(DontShowAgainCheckBox.IsChecked ?? false));
    }

    private void GuideLink_Click(object sender, RoutedEventArgs e)
    {
        GuideLauncher.Open();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
