/*
 * Holds the user's saved provisioner choices as immutable records, using property defaults
 * wherever a value is not given. Top-level selection fields sit beside per-release entries, and
 * each entry has its own module list and configured flag.
 */
using System;
using System.Text.Json;

namespace Selriza.Provisioner.Desktop;

public sealed record ProvisionerUserSettings
{
    public string AppKey { get; init; } = "surgical_vr";
    public string DisplayName { get; init; } = "Surgical VR";
    public string PackageId { get; init; } = "com.evladex.surgicalvr";
    public string SourceRoot { get; init; } = "";
    /// <summary>
    /// The path ends in the same package id as the PackageId and ContentSourcePrefix defaults, so
    /// editing one default does not update the others.
    /// </summary>
    public string AndroidContentRoot { get; init; } = "/storage/emulated/0/Android/obb/com.evladex.surgicalvr";
    public string Version { get; init; } = "local-sample";
    public string Channel { get; init; } = "local";
    public string ContentSourcePrefix { get; init; } = "com.evladex.surgicalvr";
    public string LibraryEndpoint { get; init; } = "https://learning.evladex.co.uk/api/provisioner/releases";
    public string TenantEndpoint { get; init; } = "https://learning.evladex.co.uk/api/provisioner/tenants";
    public string LibraryRoot { get; init; } = "";
    public string SelectedReleaseId { get; init; } = "";
    public string SelectedAppKey { get; init; } = "";
    public string[] SelectedModuleIds { get; init; } = Array.Empty<string>();
    /// <summary>
    /// This is kept apart from SelectedModuleIds, because an empty array alone cannot tell "no
    /// modules chosen" from "no choice made".
    /// </summary>
    public bool ModulesSelectionConfigured { get; init; }
    public ProvisionerReleaseSelection[] ReleaseSelections { get; init; } = Array.Empty<ProvisionerReleaseSelection>();
    public string LatestStablePlatformToolsVersion { get; init; } = "";
    public DateTimeOffset? PlatformToolsVersionCheckedAtUtc { get; init; }
    public string ManagedAdbPath { get; init; } = "";
}

public sealed record ProvisionerReleaseSelection
{
    /// <summary>
    /// This is required, so every entry must be created with a release id.
    /// </summary>
    public required string ReleaseId { get; init; }
    /// <summary>
    /// A new entry counts as selected unless this is set to false.
    /// </summary>
    public bool IsSelected { get; init; } = true;
    public string[] ModuleIds { get; init; } = Array.Empty<string>();
    public bool ModulesSelectionConfigured { get; init; }
}
