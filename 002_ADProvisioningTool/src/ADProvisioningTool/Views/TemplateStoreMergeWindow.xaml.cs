/*
 * Shows a modal prompt with a caller-supplied message and records which of three merge choices the
 * user picked in SelectedAction, which the caller reads once the dialog has closed. The title bar
 * follows the saved theme, and any way of closing other than the two copy buttons leaves the
 * choice at Cancel.
 */
using System.Windows;

namespace ADProvisioningTool.Views;

public partial class TemplateStoreMergeWindow : Window
{
    public TemplateStoreMergeWindow(string message)
    {
        InitializeComponent();
        // The theme is applied on SourceInitialized because the native window handle the title bar
        // depends on exists only from that point.
        SourceInitialized += (_, _) => Services.WindowThemeService.ApplyTitleBarTheme(this, Services.LocalAppSettings.GetTheme());
        MessageText.Text = message;
        // Cancel is preset so that closing through the title bar or Escape reads as Cancel.
        SelectedAction = TemplateStoreMergeAction.Cancel;
    }

    public TemplateStoreMergeAction SelectedAction { get; private set; }

    private void CopyAllButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = TemplateStoreMergeAction.CopyAll;
        DialogResult = true;
        Close();
    }

    private void CopySelectedButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = TemplateStoreMergeAction.CopySelected;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = TemplateStoreMergeAction.Cancel;
        DialogResult = false;
        Close();
    }
}
