/*
 * Asks the user how to handle a conflict while copying templates. The answer is exposed as
 * Resolution, together with an apply-to-all flag read from a check box. Each button sets
 * Resolution before closing. Keep both, skip and replace make ShowDialog return true, and Cancel
 * makes it return false.
 */
using ADProvisioningTool.Services;
using System.Windows;
using System.Windows.Threading;

namespace ADProvisioningTool.Views;

public partial class TemplateCopyConflictWindow : Window
{
    public TemplateCopyConflictWindow(string message)
    {
        InitializeComponent();

        SourceInitialized += (_, _) =>
        {
            WindowThemeService.ApplyTitleBarTheme(this, LocalAppSettings.GetTheme());
        };

        MessageText.Text = message;
        // Defaults to Cancel, so closing the window without pressing any button still reads as a
        // cancel.
        Resolution = TemplateCopyConflictResolution.Cancel;
    }

    public TemplateCopyConflictResolution Resolution { get; private set; }
    /// <summary>
    /// An indeterminate check box counts as false.
    /// </summary>
    public bool ApplyToAll => ApplyToAllCheckBox.IsChecked == true;

    private void KeepBothButton_Click(object sender, RoutedEventArgs e)
    {
        // Resolution is set before DialogResult so the value is already in place when ShowDialog
        // returns to the caller.
        Resolution = TemplateCopyConflictResolution.KeepBoth;
        DialogResult = true;
        Close();
    }

    private void SkipButton_Click(object sender, RoutedEventArgs e)
    {
        Resolution = TemplateCopyConflictResolution.SkipExisting;
        DialogResult = true;
        Close();
    }

    private void ReplaceButton_Click(object sender, RoutedEventArgs e)
    {
        Resolution = TemplateCopyConflictResolution.ReplaceExisting;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Resolution = TemplateCopyConflictResolution.Cancel;
        DialogResult = false;
        Close();
    }
}
