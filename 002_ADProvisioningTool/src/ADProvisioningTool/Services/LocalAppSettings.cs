using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AdProvisioningTool.Core.Models;
using Wpf.Ui.Appearance;

namespace ADProvisioningTool.Services;

/// <summary>
/// Per-user settings in settings.json. Every read goes to the file, and a missing or unreadable
/// file gives the defaults.
/// </summary>
public static class LocalAppSettings
{
    /// <summary>
    /// Enums are stored by name, for example Theme as "Light". Renaming an enum member makes older
    /// files fail with JsonException, so they load as defaults.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// Guards only Update's read-modify-write; Load is called without the lock.
    /// </summary>
    private static readonly object Sync = new();

    private static string SettingsPath => RuntimeDataPaths.File("settings.json");

    public static ApplicationTheme GetTheme() => Load().Theme;

    /// <summary>
    /// Names are trimmed and blank ones dropped, and the result is a list built from the file on
    /// each call.
    /// </summary>
    public static IEnumerable<string> GetTemplateFolders()
        => Load().TemplateFolders
            .Select(folder => folder?.Name?.Trim() ?? string.Empty)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToList();

    public static string GetDefaultUpnSuffix() => Load().DefaultUpnSuffix?.Trim() ?? string.Empty;

    /// <summary>
    /// The folder that holds the Custom template store; null while none is named.
    /// </summary>
    public static string? GetCustomTemplateFolder()
    {
        var folder = Load().CustomTemplateFolder?.Trim();
        return string.IsNullOrWhiteSpace(folder) ? null : folder;
    }

    public static bool GetHasCompletedFirstLaunch() => Load().HasCompletedFirstLaunch;

    public static void SetHasCompletedFirstLaunch(bool value) => Update(settings => settings.HasCompletedFirstLaunch = value);

    /// <summary>
    /// A fresh normalized copy on every call, so callers may change it freely.
    /// </summary>
    public static HomeFolderProvisioningOptions GetHomeFolderProvisioningDefaults()
        => HomeFolderProvisioningOptionsNormalizer.Normalize(Load().HomeFolderProvisioningDefaults, false);

    public static void SaveHomeFolderProvisioningDefaults(HomeFolderProvisioningOptions options)
        => Update(settings => settings.HomeFolderProvisioningDefaults = HomeFolderProvisioningOptionsNormalizer.Normalize(options, false));

    /// <summary>
    /// Blank gives blank; otherwise the full path. A path on a mapped network drive is turned into
    /// its UNC share where Windows can tell which share the drive maps, so other users and machines
    /// can reach it.
    /// </summary>
    public static NetworkFilePathResolution ResolveSharedNetworkFilePath(string? path)
    {
        var input = path?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(input))
        {
            return new NetworkFilePathResolution();
        }

        var fullPath = Path.GetFullPath(input);
        // "Z:\docs\a.json" gives "Z:". UNC and other paths without a drive letter give null and
        // are returned unchanged.
        var drive = fullPath.Length >= 2 && char.IsAsciiLetter(fullPath[0]) && fullPath[1] == ':' ? fullPath[..2] : null;
        if (drive is null || !OperatingSystem.IsWindows() || new DriveInfo(drive).DriveType != DriveType.Network)
        {
            return new NetworkFilePathResolution { InputPath = input, NormalizedPath = fullPath };
        }

        // 512 characters in and out. Any nonzero return, including a buffer that is too small,
        // keeps the drive path.
        var remoteName = new StringBuilder(512);
        var length = remoteName.Capacity;
        if (WNetGetConnection(drive, remoteName, ref length) != 0)
        {
            return new NetworkFilePathResolution
            {
                IsMappedDrivePath = true,
                InputPath = input,
                NormalizedPath = fullPath,
                WarningMessage = $"The mapped drive {drive} could not be resolved to its network share; other users may not reach '{fullPath}'."
            };
        }

        // With Z: mapped to \\srv\share\, the trailing '\' is removed and "\docs\a.json" is
        // appended: \\srv\share\docs\a.json.
        var uncPath = remoteName.ToString().TrimEnd('\\') + fullPath[2..];
        return new NetworkFilePathResolution
        {
            IsMappedDrivePath = true,
            WasResolvedToUnc = true,
            InputPath = input,
            NormalizedPath = uncPath,
            WarningMessage = $"The mapped drive {drive} was replaced by its network share: '{uncPath}'."
        };
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

    /// <summary>
    /// A file containing only "null" also gives the defaults. Exceptions of other types propagate
    /// to the caller.
    /// </summary>
    private static SettingsFile Load()
    {
        var path = SettingsPath;
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<SettingsFile>(File.ReadAllText(path), JsonOptions) ?? new SettingsFile()
                : new SettingsFile();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            StartupTrace.Write($"Settings not loaded path='{path}' type={ex.GetType().Name} message='{ex.Message}'");
            return new SettingsFile();
        }
    }

    /// <summary>
    /// Because Load returns defaults for a damaged file, the write then replaces that file with the
    /// defaults plus this change.
    /// </summary>
    private static void Update(Action<SettingsFile> change)
    {
        lock (Sync)
        {
            var settings = Load();
            change(settings);
            var path = SettingsPath;
            // Creates the settings folder before the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(settings, JsonOptions));
        }
    }

    private sealed class SettingsFile
    {
        public ApplicationTheme Theme { get; set; } = ApplicationTheme.Light;
        public List<TemplateFolderDefinition> TemplateFolders { get; set; } = new();
        public string? DefaultUpnSuffix { get; set; }
        public string? CustomTemplateFolder { get; set; }
        public bool HasCompletedFirstLaunch { get; set; }
        public HomeFolderProvisioningOptions? HomeFolderProvisioningDefaults { get; set; }
    }
}
