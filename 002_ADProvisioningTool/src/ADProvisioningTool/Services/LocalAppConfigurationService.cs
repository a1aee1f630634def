using System.IO;
using System.Text.Json;
using System.Linq;
using AdProvisioningTool.Core.Models.Provisioning;
using AdProvisioningTool.Core.Models;
using AdProvisioningTool.Core.Interfaces;

namespace ADProvisioningTool.Services;

    /// <summary>
    /// Provides local file-based configuration management for the application.
    /// 
    /// This service handles loading and saving application configuration stored in a JSON file
    /// in the application's runtime data directory. It manages domain profiles, active domain selection,
    /// and shared license paths. The service handles configuration recovery from corrupted files
    /// and normalizes shared license file paths.
    /// </summary>
    public sealed class LocalAppConfigurationService : IAppConfigurationService
    {
        /// <summary>
        /// JSON serialization options used for saving configuration.
        /// Uses indented formatting for human-readable configuration files.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// Loads the application configuration from the local file system.
        /// 
        /// This method reads the configuration from config.json in the runtime data directory.
        /// If the file doesn't exist, returns a default configuration.
        /// If the file is corrupted, records a configuration recovery notice and returns defaults.
        /// Shared license paths are normalized and the normalized value is written back.
        /// </summary>
        /// <param name="ct">Cancellation token for async file operations.</param>
        /// <returns>
        /// Task that resolves to the loaded AppConfiguration. Returns default configuration
        /// if file doesn't exist or is corrupted.
        /// </returns>
        public async Task<AppConfiguration> LoadAsync(CancellationToken ct = default)
        {
            // Every load resolves the path again through RuntimeDataPaths, so load and save always
            // agree on the same config.json.
            string path = GetConfigurationPath();
            
            // Return default configuration if file doesn't exist (first run)
            if (!System.IO.File.Exists(path))
            {
                // A missing file means first run, so defaults are returned and nothing is written;
                // the file only appears after the first SaveAsync.
                return new AppConfiguration();
            }

            try
            {
                // Read and deserialize configuration file
                string json = await System.IO.File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
                // An empty or whitespace file is treated like a missing one and does not count as
                // corruption, so no recovery notice is recorded.
                if (string.IsNullOrWhiteSpace(json))
                {
                    return new AppConfiguration();
                }

                // A JSON literal null deserializes to null, so it falls back to defaults here;
                // DomainProfiles is then forced non-null so callers can index and count it.
                var config = System.Text.Json.JsonSerializer.Deserialize<AppConfiguration>(json, JsonOptions) ?? new AppConfiguration();
                config.DomainProfiles ??= new();

                // Normalize shared license path
                string sharedKey = config.SharedLicensePath?.Trim() ?? string.Empty;
                // The trimmed raw value is compared with the normalized one case-insensitively, so
                // a path that differs only in letter case is not rewritten on every load.
                string normalizedShared = LocalAppSettings.ResolveSharedNetworkFilePath(config.SharedLicensePath).NormalizedPath;
                if (!string.Equals(sharedKey, normalizedShared, StringComparison.OrdinalIgnoreCase))
                {
                    // A path that normalizes to blank is stored as null, not an empty string, so
                    // "no shared licence path" has a single representation.
                    config.SharedLicensePath = string.IsNullOrWhiteSpace(normalizedShared)
                        ? null
                        : normalizedShared;
                    // The write-back runs inside its own try so a read-only or locked file still
                    // yields the normalized config in memory; a failed write only leaves a trace
                    // line.
                    try
                    {
                        // Save normalized path back to disk
                        string normalizedJson = System.Text.Json.JsonSerializer.Serialize(config, JsonOptions);
                        await System.IO.File.WriteAllTextAsync(path, normalizedJson, ct).ConfigureAwait(false);
                        StartupTrace.Write(
                            $"Shared license path normalized in config to '{normalizedShared}'");
                    }
                    catch (Exception ex)
                    {
                        StartupTrace.Write(
                            $"Shared license path normalization skipped: {ex.Message}");
                    }
                }

                // The returned object holds the normalized path even if writing it back failed, so
                // the next load repeats the normalization.
                return config;
            }
            catch (System.Text.Json.JsonException ex)
            {
                // Record corrupted configuration for user notification and reset
                ConfigurationRecoveryNotice.RecordCorruptConfig(path, ex);
                // Only a JsonException counts as corruption; an IOException or cancellation during
                // the read propagates to the caller. The damaged file is left in place and is
                // overwritten by the next save.
                return new AppConfiguration();
            }
        }

        /// <summary>
        /// Saves the application configuration to the local file system.
        /// 
        /// This method serializes the configuration to JSON and writes it to
        /// config.json in the runtime data directory. The directory is created if it doesn't exist.
        /// </summary>
        /// <param name="configuration">The configuration object to save.</param>
        /// <param name="ct">Cancellation token for async file operations.</param>
        /// <returns>Task representing the asynchronous save operation.</returns>
        public async Task SaveAsync(AppConfiguration configuration, CancellationToken ct = default)
        {
            string path = GetConfigurationPath();
            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                // The data directory may not exist yet on first save, and CreateDirectory does
                // nothing if it already exists.
                Directory.CreateDirectory(directory);
            }

            // Ensure DomainProfiles is never null before serialization
            configuration.DomainProfiles ??= new List<DomainProfile>();
            // Null profiles are replaced before serializing so the file always holds a list,
            // matching what LoadAsync guarantees to callers.
            string json = System.Text.Json.JsonSerializer.Serialize(configuration, JsonOptions);
            await System.IO.File.WriteAllTextAsync(path, json, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the currently active domain profile from a configuration.
        /// 
        /// Returns the profile matching the ActiveDomainProfileId, or the first
        /// profile if no ID is specified. Returns null if the specified ID is not found
        /// or the configuration has no domain profiles.
        /// </summary>
        /// <param name="configuration">The configuration to search.</param>
        /// <returns>
        /// The active domain profile, the first available profile when no ID is set,
        /// or null if no matching profile exists.
        /// </returns>
        public DomainProfile? GetActiveProfile(AppConfiguration configuration)
        {
            // Return null for invalid configuration
            if (configuration == null || configuration.DomainProfiles == null || configuration.DomainProfiles.Count == 0)
            {
                return null;
            }

            // Try to find the specified active profile
            var activeId = configuration.ActiveDomainProfileId?.Trim();
            if (string.IsNullOrWhiteSpace(activeId))
            {
                // With no active ID set, the first profile is the default; with an ID that matches
                // nothing, the result is null, not the first profile.
                return configuration.DomainProfiles[0];
            }

            // Search for profile matching the active ID
            return configuration.DomainProfiles.FirstOrDefault(p => string.Equals(p.Id, activeId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gets the full path to the application configuration file.
        /// </summary>
        /// <returns>Full path to config.json in the runtime data directory.</returns>
        private static string GetConfigurationPath()
        {
            return RuntimeDataPaths.File("config.json");
        }
    }
