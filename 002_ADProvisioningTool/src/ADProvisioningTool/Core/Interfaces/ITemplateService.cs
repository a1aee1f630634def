/*
 * A contract to read, save, export and import lists of UserTemplate, with overloads that add a
 * TemplateScope. Saving takes an allowEmpty flag that defaults to false. One export overload
 * writes a given list, the other takes only a path.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AdProvisioningTool.Core.Models;

namespace AdProvisioningTool.Core.Interfaces;

public interface ITemplateService
{
    Task<IReadOnlyList<UserTemplate>> GetTemplatesAsync(CancellationToken ct = default);

    Task<IReadOnlyList<UserTemplate>> GetTemplatesAsync(TemplateScope scope, CancellationToken ct = default);

    Task SaveTemplatesAsync(IReadOnlyList<UserTemplate> templates, bool allowEmpty = false, CancellationToken ct = default);

    Task SaveTemplatesAsync(IReadOnlyList<UserTemplate> templates, TemplateScope scope, bool allowEmpty = false, CancellationToken ct = default);

    Task ExportTemplatesAsync(string filePath);

    Task ExportTemplatesAsync(string filePath, IReadOnlyList<UserTemplate> templates);

    Task<int> ImportTemplatesAsync(string filePath);
}
