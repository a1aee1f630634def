/*
 * Three sets of choices offered in the template manager: for unsaved scope changes, for switching
 * stores and for merging stores. Each starts with Cancel, so Cancel is the default value.
 */
using System.Windows;
using System.Windows.Controls;
using AdProvisioningTool.Core.Interfaces;
using AdProvisioningTool.Core.Models;
using ADProvisioningTool.Behaviors;
using ADProvisioningTool.Helpers;
using ADProvisioningTool.Services;

namespace ADProvisioningTool.Views;

public enum TemplateScopeDirtyAction
{
    Cancel,
    Save,
    Discard
}

public enum TemplateStoreSwitchAction
{
    Cancel,
    Primary,
    Secondary,
    Tertiary
}

public enum TemplateStoreMergeAction
{
    Cancel,
    CopyAll,
    CopySelected
}
