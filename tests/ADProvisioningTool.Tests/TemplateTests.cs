/*
 * Checks LocalTemplateService storage and lookup, and TemplateSmartKeyResolver. Templates saved by
 * one service instance are read back by new ones as identical JSON. Saving an empty list needs
 * allowEmpty. Import adds templates or replaces those with the same Id or name. The Custom scope
 * stays empty until settings.json names a folder. Lookup prefers the Id and ignores case. Smart
 * keys fill known placeholders and leave unknown ones unchanged.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using AdProvisioningTool.Core.Models;
using ADProvisioningTool.Services;
using Xunit;

namespace ADProvisioningTool.Tests;

public sealed class TemplateTests : ProgramTest
{
    /// <summary>
    /// The first template fills most fields and the second is minimal, so serialization covers both
    /// full and default values.
    /// </summary>
    private static List<UserTemplate> TwoTemplates() =>
    [
        new UserTemplate
        {
            Name = "Sales Staff",
            FolderName = "Sales",
            OuDistinguishedName = OuDn,
            Groups = new ObservableCollection<string> { "Sales", "VPN Users" },
            CustomAttributes = [new TemplateAttribute { DisplayName = "Department", LdapName = "department", Value = "Sales" }],
            MustChangePasswordAtNextLogon = true,
            PasswordNeverExpires = false,
            HomeFolderProvisioning = new HomeFolderProvisioningOptions { EnableHomeFolderProvisioning = true, InheritGlobalDefaults = false }
        },
        new UserTemplate { Name = "Contractor", UserCannotChangePassword = true }
    ];

    /// <summary>
    /// Comparing serialized JSON checks every serialized property at once.
    /// </summary>
    private static string Json(IEnumerable<UserTemplate> templates) => JsonSerializer.Serialize(templates);

    [Fact]
    public async Task SavedTemplatesComeBackFromANewServiceAndEmptySavesNeedConsent()
    {
        var templates = TwoTemplates();
        await new LocalTemplateService().SaveTemplatesAsync(templates);

        var reloaded = await new LocalTemplateService().GetTemplatesAsync();
        Assert.Equal(Json(templates), Json(reloaded));
        // DisplayLabel is the folder name, " / ", then the template name.
        Assert.Equal("Sales / Sales Staff", reloaded[0].DisplayLabel);

        // Saving an empty list without allowEmpty throws, and the existing two templates stay
        // stored.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new LocalTemplateService().SaveTemplatesAsync(Array.Empty<UserTemplate>()));
        Assert.Equal(2, (await new LocalTemplateService().GetTemplatesAsync()).Count);
        await new LocalTemplateService().SaveTemplatesAsync(Array.Empty<UserTemplate>(), allowEmpty: true);
        Assert.Empty(await new LocalTemplateService().GetTemplatesAsync());
    }

    [Fact]
    public async Task ImportAddsExportedTemplatesAndReplacesThoseWithTheSameIdOrName()
    {
        var service = new LocalTemplateService();
        var exportPath = Path.Combine(DataRoot, "export.json");
        var templates = TwoTemplates();
        await service.ExportTemplatesAsync(exportPath, templates);

        // The store is empty, so both imported templates are added and come back identical.
        Assert.Equal(2, await service.ImportTemplatesAsync(exportPath));
        Assert.Equal(Json(templates), Json(await service.GetTemplatesAsync()));

        var renamedCopy = TwoTemplates()[1];
        // The upper-case name with a trailing space still matches "Contractor", so this import
        // replaces that template instead of adding a third.
        renamedCopy.Name = "CONTRACTOR ";
        renamedCopy.OuDistinguishedName = OuDn;
        await service.ExportTemplatesAsync(exportPath, [renamedCopy]);
        Assert.Equal(1, await service.ImportTemplatesAsync(exportPath));
        var stored = await service.GetTemplatesAsync();
        Assert.Equal(2, stored.Count);
        // The replaced entry now carries the imported copy's Id and OU.
        Assert.Equal(OuDn, stored.Single(template => template.Id == renamedCopy.Id).OuDistinguishedName);
    }

    [Fact]
    public async Task CustomScopeHoldsNothingUntilTheSettingsNameItsFolder()
    {
        var service = new LocalTemplateService();
        // With no folder configured, the Custom scope reads as empty and refuses to save.
        Assert.Empty(await service.GetTemplatesAsync(TemplateScope.Custom));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SaveTemplatesAsync(TwoTemplates(), TemplateScope.Custom));

        var customFolder = Path.Combine(DataRoot, "custom-store");
        Directory.CreateDirectory(RuntimeDataPaths.Root);
        // The custom folder is set by writing settings.json directly.
        File.WriteAllText(RuntimeDataPaths.File("settings.json"), JsonSerializer.Serialize(new { CustomTemplateFolder = customFolder }));
        await service.SaveTemplatesAsync(TwoTemplates(), TemplateScope.Custom);

        Assert.True(File.Exists(Path.Combine(customFolder, "templates.json")));
        Assert.Equal(2, (await service.GetTemplatesAsync(TemplateScope.Custom)).Count);
        // Custom and default stores are separate files, so the default scope stays empty.
        Assert.Empty(await service.GetTemplatesAsync());
    }

    [Fact]
    public void FindTemplateByIdOrNamePrefersTheIdAndIgnoresCase()
    {
        var templates = TwoTemplates();
        // The second template's Name now equals the first template's Id, so the lookup text
        // matches both.
        templates[1].Name = templates[0].Id;

        // The Id is trimmed and matched ignoring case, and the Id match wins over the name match.
        Assert.Same(templates[0], LocalTemplateService.FindTemplateByIdOrName(templates, $" {templates[0].Id.ToUpperInvariant()} ", null));
        Assert.Same(templates[0], LocalTemplateService.FindTemplateByIdOrName(templates, "sales staff", null));
        // A third argument that differs from the template's FolderName ("Sales") yields no match.
        Assert.Null(LocalTemplateService.FindTemplateByIdOrName(templates, "Sales Staff", "Marketing"));
        Assert.Null(LocalTemplateService.FindTemplateByIdOrName(templates, "  ", null));
    }

    [Fact]
    public void SmartKeysFillKnownKeysAndKeepUnknownOnes()
    {
        var context = new TemplateSmartKeyResolver.Context("Jane", "Doe", "Jane Doe", "jdoe", "jdoe@corp.test", null);

        // Key names match ignoring case, and {Unknown} is kept as written.
        Assert.Equal("Jane.Doe@{Unknown}", TemplateSmartKeyResolver.Resolve("{FirstName}.{lastname}@{Unknown}", context));
        // With this context, {Email} resolves to empty text instead of staying as a placeholder.
        Assert.Equal("x", TemplateSmartKeyResolver.Resolve("x{Email}", context));
        // A null template gives an empty string.
        Assert.Equal(string.Empty, TemplateSmartKeyResolver.Resolve(null, context));
    }
}
