/*
 * Shows a modal setup prompt whose title, header, message and button captions all come from the
 * caller, so one window can serve several template store questions. The optional third button
 * appears only when it is given text. Each button stores its matching choice in SelectedAction
 * before closing. The caller should read SelectedAction rather than the dialog result alone,
 * because all three choice buttons report true.
 */
using System.Windows;

namespace ADProvisioningTool.Views;

public partial class TemplateStoreSwitchWindow : Window
{
    public TemplateStoreSwitchWindow(
        string title,
        string header,
        string message,
        string primaryButtonText,
        string secondaryButtonText,
        string? tertiaryButtonText = null)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => Services.WindowThemeService.ApplyTitleBarTheme(this, Services.LocalAppSettings.GetTheme());
        // A blank or whitespace-only title or header falls back to fixed default text, while the
        // message and button captions are shown exactly as passed.
        Title = string.IsNullOrWhiteSpace(title) ? "Template Store Setup" : title;
        HeaderText.Text = string.IsNullOrWhiteSpace(header) ? "Configure template store" : header;
        MessageText.Text = message;
        PrimaryButton.Content = primaryButtonText;
        SecondaryButton.Content = secondaryButtonText;
        if (string.IsNullOrWhiteSpace(tertiaryButtonText))
        {
            // Collapsed rather than Hidden, so the missing button takes up no layout space.
            TertiaryButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            TertiaryButton.Content = tertiaryButtonText;
            TertiaryButton.Visibility = Visibility.Visible;
        }

        // Cancel is preset so that closing the window without pressing a button reads as Cancel.
        SelectedAction = TemplateStoreSwitchAction.Cancel;
    }

    public TemplateStoreSwitchAction SelectedAction { get; private set; }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = TemplateStoreSwitchAction.Primary;
        DialogResult = true;
        Close();
    }

    private void SecondaryButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = TemplateStoreSwitchAction.Secondary;
        DialogResult = true;
        Close();
    }

    private void TertiaryButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = TemplateStoreSwitchAction.Tertiary;
        // Primary, Secondary and Tertiary all set true, and only Cancel sets false, so
        // SelectedAction is what tells the three choices apart.
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = TemplateStoreSwitchAction.Cancel;
        DialogResult = false;
        Close();
    }
}
