using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using AdProvisioningTool.Core.Models;
using AdProvisioningTool.Core.Mvvm;
using ADProvisioningTool.Services;

namespace ADProvisioningTool.ViewModels;

/// <summary>
/// Edits the saved home-folder provisioning defaults: the enable flag and the permission rules. The
/// options the page does not show are kept as loaded and saved back unchanged.
/// </summary>
public sealed class SettingsViewModel : ObservableObject, IDisposable
{
    private HomeFolderProvisioningOptions _savedOptions = new();
    private string _savedSignature = string.Empty;
    private bool _enableHomeFolderProvisioningByDefault;
    private bool _hasUnsavedHomeFolderProvisioningDefaults;
    private string? _homeFolderAclMessage;

    /// <summary>
    /// The template service is taken for the page's template settings, which this version does not
    /// show.
    /// </summary>
    public SettingsViewModel(LocalTemplateService templateService)
    {
        // Subscribed before LoadSavedDefaults, so the rows it adds get their PropertyChanged
        // handlers.
        HomeFolderAclRules.CollectionChanged += HomeFolderAclRules_CollectionChanged;
        LoadSavedDefaults();
    }

    public ObservableCollection<HomeFolderAclRuleItemViewModel> HomeFolderAclRules { get; } = new();

    public bool EnableHomeFolderProvisioningByDefault
    {
        get => _enableHomeFolderProvisioningByDefault;
        set
        {
            if (SetProperty(ref _enableHomeFolderProvisioningByDefault, value))
            {
                UpdateEditorState();
            }
        }
    }

    public bool HasUnsavedHomeFolderProvisioningDefaults
    {
        get => _hasUnsavedHomeFolderProvisioningDefaults;
        private set => SetProperty(ref _hasUnsavedHomeFolderProvisioningDefaults, value);
    }

    /// <summary>
    /// A validation fault first, then a warning, then the inherited-only note; null when none
    /// applies.
    /// </summary>
    public string? HomeFolderAclMessage
    {
        get => _homeFolderAclMessage;
        private set => SetProperty(ref _homeFolderAclMessage, value);
    }

    public void AddHomeFolderAclRule() => HomeFolderAclRules.Add(HomeFolderAclEditorSupport.CreateDefaultRuleItem());

    public void RemoveHomeFolderAclRule(HomeFolderAclRuleItemViewModel rule) => HomeFolderAclRules.Remove(rule);

    /// <summary>
    /// Refused, with the reason in HomeFolderAclMessage, while the rules have a validation fault.
    /// </summary>
    public bool TrySaveHomeFolderProvisioningDefaults()
    {
        var configuration = BuildConfiguration();
        var validationMessage = HomeFolderAclEditorSupport.GetValidationMessage(configuration);
        if (validationMessage is not null)
        {
            HomeFolderAclMessage = validationMessage;
            return false;
        }

        // Cloning the saved options keeps the fields this page does not edit.
        var options = _savedOptions.Clone();
        options.EnableHomeFolderProvisioning = EnableHomeFolderProvisioningByDefault;
        options.AclConfiguration = configuration;
        LocalAppSettings.SaveHomeFolderProvisioningDefaults(options);
        // Reloading shows the normalized values as stored and resets the saved signature, which
        // clears the unsaved flag.
        LoadSavedDefaults();
        return true;
    }

    public void DiscardHomeFolderProvisioningDefaults() => LoadSavedDefaults();

    public void Dispose()
    {
        HomeFolderAclRules.CollectionChanged -= HomeFolderAclRules_CollectionChanged;
        foreach (var rule in HomeFolderAclRules)
        {
            rule.PropertyChanged -= Rule_PropertyChanged;
        }
    }

    private void LoadSavedDefaults()
    {
        _savedOptions = LocalAppSettings.GetHomeFolderProvisioningDefaults();
        HomeFolderAclRules.Clear();
        foreach (var rule in HomeFolderAclEditorSupport.BuildRuleItems(_savedOptions.AclConfiguration!))
        {
            HomeFolderAclRules.Add(rule);
        }

        // The field is set directly because the property setter would compare against the old
        // signature before it is rebuilt, so the change is raised by hand.
        _enableHomeFolderProvisioningByDefault = _savedOptions.EnableHomeFolderProvisioning;
        OnPropertyChanged(nameof(EnableHomeFolderProvisioningByDefault));
        _savedSignature = BuildSignature();
        UpdateEditorState();
    }

    private HomeFolderAclConfiguration BuildConfiguration()
        => HomeFolderAclEditorSupport.BuildConfiguration(_savedOptions.AclConfiguration?.PreserveInheritance ?? true, HomeFolderAclRules);

    /// <summary>
    /// Covers the flag and each rule's PrincipalType, AppliesTo and Status in row order. Reordering
    /// rows counts as a change; other rule properties do not.
    /// </summary>
    private string BuildSignature()
        => EnableHomeFolderProvisioningByDefault + "|" + string.Join(";", HomeFolderAclRules.Select(rule => $"{rule.PrincipalType},{rule.AppliesTo},{rule.Status}"));

    private void UpdateEditorState()
    {
        var configuration = BuildConfiguration();
        HomeFolderAclMessage = HomeFolderAclEditorSupport.GetValidationMessage(configuration)
            ?? HomeFolderAclEditorSupport.GetWarningMessage(configuration)
            ?? HomeFolderAclEditorSupport.GetInheritedOnlyMessage(configuration);
        HasUnsavedHomeFolderProvisioningDefaults = BuildSignature() != _savedSignature;
    }

    private void HomeFolderAclRules_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Clear raises Reset without the old rows; they are dropped together with their handlers.
        foreach (HomeFolderAclRuleItemViewModel rule in e.OldItems ?? Array.Empty<HomeFolderAclRuleItemViewModel>())
        {
            rule.PropertyChanged -= Rule_PropertyChanged;
        }

        foreach (HomeFolderAclRuleItemViewModel rule in e.NewItems ?? Array.Empty<HomeFolderAclRuleItemViewModel>())
        {
            rule.PropertyChanged += Rule_PropertyChanged;
        }

        UpdateEditorState();
    }

    private void Rule_PropertyChanged(object? sender, PropertyChangedEventArgs e) => UpdateEditorState();
}
