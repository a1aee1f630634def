/*
 * Builds the paths of the installed license file and the trial state file under the application's
 * data root, along with their older locations in the common application data folder and per-user
 * local data. A migration step copies each license or trial file from the older machine-wide
 * folder into the current root, and only when the current copy is absent, so files already in the
 * current root are never replaced.
 */
namespace ADProvisioningTool.Services;

    internal static class LicensingDataPaths
    {
        private const string AppFolderName = "ADUserPro";
        public const string TrialRegistryKeyPath = @"Software\PriviMex\ADUserPro";

        public static string Root => DirectoryToolsDataPaths.GetAppRoot(AppFolderName);

        public static string LegacyRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            AppFolderName);

        public static string InstalledLicenseFile => Path.Combine(Root, "license.json");

        public static string LegacyInstalledLicenseFile => Path.Combine(LegacyRoot, "license.json");

        public static string TrialStateFile => Path.Combine(Root, "trial.json");

        public static string LegacyProgramDataTrialStateFile => Path.Combine(LegacyRoot, "trial.json");

        public static string LegacyPerUserTrialStateFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppFolderName,
            "trial.json");

        /// <summary>
        /// I/O and permission failures are traced and swallowed so startup can continue; any other
        /// exception still propagates to the caller.
        /// </summary>
        internal static void EnsureMachineDataMigrated()
        {
            try
            {
                EnsureMachineDataMigrated(LegacyRoot, Root);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                StartupTrace.Write(
                    $"Licensing ProgramData migration skipped type={ex.GetType().Name} message='{ex.Message}'");
            }
        }

        internal static void EnsureMachineDataMigrated(string legacyRoot, string currentRoot)
        {
            CopyLegacyMachineFileIfMissing(
                Path.Combine(legacyRoot, "license.json"),
                Path.Combine(currentRoot, "license.json"));
            CopyLegacyMachineFileIfMissing(
                Path.Combine(legacyRoot, "trial.json"),
                Path.Combine(currentRoot, "trial.json"));
        }

        /// <summary>
        /// Returns true only when a copy happened; a missing legacy file or an existing current
        /// file returns false and changes nothing.
        /// </summary>
        internal static bool CopyLegacyMachineFileIfMissing(string legacyFilePath, string currentFilePath)
        {
            if (!File.Exists(legacyFilePath) || File.Exists(currentFilePath))
            {
                return false;
            }

            var directory = Path.GetDirectoryName(currentFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                // The target folder is created first because File.Copy fails when the destination
                // directory does not exist.
                Directory.CreateDirectory(directory);
            }

            // With overwrite false, a current file that appears after the existence check is kept
            // and the copy throws IOException instead.
            File.Copy(legacyFilePath, currentFilePath, overwrite: false);
            return true;
        }
    }
