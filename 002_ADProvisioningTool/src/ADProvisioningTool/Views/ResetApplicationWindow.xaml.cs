/*
 * Lets the user choose which of four data categories to reset, and keeps a select-all box in step
 * with the four option boxes. The caller reads the four Reset properties after ShowDialog returns
 * true. The two change handlers share one re-entrancy flag, so that the check states one handler
 * writes do not set off the other handler.
 */
using ADProvisioningTool.Services;
using System.Windows;

namespace ADProvisioningTool.Views;

public partial class ResetApplicationWindow : Window
{
    /// <summary>
    /// This is true while either sync method is writing check states, so change events raised by
    /// those writes are ignored.
    /// </summary>
    private bool _isUpdatingSelectionState;

    public ResetApplicationWindow()
    {
        InitializeComponent();

        SourceInitialized += (_, _) =>
        {
            WindowThemeService.ApplyTitleBarTheme(this, LocalAppSettings.GetTheme());
        };

        // Runs the sync once the window has loaded, so select-all matches the option boxes'
        // initial states.
        Loaded += (_, _) => UpdateSelectAllState();
    }

    /// <summary>
    /// An indeterminate (null) state counts as not selected, and the same holds for the other three
    /// properties.
    /// </summary>
    public bool ResetUserTemplates => UserTemplatesCheckBox.IsChecked == true;

    public bool ResetMachineTemplates => MachineTemplatesCheckBox.IsChecked == true;

    public bool ResetApplicationSettings => ApplicationSettingsCheckBox.IsChecked == true;

    public bool ResetActivityLogs => ActivityLogsCheckBox.IsChecked == true;

    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void SelectAllCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isUpdatingSelectionState)
        {
            return;
        }

        // Each assignment below can raise an option box's change event. If UpdateSelectAllState
        // ran at that point, it would see the other three boxes still unchecked after the first
        // assignment and clear select-all again. The flag makes it return early.
        _isUpdatingSelectionState = true;
        var selected = SelectAllCheckBox.IsChecked == true;
        UserTemplatesCheckBox.IsChecked = selected;
        MachineTemplatesCheckBox.IsChecked = selected;
        ApplicationSettingsCheckBox.IsChecked = selected;
        ActivityLogsCheckBox.IsChecked = selected;
        _isUpdatingSelectionState = false;
    }

    private void OptionCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        UpdateSelectAllState();
    }

    private void UpdateSelectAllState()
    {
        if (_isUpdatingSelectionState)
        {
            return;
        }

        _isUpdatingSelectionState = true;
        // Select-all is checked only when all four options are checked, so three checked and one
        // cleared leaves it unchecked. The flag stops this write from flowing back through
        // SelectAllCheckBox_Changed and clearing every option.
        SelectAllCheckBox.IsChecked = UserTemplatesCheckBox.IsChecked == true
            && MachineTemplatesCheckBox.IsChecked == true
            && ApplicationSettingsCheckBox.IsChecked == true
            && ActivityLogsCheckBox.IsChecked == true;
        _isUpdatingSelectionState = false;
    }
}
