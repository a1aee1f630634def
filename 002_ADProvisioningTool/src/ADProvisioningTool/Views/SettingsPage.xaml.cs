/*
 * Makes a settings view model the page's data context and scrolls the enclosing ScrollViewer back
 * to the top when the page loads. When the page unloads, it detaches its handlers and disposes the
 * view model. A host calls ConfirmNavigateAway before leaving the page. If the home folder
 * provisioning defaults have unsaved changes, it asks the user to save, discard or cancel, and
 * returns whether navigation may go ahead. The ACL rule buttons pass their requests straight to
 * the view model.
 */
using ADProvisioningTool.Services;
using ADProvisioningTool.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace ADProvisioningTool.Views;

public partial class SettingsPage : Page
{
    private readonly SettingsViewModel _viewModel;

    public SettingsPage()
    {
        InitializeComponent();

        _viewModel = new SettingsViewModel(new LocalTemplateService());
        DataContext = _viewModel;
        Loaded += SettingsPage_Loaded;
        Unloaded += SettingsPage_Unloaded;
    }

    private void SettingsPage_Loaded(object sender, RoutedEventArgs e)
    {
        // The scroll is queued at Loaded priority so that it runs after pending layout and render
        // work has placed the page inside its ScrollViewer.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(ResetPageScrollToTop));
    }

    private void SettingsPage_Unloaded(object sender, RoutedEventArgs e)
    {
        // After the first unload, this instance no longer reacts to Loaded and its view model has
        // been disposed.
        Loaded -= SettingsPage_Loaded;
        Unloaded -= SettingsPage_Unloaded;
        _viewModel.Dispose();
    }

    public bool ConfirmNavigateAway(Window owner)
    {
        // Returns true at once when nothing is dirty, without showing a prompt.
        if (!_viewModel.HasUnsavedHomeFolderProvisioningDefaults)
        {
            return true;
        }

        var prompt = new TemplateScopeDirtyPromptWindow(
            "Home Folder Provisioning defaults have unsaved changes. Save, discard, or cancel before leaving Settings.")
        {
            Owner = owner
        };

        prompt.ShowDialog();

        // Save allows leaving only if the save succeeds, and Discard always allows it. Any other
        // SelectedAction value blocks navigation.
        switch (prompt.SelectedAction)
        {
            case TemplateScopeDirtyAction.Save:
                return _viewModel.TrySaveHomeFolderProvisioningDefaults();

            case TemplateScopeDirtyAction.Discard:
                _viewModel.DiscardHomeFolderProvisioningDefaults();
                return true;

            default:
                return false;
        }
    }

    private void AddHomeFolderAclRuleButton_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.AddHomeFolderAclRule();
    }

    private void RemoveHomeFolderAclRuleButton_Click(object sender, RoutedEventArgs e)
    {
        // The rule is taken from the clicked element's DataContext, which is the row item the
        // button belongs to. Clicks from a sender without such a context are ignored.
        if (sender is not FrameworkElement element
            || element.DataContext is not HomeFolderAclRuleItemViewModel rule)
        {
            return;
        }

        _viewModel.RemoveHomeFolderAclRule(rule);
    }

    private void ResetPageScrollToTop()
    {
        var scrollViewer = FindAncestor<ScrollViewer>(this);
        scrollViewer?.ScrollToVerticalOffset(0);
    }

    private static T? FindAncestor<T>(DependencyObject? current)
        where T : DependencyObject
    {
        // The walk starts at the element itself, so it is returned if it is already a T. The loop
        // climbs through visual parents and returns null once it runs out of them.
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
