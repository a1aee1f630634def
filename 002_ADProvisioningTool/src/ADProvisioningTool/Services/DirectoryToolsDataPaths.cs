/*
 * Builds folder paths under the machine-wide application data folder: a suite root, a Shared
 * folder holding Templates, which in turn holds TemplateBackups, and one root per app. Each
 * property recomputes its path on every access and creates no folders.
 */
namespace ADProvisioningTool.Services;

internal static class DirectoryToolsDataPaths
{
    private const string SuitePublisherFolderName = "PriviMex";
    private const string SuiteFolderName = "DirectoryTools";
    private const string SharedFolderName = "Shared";
    private const string TemplatesFolderName = "Templates";
    private const string TemplateBackupsFolderName = "TemplateBackups";

    public static string SuiteRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            SuitePublisherFolderName,
            SuiteFolderName);

    public static string SharedRoot => Path.Combine(SuiteRoot, SharedFolderName);
    public static string SharedTemplatesRoot => Path.Combine(SharedRoot, TemplatesFolderName);
    public static string SharedTemplateBackupsRoot => Path.Combine(SharedTemplatesRoot, TemplateBackupsFolderName);

    /// <summary>
    /// Each app's folder sits beside Shared directly under the suite root.
    /// </summary>
    public static string GetAppRoot(string appName) => Path.Combine(SuiteRoot, appName);
}
