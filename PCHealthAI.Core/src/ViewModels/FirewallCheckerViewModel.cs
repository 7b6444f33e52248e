/*
 * Shows Windows Firewall profile status in a timestamped log and offers a one-click enable through
 * the remediation service. The check command runs the collector off the UI thread, stores the
 * returned status and writes one line per profile plus an overall verdict. The enable command
 * wraps the enable action in a single recommendation, logs each result and then reruns the check,
 * relying on IsEnabling to keep the log from being cleared. Progress messages raised by the
 * remediation service go into the same log, marshalled back to the thread that built the view
 * model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PCHealthAI.Scanner.Collectors;
using PCHealthAI.Remediator;
using PCHealthAI.Domain.Models;
using PCHealthAI.Domain.Enums;

namespace PCHealthAI.Core.ViewModels
{
    public partial class FirewallCheckerViewModel : ViewModelBase
    {
        private readonly IFirewallCollector _collector;
        private readonly IRemediationService _remediationService;
        /// <summary>
        /// Captured when the instance is built, normally on the UI thread, so progress events
        /// raised from worker threads can post their log lines back there.
        /// </summary>
        private readonly System.Threading.SynchronizationContext? _syncContext = System.Threading.SynchronizationContext.Current;

        public ObservableCollection<string> Log { get; } = new();

        [ObservableProperty]
        private FirewallStatus _status = new();

        [ObservableProperty]
        private bool _isChecking;

        [ObservableProperty]
        private bool _hasChecked;

        [ObservableProperty]
        private bool _isEnabling;

        public FirewallCheckerViewModel(IFirewallCollector collector, IRemediationService remediationService)
        {
            _collector = collector;
            _remediationService = remediationService;

            _remediationService.ProgressChanged += msg =>
            {
                if (_syncContext != null)
                {
                    // Posting is asynchronous, so these lines can appear after lines the commands
                    // add directly.
                    _syncContext.Post(_ => Log.Add($"[{DateTime.Now:HH:mm:ss}] {msg}"), null);
                }
                else
                {
                    Log.Add($"[{DateTime.Now:HH:mm:ss}] {msg}");
                }
            };
        }

        [RelayCommand]
        private async Task CheckFirewallAsync()
        {
            IsChecking = true;
            // The re-check after enabling keeps the enable lines above its own.
            if (!IsEnabling) Log.Clear();
            Log.Add($"[{DateTime.Now:HH:mm:ss}] Checking Windows Firewall status...");

            try
            {
                // Task.Run with an async delegate unwraps the inner task, so awaiting it yields
                // the FirewallStatus itself.
                Status = await Task.Run(() => _collector.CheckAsync());
                HasChecked = true;

                foreach (var profile in Status.Profiles)
                {
                    var icon = profile.Enabled ? "ENABLED" : "DISABLED";
                    Log.Add($"[{DateTime.Now:HH:mm:ss}] {profile.ProfileName}: {icon} — Inbound: {profile.DefaultInboundAction}, Outbound: {profile.DefaultOutboundAction}");
                }

                // The overall verdict comes straight from Status.AllEnabled rather than being
                // recounted from the profiles logged above.
                Log.Add($"[{DateTime.Now:HH:mm:ss}] Overall: {(Status.AllEnabled ? "ALL PROFILES ACTIVE" : "WARNING — Some profiles disabled")}");
            }
            catch (Exception ex)
            {
                // Errors are only logged; Status and HasChecked keep whatever the last successful
                // check set.
                Log.Add($"[{DateTime.Now:HH:mm:ss}] [ERROR] {ex.Message}");
            }
            finally
            {
                IsChecking = false;
            }
        }

        [RelayCommand]
        private async Task EnableFirewallAsync()
        {
            IsEnabling = true;
            Log.Add($"[{DateTime.Now:HH:mm:ss}] Enabling firewall on all profiles...");

            try
            {
                var rec = new Recommendation
                {
                    ActionId = ActionId.EnableFirewall,
                    Title = "Enable Windows Firewall"
                };

                // The service receives a one-item list and returns a collection of results, each
                // logged with OK for Success or else its status name.
                var results = await Task.Run(() => _remediationService.ApplyAsync(new List<Recommendation> { rec }));
                foreach (var r in results)
                {
                    var status = r.Status == FixStatus.Success ? "OK" : r.Status.ToString();
                    Log.Add($"[{DateTime.Now:HH:mm:ss}] [{status}] {r.Message}");
                }

                // The enable counts as successful if any result reports Success, and the re-check
                // that follows runs either way.
                var enabled = results.Any(r => r.Status == FixStatus.Success);
                Log.Add($"[{DateTime.Now:HH:mm:ss}] {(enabled ? "Firewall enabled successfully. Verifying..." : "Failed to enable firewall.")}");

                // Re-check
                await CheckFirewallAsync();
            }
            catch (Exception ex)
            {
                Log.Add($"[{DateTime.Now:HH:mm:ss}] [ERROR] {ex.Message}");
            }
            finally
            {
                // This is reset only after the nested re-check finishes, so the whole enable
                // sequence, verification included, shows as in progress.
                IsEnabling = false;
            }
        }
    }
}
