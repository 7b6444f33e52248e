/*
 * Backs a registry cleaner screen: a scan fills Issues with what the collector finds, and a fix
 * sends the user's chosen issues to the remediation service, then drops the ones that were fixed.
 * Progress text from both the collector and the remediation service goes into Log, time-stamped
 * and posted back through the synchronization context captured at construction. The per-type and
 * total counters are recomputed from scratch after each scan and each fix, so they always describe
 * the current Issues list. SelectAll and UpdateSelectedCount keep SelectedCount in line with the
 * issues' IsSelected flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PCHealthAI.Core.Services;
using PCHealthAI.Domain.Enums;
using PCHealthAI.Domain.Models;
using PCHealthAI.Remediator;
using PCHealthAI.Scanner.Collectors;

namespace PCHealthAI.Core.ViewModels
{
    public partial class RegistryCleanerViewModel : ViewModelBase
    {
        private readonly IRegistryCleanerCollector _collector;
        private readonly IRemediationService _remediationService;
        private readonly INotificationService _notificationService;
        /// <summary>
        /// Captured when the object is created, so building the view model on the UI thread lets
        /// background callbacks marshal Log updates back to it; when it is null, messages are added
        /// directly on whatever thread raised them.
        /// </summary>
        private readonly System.Threading.SynchronizationContext? _syncContext = System.Threading.SynchronizationContext.Current;

        public ObservableCollection<RegistryIssue> Issues { get; } = new();
        public ObservableCollection<string> Log { get; } = new();

        [ObservableProperty] private bool _isScanning;
        [ObservableProperty] private bool _isFixing;
        [ObservableProperty] private bool _hasScanned;
        [ObservableProperty] private bool _selectAll;

        [ObservableProperty] private int _orphanedUninstallCount;
        [ObservableProperty] private int _brokenFileRefCount;
        [ObservableProperty] private int _invalidComCount;
        [ObservableProperty] private int _staleMuiCacheCount;
        [ObservableProperty] private int _obsoleteAppPathCount;
        [ObservableProperty] private int _totalIssueCount;
        [ObservableProperty] private int _selectedCount;

        public RegistryCleanerViewModel(
            IRegistryCleanerCollector collector,
            IRemediationService remediationService,
            INotificationService notificationService)
        {
            _collector = collector;
            _remediationService = remediationService;
            _notificationService = notificationService;

            // Remediation progress arrives while ApplyAsync runs under Task.Run, so each message
            // is posted to the captured context rather than touching the bound Log collection from
            // a worker thread.
            _remediationService.ProgressChanged += msg =>
            {
                if (_syncContext != null)
                    _syncContext.Post(_ => Log.Add($"[{DateTime.Now:HH:mm:ss}] {msg}"), null);
                else
                    Log.Add($"[{DateTime.Now:HH:mm:ss}] {msg}");
            };
        }

        [RelayCommand]
        private async Task ScanRegistryAsync()
        {
            IsScanning = true;
            // The previous results and log are wiped before scanning, so a failed scan leaves an
            // empty list rather than stale issues.
            Issues.Clear();
            Log.Clear();
            Log.Add($"[{DateTime.Now:HH:mm:ss}] Starting registry scan...");

            try
            {
                // Task.Run moves the collector's work off the caller's thread; the await resumes
                // on the captured context, so the Issues and counter updates below run there.
                var results = await Task.Run(() => _collector.ScanAsync(msg =>
                {
                    if (_syncContext != null)
                        _syncContext.Post(_ => Log.Add($"[{DateTime.Now:HH:mm:ss}] {msg}"), null);
                    else
                        Log.Add($"[{DateTime.Now:HH:mm:ss}] {msg}");
                }));

                foreach (var r in results)
                    Issues.Add(r);

                OrphanedUninstallCount = results.Count(i => i.IssueType == RegistryIssueType.OrphanedUninstall);
                BrokenFileRefCount = results.Count(i => i.IssueType == RegistryIssueType.BrokenFileAssociation);
                InvalidComCount = results.Count(i => i.IssueType == RegistryIssueType.InvalidCom);
                StaleMuiCacheCount = results.Count(i => i.IssueType == RegistryIssueType.StaleMuiCache);
                ObsoleteAppPathCount = results.Count(i => i.IssueType == RegistryIssueType.ObsoleteAppPath);
                TotalIssueCount = results.Count;
                // New issues keep whatever IsSelected value the collector gave them, so the
                // selection is recounted instead of being reset to zero.
                UpdateSelectedCount();

                // HasScanned is set only on success; a scan that throws leaves it as it was.
                HasScanned = true;
                Log.Add($"[{DateTime.Now:HH:mm:ss}] Found {results.Count} registry issue(s).");
                _notificationService.Show(
                    $"Registry scan complete: {results.Count} issue(s) found.",
                    results.Count > 0 ? NotificationType.Warning : NotificationType.Success);
            }
            catch (Exception ex)
            {
                Log.Add($"[{DateTime.Now:HH:mm:ss}] [ERROR] {ex.Message}");
                _notificationService.Show($"Registry scan failed: {ex.Message}", NotificationType.Error);
            }
            finally
            {
                // Runs on success and on failure, so the scanning flag never stays stuck on.
                IsScanning = false;
            }
        }

        [RelayCommand]
        private async Task FixSelectedAsync()
        {
            var selected = Issues.Where(i => i.IsSelected).ToList();
            // With nothing selected the method returns before IsFixing is set, so no busy state or
            // notification is produced.
            if (selected.Count == 0)
            {
                Log.Add($"[{DateTime.Now:HH:mm:ss}] No issues selected. Please select items to fix.");
                return;
            }

            IsFixing = true;
            Log.Add($"[{DateTime.Now:HH:mm:ss}] Fixing {selected.Count} selected issue(s)...");

            try
            {
                // Each selected issue becomes one CleanRegistryKey recommendation carrying its key
                // path, value name and issue type as string parameters, in the same order as the
                // selected list.
                var recs = selected
                    .Select(issue =>
                    {
                        var p = new Dictionary<string, string>
                        {
                            ["keyPath"] = issue.KeyPath,
                            ["valueName"] = issue.ValueName,
                            ["issueType"] = issue.IssueType.ToString()
                        };
                        return new Recommendation
                        {
                            ActionId = ActionId.CleanRegistryKey,
                            Title = "Clean: " + issue.KeyPath,
                            Parameters = p
                        };
                    })
                    .ToList();

                var fixResults = await Task.Run(() => _remediationService.ApplyAsync(recs));
                var fixedCount = 0;

                // Results are matched to issues by index, which relies on ApplyAsync returning one
                // result per recommendation in order. For example, with three selected and
                // statuses Success, non-success, Success, the first and third issues are removed
                // and the log reads Done: 2/3.
                for (var i = 0; i < fixResults.Count; i++)
                {
                    var r = fixResults[i];
                    // Success is shown as "OK". Every other status is shown by its enum name.
                    var statusLabel = r.Status == FixStatus.Success ? "OK" : r.Status.ToString();
                    Log.Add($"[{DateTime.Now:HH:mm:ss}] [{statusLabel}] {r.Message}");
                    if (r.Status == FixStatus.Success)
                    {
                        fixedCount++;
                        Issues.Remove(selected[i]);
                    }
                }

                // Counters are rebuilt from the issues left in the list, so failed fixes still
                // count toward their type.
                TotalIssueCount = Issues.Count;
                OrphanedUninstallCount = Issues.Count(i => i.IssueType == RegistryIssueType.OrphanedUninstall);
                BrokenFileRefCount = Issues.Count(i => i.IssueType == RegistryIssueType.BrokenFileAssociation);
                InvalidComCount = Issues.Count(i => i.IssueType == RegistryIssueType.InvalidCom);
                StaleMuiCacheCount = Issues.Count(i => i.IssueType == RegistryIssueType.StaleMuiCache);
                ObsoleteAppPathCount = Issues.Count(i => i.IssueType == RegistryIssueType.ObsoleteAppPath);
                UpdateSelectedCount();

                Log.Add($"[{DateTime.Now:HH:mm:ss}] Done: {fixedCount}/{fixResults.Count} issues fixed.");
                _notificationService.Show(
                    $"Registry cleanup complete: {fixedCount}/{fixResults.Count} issues fixed.",
                    fixedCount == fixResults.Count ? NotificationType.Success : NotificationType.Warning);
            }
            catch (Exception ex)
            {
                Log.Add($"[{DateTime.Now:HH:mm:ss}] [ERROR] {ex.Message}");
                _notificationService.Show($"Registry cleanup failed: {ex.Message}", NotificationType.Error);
            }
            finally
            {
                IsFixing = false;
            }
        }

        /// <summary>
        /// Public so the view can refresh the count after a single item is toggled. Only SelectAll,
        /// the scan and the fix path call it here.
        /// </summary>
        public void UpdateSelectedCount()
        {
            // Counts IsSelected flags across the whole current list, so it stays correct after
            // issues are removed.
            SelectedCount = Issues.Count(i => i.IsSelected);
        }

        /// <summary>
        /// Called by the generated SelectAll setter when the value changes; it pushes the new value
        /// onto every issue and then recounts.
        /// </summary>
        partial void OnSelectAllChanged(bool value)
        {
            foreach (var issue in Issues)
                issue.IsSelected = value;
            UpdateSelectedCount();
        }
    }
}
