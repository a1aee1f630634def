/*
 * Gives the folder under local application data where the app keeps its runtime files. On first
 * use it moves settings, config, templates and activity-log files there from the roaming folder
 * and from an older-named folder. Migration runs once per process and never replaces a file
 * already at the target. Template files are copied, validated and renamed into place; other files
 * are moved as they are. Migration failures are swallowed, so looking up a path does not throw
 * because of them.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace ADProvisioningTool.Services;

internal static class RuntimeDataPaths
{
    private const string AppFolderName = "ADUserPro";
    private const string LegacyAppFolderName = "ADProvisioningTool";
    /// <summary>
    /// Starts at 0 and is set to 1 by the first migration check; later callers return at once, even
    /// while the first pass is still running.
    /// </summary>
    private static int _migrationChecked;

    public static string Root
    {
        get
        {
            // Migration runs before the path is returned. StartupTrace also reads Root, and
            // because the flag is already set, that nested call returns without recursing.
            EnsureMigratedFromRoaming();
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppFolderName);
        }
    }

    /// <summary>
    /// Joins a bare file name onto Root, so every lookup also triggers the one-time migration
    /// check.
    /// </summary>
    public static string File(string fileName) => Path.Combine(Root, fileName);

    public static void EnsureMigratedFromRoaming()
    {
        // The flag is set before any work so that concurrent callers and the trace calls made
        // during migration skip the pass.
        if (Interlocked.Exchange(ref _migrationChecked, 1) == 1)
        {
            return;
        }

        try
        {
            var targetRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppFolderName);
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // Sources are tried in this order, so the current-name roaming copy of config.json and
            // templates.json wins. The later legacy sources are skipped once the target exists.
            TryMigrateFile(Path.Combine(roaming, AppFolderName, "settings.json"),
                Path.Combine(targetRoot, "settings.json"));
            TryMigrateFile(Path.Combine(roaming, AppFolderName, "config.json"),
                Path.Combine(targetRoot, "config.json"));
            TryMigrateFile(Path.Combine(roaming, AppFolderName, "templates.json"),
                Path.Combine(targetRoot, "templates.json"));
            TryMigrateFile(Path.Combine(roaming, AppFolderName, "activity-log.json"),
                Path.Combine(targetRoot, "activity-log.json"));
            TryMigrateFile(Path.Combine(roaming, LegacyAppFolderName, "templates.json"),
                Path.Combine(targetRoot, "templates.json"));
            TryMigrateFile(Path.Combine(local, LegacyAppFolderName, "config.json"),
                Path.Combine(targetRoot, "config.json"));
        }
        catch
        {
        }
    }

    private static void TryMigrateFile(string sourceFilePath, string targetFilePath)
    {
        // Nothing is done when the source is absent or a target file is already in place.
        if (!System.IO.File.Exists(sourceFilePath) || System.IO.File.Exists(targetFilePath))
        {
            return;
        }

        var targetDirectory = Path.GetDirectoryName(targetFilePath);
        if (string.IsNullOrWhiteSpace(targetDirectory))
        {
            return;
        }

        Directory.CreateDirectory(targetDirectory);
        // Template files are validated and copied rather than moved, so the source is left behind.
        if (string.Equals(Path.GetFileName(targetFilePath), "templates.json", StringComparison.OrdinalIgnoreCase))
        {
            TryMigrateTemplateFile(sourceFilePath, targetFilePath);
            return;
        }

        // Only IOException is absorbed here; any other exception from the move ends the rest of
        // the migration pass in the caller's catch.
        try
        {
            System.IO.File.Move(sourceFilePath, targetFilePath);
        }
        catch (IOException)
        {
            // A locked source stays where it is, and the files after it are still migrated.
        }
    }

    private static void TryMigrateTemplateFile(string sourceFilePath, string targetFilePath)
    {
        try
        {
            ValidateTemplateMigrationSource(sourceFilePath);

            // Writing to a temporary file first means a failed copy or validation never leaves a
            // partial templates.json at the target.
            var tempFilePath = targetFilePath + ".migration.tmp";
            try
            {
                System.IO.File.Copy(sourceFilePath, tempFilePath, overwrite: true);
                // The copy is validated again before it is renamed into place.
                ValidateTemplateMigrationSource(tempFilePath);
                // Move does not overwrite, so a target created in the meantime raises IOException
                // and the template migration is skipped.
                System.IO.File.Move(tempFilePath, targetFilePath);
                StartupTrace.Write($"Template migration succeeded source='{sourceFilePath}' target='{targetFilePath}'");
            }
            finally
            {
                // The temporary file is removed whenever the rename did not happen; errors while
                // deleting it are ignored.
                try
                {
                    if (System.IO.File.Exists(tempFilePath))
                    {
                        System.IO.File.Delete(tempFilePath);
                    }
                }
                catch
                {
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            StartupTrace.Write($"Template migration skipped source='{sourceFilePath}' target='{targetFilePath}' type={ex.GetType().Name} message='{ex.Message}'");
        }
    }

    /// <summary>
    /// Rejects blank files, JSON that deserializes to null, and lists with no templates. For
    /// example, "[]" throws InvalidOperationException and the source is not migrated.
    /// </summary>
    private static void ValidateTemplateMigrationSource(string path)
    {
        var json = System.IO.File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new JsonException("Template migration source file is empty.");
        }

        var templates = JsonSerializer.Deserialize<List<AdProvisioningTool.Core.Models.UserTemplate>>(json);
        if (templates is null)
        {
            throw new JsonException("Template migration source file could not be deserialized.");
        }

        if (templates.Count == 0)
        {
            throw new InvalidOperationException("Template migration source file contains zero templates.");
        }
    }
}
