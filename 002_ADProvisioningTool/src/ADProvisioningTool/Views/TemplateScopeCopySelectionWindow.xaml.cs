/*
 * Lists template names for the user to choose from, sorted without regard to case. The chosen
 * names are exposed through SelectedTemplateNames after ShowDialog returns true. The copy button
 * does nothing until at least one name is selected.
 */
using ADProvisioningTool.Services;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ADProvisioningTool.Views;

public partial class TemplateScopeCopySelectionWindow : Window
{
    public TemplateScopeCopySelectionWindow(IEnumerable<string> templateNames, string message)
    {
        InitializeComponent();

        SourceInitialized += (_, _) =>
        {
            WindowThemeService.ApplyTitleBarTheme(this, LocalAppSettings.GetTheme());
        };

        MessageText.Text = message;

        // OrdinalIgnoreCase orders "alpha", "Beta", "gamma" as shown, whatever their case.
        // Duplicate names are added as separate rows.
        foreach (var templateName in templateNames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
        {
            TemplateListBox.Items.Add(templateName);
        }
    }

    /// <summary>
    /// A new list is built from the current selection each time this property is read.
    /// </summary>
    public IReadOnlyList<string> SelectedTemplateNames =>
        TemplateListBox.SelectedItems.Cast<string>().ToList();

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected the click is ignored and the window stays open.
        if (TemplateListBox.SelectedItems.Count == 0)
        {
            return;
        }

        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
