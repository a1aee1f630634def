using System.Windows;

namespace ADProvisioningTool.Views;

public partial class AppMessageWindow : Window
{
    /// <summary>
    /// One-button message dialog; the button only closes it.
    /// </summary>
    public AppMessageWindow(string title, string header, string message, string buttonText)
    {
        InitializeComponent();
        // Applied on SourceInitialized because that is when the window handle first exists.
        SourceInitialized += (_, _) => Services.WindowThemeService.ApplyTitleBarTheme(this, Services.LocalAppSettings.GetTheme());
        Title = title;
        HeaderText.Text = header;
        MessageText.Text = message;
        CloseButton.Content = buttonText;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult throws unless the window was opened with ShowDialog.
        DialogResult = true;
        Close();
    }
}
