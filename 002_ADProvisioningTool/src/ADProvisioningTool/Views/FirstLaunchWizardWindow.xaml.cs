/*
 * Shows a welcome dialog that offers a short tutorial. After it closes, the caller reads
 * DialogResult and StartTutorialRequested to choose the next step. Only the skip path records
 * first launch as completed here.
 */
using System.Windows;
using ADProvisioningTool.Services;

namespace ADProvisioningTool.Views;

public partial class FirstLaunchWizardWindow : Window
{
    public FirstLaunchWizardWindow()
    {
        InitializeComponent();

        // The title bar theme is applied at SourceInitialized because the native window handle
        // this call works on exists only from that point.
        SourceInitialized += (_, _) => WindowThemeService.ApplyTitleBarTheme(this, LocalAppSettings.GetTheme());

        HeaderText.Text = "Welcome to AD User Pro";
        BodyText.Text = "AD User Pro helps you create Active Directory users quickly using reusable templates."
            + "\n\nStart the tutorial for a short guided walkthrough of the core workflow.";

        PrimaryButton.Content = "Start Tutorial";
        SecondaryButton.Content = "Skip Tutorial";
    }

    public bool StartTutorialRequested { get; private set; }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        StartTutorialRequested = true;
        // Setting DialogResult is only valid when the window was opened with ShowDialog. A true
        // result here, together with the flag above, signals the tutorial request.
        DialogResult = true;
        Close();
    }

    private void SecondaryButton_Click(object sender, RoutedEventArgs e)
    {
        // Skipping marks first launch done. The start path above does not record it.
        LocalAppSettings.SetHasCompletedFirstLaunch(true);
        DialogResult = false;
        Close();
    }
}
