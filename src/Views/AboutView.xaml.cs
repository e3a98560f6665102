/*
 * Shows version, build and runtime details and the automatic update setting, which is saved as
 * soon as the box changes. Check now calls the main window's CheckForUpdateAsync in manual mode
 * and shows the text it returns, keeping the button disabled until the check ends.
 */
using System.Windows;
using System.Windows.Controls;
using Astronomy.Infrastructure;
using Astronomy.Services;

namespace Astronomy.Views;

/// <summary>Om programmet: version, varifrån uppdateringarna kommer och inställningen för dem.</summary>
public partial class AboutView : UserControl
{
    private bool _loading = true;            // set up the controls before they fire events

    public AboutView()
    {
        InitializeComponent();
        VersionText.Text = $"Version {AppInfo.Version}";
        BuildText.Text = $"Byggd {AppInfo.BuildDate:yyyy-MM-dd HH:mm}";
        DescriptionText.Text = AppInfo.Description;
        RuntimeText.Text = $"Körs på {AppInfo.Runtime}";
        CopyrightText.Text = AppInfo.Copyright;

        // Setting IsChecked fires AutoUpdate_Changed, which _loading makes ignore so opening the
        // page doesn't save settings.
        AutoUpdateCheck.IsChecked = AppSettings.Current.CheckForUpdates;
        _loading = false;
    }

    private void AutoUpdate_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        AppSettings.Current.CheckForUpdates = AutoUpdateCheck.IsChecked == true;
        AppSettings.Current.Save();
    }

    private async void CheckNow_Click(object sender, RoutedEventArgs e)
    {
        CheckNowButton.IsEnabled = false;
        UpdateStatus.Visibility = Visibility.Visible;
        UpdateStatus.Text = "Letar efter en ny version …";
        try
        {
            // Manual mode ignores the automatic setting and the skipped version, and failures come
            // back as text rather than exceptions.
            UpdateStatus.Text = await MainWindow.Instance!.CheckForUpdateAsync(manual: true);
        }
        finally
        {
            CheckNowButton.IsEnabled = true;
        }
    }

    private void DownloadPage_Click(object sender, RoutedEventArgs e)
        => Native.Open("https://downloads.example/program/astronomy/");

    private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
        => Native.Open(AppInfo.DataFolder);

    private void Link_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        Native.Open(e.Uri.AbsoluteUri);
        // Marked handled so the hyperlink doesn't also navigate on its own.
        e.Handled = true;
    }
}
