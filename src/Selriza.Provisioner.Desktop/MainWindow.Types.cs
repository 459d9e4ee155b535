/*
 * Nested helper types that carry data for the main window's cleanup, install and module selection
 * flows. Two progress adapters wrap an inner reporter and shift each report by counts already
 * finished in earlier steps, so several downloads or headset checks in a row show as one
 * continuous run. Each adapter is built with fixed offsets, so a new one is needed for every step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.ComponentModel;
using System.Net.Http;
using Selriza.Provisioner.Core.Catalog;
using Selriza.Provisioner.Core.Adb;
using Selriza.Provisioner.Core.Installation;
using Selriza.Provisioner.Core.Library;
using Selriza.Provisioner.Core.Manifest;
using Avalonia.Controls;

namespace Selriza.Provisioner.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Optional members default to no release, no app to remove and package not installed, so a
    /// candidate that only deletes files can omit them.
    /// </summary>
    private sealed record CleanupCandidate(
        string Id,
        string Title,
        string Description,
        int FileCount,
        long SizeBytes,
        IReadOnlyList<InstallAction> Actions,
        string? ReleaseId = null,
        AppDefinition? AppToRemove = null,
        bool PackageInstalled = false);

    private sealed record InstallStep(string Title, string Detail, InstallStepState State);

    private sealed record DeploymentTarget(
        LearningHubRelease Release,
        AppDefinition App,
        ProvisionerAppCatalog Catalog,
        ReleaseManifest Manifest,
        HeadsetPreflightResult Preflight,
        InstallPlan Plan,
        bool InstallApk);

    private sealed record BatchInstallWork(DeploymentTarget Target, InstallPlan Plan, long TotalBytes, int TotalItems);

    /// <summary>The app library as last loaded from Learning Hub, kept in the download folder.</summary>
    internal sealed record SavedLibrary(DateTimeOffset SavedAt, LearningHubReleaseCatalog Library);

    private sealed record ModuleSelectionTag(string ReleaseId, string ModuleId);

    private sealed record ModuleBulkSelectionTag(string ReleaseId, bool SelectAll);

    /// <summary>
    /// Example: with 3 of 10 files and 300 of 1000 bytes done earlier, an inner report of 1 file
    /// and 50 bytes is passed on as 4 of 10 files and 350 of 1000 bytes. Fields not set here pass
    /// through unchanged.
    /// </summary>
    private sealed class AggregateDownloadProgress : IProgress<DownloadProgress>
    {
        private readonly IProgress<DownloadProgress> _inner;
        private readonly long _completedBytes;
        private readonly long _totalBytes;
        private readonly int _completedFiles;
        private readonly int _totalFiles;

        public AggregateDownloadProgress(
            IProgress<DownloadProgress> inner,
            long completedBytes,
            long totalBytes,
            int completedFiles,
            int totalFiles)
        {
            _inner = inner;
            _completedBytes = completedBytes;
            _totalBytes = totalBytes;
            _completedFiles = completedFiles;
            _totalFiles = totalFiles;
        }

        public void Report(DownloadProgress value)
        {
            _inner.Report(value with
            {
                CompletedFiles = _completedFiles + value.CompletedFiles,
                TotalFiles = _totalFiles,
                CompletedBytes = _completedBytes + value.CompletedBytes,
                TotalBytes = _totalBytes
            });
        }
    }

    private sealed class AggregateHeadsetCheckProgress : IProgress<InstallProgress>
    {
        private readonly IProgress<InstallProgress> _inner;
        private readonly int _completedItems;
        private readonly int _totalItems;

        public AggregateHeadsetCheckProgress(IProgress<InstallProgress> inner, int completedItems, int totalItems)
        {
            _inner = inner;
            _completedItems = completedItems;
            _totalItems = totalItems;
        }

        public void Report(InstallProgress value)
        {
            // Clamped so the combined count never passes the total: with 4 done, 5 total and an
            // inner report of 3 items, the result is 5, not 7.
            var combinedCompleted = Math.Min(_totalItems, _completedItems + value.CompletedItems);
            // The byte fields are set to item counts, so a display driven by bytes still shows the
            // item ratio.
            _inner.Report(value with
            {
                CompletedItems = combinedCompleted,
                TotalItems = _totalItems,
                CompletedBytes = combinedCompleted,
                TotalBytes = _totalItems
            });
        }
    }

    private sealed record ReleaseBatchItem(
        LearningHubRelease Release,
        IReadOnlyList<LearningHubFile> Files)
    {
        /// <summary>
        /// Summed again on every access, so an empty file list gives 0.
        /// </summary>
        public long TotalBytes => Files.Sum(file => file.SizeBytes);
    }
}
