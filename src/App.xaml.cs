using System.Windows;

namespace RelayDesktopStreamer;

/// <summary>The start: opens MainWindow (StartupUri) with the shared brushes and button styles.</summary>
public partial class App : Application
{
}
