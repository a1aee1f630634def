/*
 * Asks for another template name when the chosen name is already taken. The text box is prefilled
 * with a suggested name, and the trimmed text is returned through ResolvedTemplateName.
 * SelectedAction becomes SaveAsResolvedName only after a non-blank name is accepted; otherwise it
 * stays Cancel.
 */
using ADProvisioningTool.Services;
using System.Windows;
using System.Windows.Input;

namespace ADProvisioningTool.Views;

public partial class TemplateNameCollisionWindow : Window
{
    public enum CollisionAction
    {
        Cancel,
        SaveAsResolvedName
    }

    public CollisionAction SelectedAction { get; private set; } = CollisionAction.Cancel;
    /// <summary>
    /// The text is trimmed on every read, so "  Sales " yields "Sales" and a name made only of
    /// spaces yields an empty string.
    /// </summary>
    public string ResolvedTemplateName => TemplateNameBox.Text.Trim();

    public TemplateNameCollisionWindow(string existingName, string suggestedName)
    {
        InitializeComponent();

        SourceInitialized += (_, _) =>
        {
            WindowThemeService.ApplyTitleBarTheme(this, LocalAppSettings.GetTheme());
        };

        HeaderText.Text = "Template Name Already Exists";
        MessageText.Text =
            $"A template named '{existingName}' already exists.{Environment.NewLine}{Environment.NewLine}" +
            "Choose a different name below, save it as shown, or cancel and keep editing.";

        TemplateNameBox.Text = suggestedName;
        // Focus and select-all wait for the box's Loaded event, so the first keystroke replaces
        // the whole suggested name.
        TemplateNameBox.Loaded += (_, _) =>
        {
            TemplateNameBox.Focus();
            TemplateNameBox.SelectAll();
            Keyboard.Focus(TemplateNameBox);
        };

        SaveAsButton.Content = "Save";
    }

    private void SaveAsButton_Click(object sender, RoutedEventArgs e)
    {
        // A blank name keeps the dialog open and shows a message, leaving SelectedAction and
        // DialogResult unchanged.
        if (string.IsNullOrWhiteSpace(ResolvedTemplateName))
        {
            ValidationText.Text = "Template name cannot be blank.";
            TemplateNameBox.Focus();
            return;
        }

        // Clears any error message left over from an earlier blank attempt.
        ValidationText.Text = string.Empty;
        SelectedAction = CollisionAction.SaveAsResolvedName;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = CollisionAction.Cancel;
        DialogResult = false;
        Close();
    }
}
