/*
 * Shows a read-only summary of a report export's scope, group filter, selected columns and output
 * path before the export runs. ShowDialog returns true only when Continue_Click runs, and any
 * other way of closing leaves it false.
 */
using ADProvisioningTool.Services;
using System.Collections.Generic;
using System.Windows;

namespace ADProvisioningTool.Views;

public partial class ReportExportReviewDialog : Window
{
    public ReportExportReviewDialog(
        string scopeText,
        bool requireGroups,
        IReadOnlyList<string> selectedGroups,
        IReadOnlyList<string> selectedColumns,
        string outputPath)
    {
        InitializeComponent();

        // The title bar theme is applied in SourceInitialized because that is when the native
        // window handle exists.
        SourceInitialized += (_, _) =>
        {
            WindowThemeService.ApplyTitleBarTheme(this, LocalAppSettings.GetTheme());
        };

        // A blank or whitespace-only value shows as a readable default, so "" or "  " displays
        // "All users".
        ScopeText.Text = string.IsNullOrWhiteSpace(scopeText) ? "All users" : scopeText;
        OutputPathText.Text = string.IsNullOrWhiteSpace(outputPath) ? "None" : outputPath;

        // When groups are not required, the groups list is hidden and selectedGroups is never
        // read.
        if (!requireGroups)
        {
            GroupRequirementText.Text = "Not required";
            GroupsList.Visibility = Visibility.Collapsed;
        }
        else
        {
            GroupRequirementText.Text = "Required (ALL selected groups)";
            // An empty selection shows a single "None" row rather than an empty list.
            GroupsList.ItemsSource = selectedGroups.Count > 0
                ? selectedGroups
                : new[] { "None" };
        }

        // Columns are always shown, whatever requireGroups is, and use the same "None" fallback.
        ColumnsList.ItemsSource = selectedColumns.Count > 0
            ? selectedColumns
            : new[] { "None" };
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        // Assigning DialogResult makes ShowDialog return true to the caller.
        DialogResult = true;
        Close();
    }
}
