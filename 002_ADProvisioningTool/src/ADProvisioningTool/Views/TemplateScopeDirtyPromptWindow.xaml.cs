/*
 * Prompts to save, discard or cancel unsaved template changes before a scope switch; each button
 * stores its choice in SelectedAction and closes the window for the caller to read.
 */
using System.Windows;
using ADProvisioningTool.Services;

namespace ADProvisioningTool.Views;

public partial class TemplateScopeDirtyPromptWindow : Window
{
    public TemplateScopeDirtyPromptWindow(string message)
    {
        InitializeComponent();
        // Runs on SourceInitialized because the native window handle that title bar styling needs
        // exists only from then.
        SourceInitialized += (_, _) =>
            WindowThemeService.ApplyTitleBarTheme(this, LocalAppSettings.GetTheme());

        MessageText.Text = string.IsNullOrWhiteSpace(message)
            ? "Save template changes before switching scope?"
            : message;
        // Default, so closing from the title bar counts as Cancel.
        SelectedAction = TemplateScopeDirtyAction.Cancel;
    }

    public TemplateScopeDirtyAction SelectedAction { get; private set; }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = TemplateScopeDirtyAction.Save;
        DialogResult = true;
        Close();
    }

    private void DiscardButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = TemplateScopeDirtyAction.Discard;
        DialogResult = false;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = TemplateScopeDirtyAction.Cancel;
        DialogResult = null;
        Close();
    }
}
