/*
 * Shows the about window: on load it writes the executing assembly's version into a text block,
 * and a clicked hyperlink opens through the operating system shell before the window closes.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;

namespace MySqlExporter;

public partial class About : Window
{
    public About()
    {
        InitializeComponent();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        tbVersion.Text = "Version: " + Assembly.GetExecutingAssembly().GetName().Version?.ToString();
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        Close();
        e.Handled = true;
    }
}
