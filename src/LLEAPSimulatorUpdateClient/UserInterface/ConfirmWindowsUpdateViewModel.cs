/*
 * Backs the Windows update confirmation dialog. It either takes a summary of available updates
 * that is already known or, when none was given, runs the supplied searcher on a background task
 * when OnShow is called. Once a summary exists, UpdateTexts turns its update count and download
 * size into the bound count, size and time-estimate texts, and enables CanUpdate when there is
 * something to install. Changing IncludeMaintenance reruns UpdateTexts, since that option adds an
 * hour to the estimate. Search results and errors are applied through the dispatcher, so bound
 * properties change on the UI thread.
 */
using Lleap.Simulator.Update.Common;
using Lleap.Simulator.Update.Library;
using LLEAPSimulatorUpdateClient.Helpers;
using System;
using System.Threading.Tasks;
using System.Windows;
using LLEAPSimulatorUpdateClient.Properties;

namespace LLEAPSimulatorUpdateClient.UserInterface
{
    public class ConfirmWindowsUpdateViewModel : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Null until it is supplied to the constructor or filled in by a successful search; every
        /// text and IsAlreadyUpdated depend on it.
        /// </summary>
        AvailableWindowsUpdatesSummary _summary;
        /// <summary>
        /// Only invoked by OnShow while _summary is still null, so after one successful search a
        /// retry reuses the stored result.
        /// </summary>
        Func<AvailableWindowsUpdatesSummary> _searcher;
        bool _IsCheckingForUpdates;
        public bool IsCheckingForUpdates
        {
            get => _IsCheckingForUpdates;
            set
            {
                _IsCheckingForUpdates = value;
                NotifyPropertyChanged(() => IsCheckingForUpdates);
            }
        }

        private bool _IsStandAloneUpdate;
        public bool IsStandAloneUpdate
        {
            get => _IsStandAloneUpdate;
            set
            {
                _IsStandAloneUpdate = value;
                NotifyPropertyChanged(() => IsStandAloneUpdate);
            }
        }

        bool _includeMaintenance;
        public bool IncludeMaintenance
        {
            get => _includeMaintenance;
            set
            {
                _includeMaintenance = value;
                NotifyPropertyChanged(() => IncludeMaintenance);
                // Before a summary exists there is nothing to recompute; the next UpdateTexts call
                // picks up the new value.
                if (_summary != null)
                {
                    UpdateTexts();
                }
            }
        }

        public Visibility IncludeMaintenanceVisibility { get; }

        bool _canUpdate;
        public bool CanUpdate
        {
            get => _canUpdate;
            set
            {
                _canUpdate = value;
                NotifyPropertyChanged(() => CanUpdate);
            }
        }
        /// <summary>
        /// False while no summary is known, so an unfinished or failed search never reads as
        /// already up to date.
        /// </summary>
        public bool IsAlreadyUpdated => _summary != null && _summary.updates_available == 0;

        string _NumberOfUpdatesAvailableText = "";
        public string NumberOfUpdatesAvailableText
        {
            get => _NumberOfUpdatesAvailableText;
            set
            {
                _NumberOfUpdatesAvailableText = value;
                NotifyPropertyChanged(() => NumberOfUpdatesAvailableText);
            }
        }


        string _SizeOfUpdatesAvailableText = "";
        public string SizeOfUpdatesAvailableText
        {
            get => _SizeOfUpdatesAvailableText;
            set
            {
                _SizeOfUpdatesAvailableText = value;
                NotifyPropertyChanged(() => SizeOfUpdatesAvailableText);
            }
        }


        string _UpdateTimeEstimateText = "";
        public string UpdateTimeEstimateText
        {
            get => _UpdateTimeEstimateText;
            set
            {
                _UpdateTimeEstimateText = value;
                NotifyPropertyChanged(() => UpdateTimeEstimateText);
            }
        }


        bool _UpdateSearchError = false;
        public bool UpdateSearchError
        {
            get => _UpdateSearchError;
            set
            {
                _UpdateSearchError = value;
                NotifyPropertyChanged(() => UpdateSearchError);
            }
        }

        public string TipString { get; set; }

        /// <summary>
        /// The maintenance option is only visible for a known manikin version older than Q7_MinimumVersion;
        /// a null version hides it.
        /// </summary>
        public ConfirmWindowsUpdateViewModel(AvailableWindowsUpdatesSummary updates, Func<AvailableWindowsUpdatesSummary> updateSearcher, bool isStandAloneUpdate, Version manikinVersion)
        {
            _IsStandAloneUpdate = isStandAloneUpdate;
            _summary = updates;
            _searcher = updateSearcher;
            IncludeMaintenanceVisibility = manikinVersion != null && manikinVersion < ModuleStatusManager.Q7_MinimumVersion ? Visibility.Visible : Visibility.Collapsed;
        }

        public void OnShow()
        {
            if (_summary != null)
            {
                UpdateTexts();
            }
            else
            {
                // Disables the update action and clears any earlier search error before searching,
                // so a retry starts from the busy state.
                CanUpdate = false;
                IsCheckingForUpdates = true;
                UpdateSearchError = false;
                new Task(() =>
                {
                    try
                    {
                        // A null result from the searcher, or an exception, is a search error.
                        _summary = _searcher.Invoke();

                        // _summary is written on the worker thread and read inside this UI-thread
                        // action after the searcher has returned.
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            IsCheckingForUpdates = false;
                            if (_summary != null)
                            {
                                UpdateTexts();
                            }
                            else
                            {
                                UpdateSearchError = true;
                            }
                        }));
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error trying to search for new windows updates");
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            IsCheckingForUpdates = false;
                            UpdateSearchError = true;
                        }));
                    }

                }).Start();
            }
        }

        void UpdateTexts()
        {
            try
            {
                NotifyPropertyChanged(() => IsAlreadyUpdated);
                // Whole megabytes, truncated; a size below 1 MB gives 0.
                int megabytes = (int)(_summary.download_size / 1024 / 1024);
                // Below 1 MB the size is shown in kB, and above 1500 MB in whole GB by integer
                // division, so 2000 MB shows as 1 GB; otherwise it is shown in whole MB.
                string sizeText = megabytes <= 0 ? ((_summary.download_size / 1024).ToString() + " kB")
                                    : megabytes > 1500 ? ((megabytes / 1024).ToString() + " GB")
                                    : megabytes.ToString() + " MB";
                double speedMegabytesPerMinute = 75.0;
                var simulatorResetMinutes = IsStandAloneUpdate ? 3 : 0;

                // Assumes 75 MB per minute plus one minute, so 300 MB gives 1 + 4 = 5 minutes.
                var downloadMinutes = 1 + (int)(megabytes / speedMegabytesPerMinute);

                var estimateManagement = 3 * _summary.updates_available; // time to let each update to be managed after downloading
                var estimateMisc = megabytes / 2000 + 2; // time to do various verification and wait for services
                var estimateMaintenance = 3; // Time for MaintenanceSvc to be restarted and taken over update
                // Example: a standalone update of 2 updates totalling 300 MB without maintenance
                // gives 3 + 5 + 6 + (0 + 2) + 3 = 19, which the rounding below makes 20; an exact
                // 20 would become 25, because the remainder is dropped before 5 is added.
                var estimateSum = simulatorResetMinutes + downloadMinutes
                                    + estimateManagement + estimateMisc + estimateMaintenance;
                if (IncludeMaintenance)
                {
                    // If we run update with Maintenance worker, the update will use roughly
                    // 1 hour instead of 30 minutes.
                    estimateSum += 60;
                }
                // round up to nearest 5 minutes, because the goal is a guideline rather than exact measurement
                var estimateMinutes = 5 * (estimateSum / 5) + 5;

                // The singular format is used only for exactly one update.
                NumberOfUpdatesAvailableText = string.Format(_summary.updates_available == 1 ? Resources.NumberOfUpdatesAvailableSingle_Format : Resources.NumberOfUpdatesAvailable_Format, _summary.updates_available);
                SizeOfUpdatesAvailableText = string.Format(_summary.updates_available == 1 ? Resources.SizeOfUpdatesAvailableSingle_Format : Resources.SizeOfUpdatesAvailable_Format, sizeText);
                // With non-negative inputs, the added maintenance hour alone pushes the estimate
                // past 30 minutes, so including maintenance always yields the very-long text. This
                // branch also empties the size text, which hides every GB figure, since those
                // sizes exceed 1000 MB.
                if (megabytes > 1000 || estimateMinutes > 30)
                {
                    UpdateTimeEstimateText = Resources.UpdateTimeEstimate_VeryLong;
                    SizeOfUpdatesAvailableText = "";
                }
                else
                {
                    UpdateTimeEstimateText = string.Format(Resources.UpdateTimeEstimate_Format, estimateMinutes);
                }

                // Updates can be started only when the summary reports a non-zero number of
                // available updates.
                CanUpdate = !IsAlreadyUpdated;
            }
            catch (Exception ex) 
            { 
                // A failure here is only logged, so texts set before the exception keep their new
                // values.
                Log.Error(ex, "Error updating texts in ConfirmWindowsUpdateViewModel");
            }
        }
    }
}
