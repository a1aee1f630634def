using System.Text.Json;
using AdProvisioningTool.Core.Interfaces;
using AdProvisioningTool.Core.Models;

namespace ADProvisioningTool.Services;

/// <summary>
/// Keeps each template scope in its own templates.json: User in the per-user data folder, Machine
/// in the suite's shared templates folder, and Custom in the folder named in the settings, which
/// holds no templates while none is named.
/// </summary>
public sealed class LocalTemplateService : ITemplateService
{
    private const string TemplatesFileName = "templates.json";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public Task<IReadOnlyList<UserTemplate>> GetTemplatesAsync(CancellationToken ct = default)
        => GetTemplatesAsync(TemplateScope.User, ct);

    public async Task<IReadOnlyList<UserTemplate>> GetTemplatesAsync(TemplateScope scope, CancellationToken ct = default)
    {
        var path = GetStorePath(scope);
        if (path is null || !File.Exists(path))
        {
            return Array.Empty<UserTemplate>();
        }

        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<List<UserTemplate>>(stream, JsonOptions, ct).ConfigureAwait(false)
            ?? new List<UserTemplate>();
    }

    public Task SaveTemplatesAsync(IReadOnlyList<UserTemplate> templates, bool allowEmpty = false, CancellationToken ct = default)
        => SaveTemplatesAsync(templates, TemplateScope.User, allowEmpty, ct);

    /// <summary>
    /// Writes a temporary file beside the store and then swaps it in, so a failed write leaves the
    /// old store whole.
    /// </summary>
    public async Task SaveTemplatesAsync(IReadOnlyList<UserTemplate> templates, TemplateScope scope, bool allowEmpty = false, CancellationToken ct = default)
    {
        if (templates.Count == 0 && !allowEmpty)
        {
            throw new InvalidOperationException("Saving an empty template list was refused; pass allowEmpty to clear the store.");
        }

        var path = GetStorePath(scope)
            ?? throw new InvalidOperationException("No custom template folder is configured.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tempPath = path + ".tmp";
        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, templates, JsonOptions, ct).ConfigureAwait(false);
        }

        File.Move(tempPath, path, overwrite: true);
    }

    public async Task ExportTemplatesAsync(string filePath)
        => await ExportTemplatesAsync(filePath, await GetTemplatesAsync().ConfigureAwait(false)).ConfigureAwait(false);

    public async Task ExportTemplatesAsync(string filePath, IReadOnlyList<UserTemplate> templates)
    {
        await using var stream = File.Create(filePath);
        await JsonSerializer.SerializeAsync(stream, new TemplateExportFile { Templates = templates.ToList() }, JsonOptions).ConfigureAwait(false);
    }

    /// <summary>
    /// Adds the file's templates to the User store; a stored template with the same id or name is
    /// replaced by the imported one.
    /// </summary>
    public async Task<int> ImportTemplatesAsync(string filePath)
    {
        TemplateExportFile? exportFile;
        await using (var stream = File.OpenRead(filePath))
        {
            exportFile = await JsonSerializer.DeserializeAsync<TemplateExportFile>(stream, JsonOptions).ConfigureAwait(false);
        }

        var imported = exportFile?.Templates?.Where(template => template is not null).ToList() ?? new List<UserTemplate>();
        if (imported.Count == 0)
        {
            return 0;
        }

        var templates = (await GetTemplatesAsync().ConfigureAwait(false)).ToList();
        foreach (var template in imported)
        {
            templates.RemoveAll(existing =>
                string.Equals(existing.Id?.Trim(), template.Id?.Trim(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(existing.Name?.Trim(), template.Name?.Trim(), StringComparison.OrdinalIgnoreCase));
            templates.Add(template);
        }

        await SaveTemplatesAsync(templates).ConfigureAwait(false);
        return imported.Count;
    }

    /// <summary>
    /// Blank finds nothing; an id match wins over a name match, and both ignore case and
    /// surrounding spaces. A folder name, when given, limits the name match to that folder.
    /// </summary>
    public static UserTemplate? FindTemplateByIdOrName(IReadOnlyList<UserTemplate> templates, string idOrName, string? folderName)
    {
        var key = idOrName?.Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        return templates.FirstOrDefault(template => string.Equals(template.Id?.Trim(), key, StringComparison.OrdinalIgnoreCase))
            ?? templates.FirstOrDefault(template =>
                string.Equals(template.Name?.Trim(), key, StringComparison.OrdinalIgnoreCase) &&
                (string.IsNullOrWhiteSpace(folderName) || string.Equals(template.FolderName?.Trim(), folderName.Trim(), StringComparison.OrdinalIgnoreCase)));
    }

    private static string? GetStorePath(TemplateScope scope) => scope switch
    {
        TemplateScope.Machine => Path.Combine(DirectoryToolsDataPaths.SharedTemplatesRoot, TemplatesFileName),
        TemplateScope.Custom => LocalAppSettings.GetCustomTemplateFolder() is { } folder ? Path.Combine(folder, TemplatesFileName) : null,
        _ => RuntimeDataPaths.File(TemplatesFileName)
    };
}
