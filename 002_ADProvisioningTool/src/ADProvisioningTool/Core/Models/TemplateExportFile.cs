/*
 * Wraps a list of user templates with a schema version and the UTC export time.
 */
using System;
using System.Collections.Generic;

namespace AdProvisioningTool.Core.Models;

public sealed class TemplateExportFile
{
    public int SchemaVersion { get; set; } = 1;
    public DateTime ExportedAtUtc { get; set; } = DateTime.UtcNow;
    public List<UserTemplate> Templates { get; set; } = new();
}
