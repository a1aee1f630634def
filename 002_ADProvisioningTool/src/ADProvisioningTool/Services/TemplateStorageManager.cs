using AdProvisioningTool.Core.Models;
using AdProvisioningTool.Core.Models.Provisioning;
using ADProvisioningTool.Models;

#nullable disable

namespace ADProvisioningTool.Services;

    /// <summary>
    /// Details about an effective template library root (custom override or machine-wide ProgramData).
    /// </summary>
    public sealed class ResolvedTemplateStoreConfiguration
    {
        /// <summary>
        /// Gets the template library scope.
        /// </summary>
        public TemplateScope Scope { get; init; }

        /// <summary>
        /// Gets how the path was resolved (custom override vs default machine-wide).
        /// </summary>
        public TemplateStoreConfigurationSource Source { get; init; }

        /// <summary>
        /// Gets the configured custom root path.
        /// </summary>
        public string CustomRootPath { get; init; } = string.Empty;

        /// <summary>
        /// Gets the resolved root directory containing template JSON files.
        /// </summary>
        public string LivePath { get; init; } = string.Empty;

        /// <summary>
        /// Gets a human-readable label for <see cref="Source"/> suitable for settings UI.
        /// </summary>
        public string SourceLabel => Source == TemplateStoreConfigurationSource.UserOverride
            ? "User override"
            : Source == TemplateStoreConfigurationSource.DefaultMachineWide
                ? "Machine-wide store (default)"
                : "Machine-wide store";
    }

    /// <summary>
    /// Describes how an operator-supplied custom template library path was normalized.
    /// </summary>
    public sealed class CustomTemplateRootResolution
    {
        /// <summary>
        /// Gets whether the input matched a known templates JSON filename and was stripped to a parent folder.
        /// </summary>
        public bool WasTemplatesFilePath { get; init; }

        /// <summary>
        /// Gets whether the input was a drive-letter mapped path.
        /// </summary>
        public bool IsMappedDrivePath { get; init; }

        /// <summary>
        /// Gets whether the mapped path resolved to a UNC share.
        /// </summary>
        public bool WasResolvedToUnc { get; init; }

        /// <summary>
        /// Gets the operator-supplied input label.
        /// </summary>
        public string InputPath { get; init; } = string.Empty;

        /// <summary>
        /// Gets the fully qualified normalized root path.
        /// </summary>
        public string NormalizedRootPath { get; init; } = string.Empty;

        /// <summary>
        /// Gets an optional warning that the value required normalization.
        /// </summary>
        public string WarningMessage { get; init; } = string.Empty;
    }

    /// <summary>
    /// Details about a network file path after normalization.
    /// </summary>
    public sealed class NetworkFilePathResolution
    {
        /// <summary>Gets whether the input was a drive-letter mapped path.</summary>
        public bool IsMappedDrivePath { get; init; }

        /// <summary>Gets whether a mapped path resolved to a UNC share.</summary>
        public bool WasResolvedToUnc { get; init; }

        /// <summary>Gets the operator-supplied input label.</summary>
        public string InputPath { get; init; } = string.Empty;

        /// <summary>Gets the fully qualified normalized file path.</summary>
        public string NormalizedPath { get; init; } = string.Empty;

        /// <summary>Gets an optional warning when the value required normalization.</summary>
        public string WarningMessage { get; init; } = string.Empty;
    }
