/*
 * Drives a download dialog through a small state machine. SetState hides every button, then sets
 * the title, text and buttons for one DownloadWindowStateEnum value, and the bound view reads
 * these through the notifying properties. Commands from the view start, cancel or close.
 * StartDownloadAsync streams each DownloadItem into the target folder with a time limit on each
 * read and with progress updates, and VerifyDownloads then compares MD5 hashes. Success closes the
 * window through the callback with true. Cancellation, timeouts, other errors and bad hashes
 * delete the files; the last three then probe the first file's URL to choose between the general
 * failure screen and the no-internet screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Lleap.Ui.Base.Tools;
using CommonLog = Lleap.Common.Logger.Simulator.Log;

namespace LLEAPSimulatorUpdateClient.Helpers
{
    /// <summary>
    /// Screens of the dialog; Initial is the default value. NoInternetConection and OfflineDevice
    /// alternate through the offline-device and got-it buttons.
    /// </summary>
    internal enum DownloadWindowStateEnum
    {
        Initial,
        InProgress,
        Failed,
        NoInternetConection,
        OfflineDevice
    }

    internal class DownloadWindowViewModel : NotifyPropertyChangedBase
    {
        private string _title;
        private string _infoText;
        private bool _showInProgress;
        private bool _showDownloadButton;
        private bool _showCancelButton;
        private bool _showTryAgainButton;
        private bool _showOfflineDeviceButton;
        private bool _showGotItButton;
        private int _progressValue;
        private string _progressText;
        private bool _showNotNowButton;
        /// <summary>
        /// Read by download, verification and cleanup; the first item's URL is also the target of
        /// every connection probe.
        /// </summary>
        private readonly DownloadItem[] _files;
        private readonly string _targetFolder;
        private readonly Action<bool> _closeWindowAction;
        /// <summary>
        /// One client reused for the connection probes and for every file download.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Created anew at the start of each download run and disposed when the run ends;
        /// StopDownload cancels it from the UI side.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Last state passed to SetState; CloseWindow reads it to decide whether a running download
        /// must be stopped first.
        /// </summary>
        private DownloadWindowStateEnum _currentState;
        /// <summary>
        /// Used both as the FileStream buffer size and as the size of each network read, so one
        /// loop pass writes at most 8192 bytes.
        /// </summary>
        private int _bufferSize = 8192;
        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                NotifyPropertyChanged("Title");
            }
        }

        public string InfoText
        {
            get { return _infoText; }
            set
            {
                _infoText = value;
                NotifyPropertyChanged("InfoText");
            }
        }

        public bool ShowInProgress
        {
            get { return _showInProgress; }
            set
            {
                _showInProgress = value;
                NotifyPropertyChanged("ShowInProgress");
            }
        }

        public bool ShowDownloadButton
        {
            get { return _showDownloadButton; }
            set
            {
                _showDownloadButton = value;
                NotifyPropertyChanged("ShowDownloadButton");
            }
        }

        public bool ShowCancelButton
        {
            get { return _showCancelButton; }
            set
            {
                _showCancelButton = value;
                NotifyPropertyChanged("ShowCancelButton");
            }
        }

        public bool ShowTryAgainButton
        {
            get { return _showTryAgainButton; }
            set
            {
                _showTryAgainButton = value;
                NotifyPropertyChanged("ShowTryAgainButton");
            }
        }

        public bool ShowOfflineDeviceButton
        {
            get { return _showOfflineDeviceButton; }
            set
            {
                _showOfflineDeviceButton = value;
                NotifyPropertyChanged("ShowOfflineDeviceButton");
            }
        }

        public bool ShowGotItButton
        {
            get { return _showGotItButton; }
            set
            {
                _showGotItButton = value;
                NotifyPropertyChanged("ShowGotItButton");
            }
        }

        public int ProgressValue
        {
            get { return _progressValue; }
            set
            {
                _progressValue = value;
                NotifyPropertyChanged("ProgressValue");
            }
        }

        public string ProgressText
        {
            get { return _progressText; }
            set
            {
                _progressText = value;
                NotifyPropertyChanged("ProgressText");
            }
        }

        public bool ShowNotNowButton
        {
            get { return _showNotNowButton; }
            set
            {
                _showNotNowButton = value;
                NotifyPropertyChanged("ShowNotNowButton");
            }
        }

        /// <summary>
        /// Each command getter returns a new RelayCommand on every read, wrapping one private
        /// handler and ignoring the parameter; Download starts the async void run without awaiting
        /// it.
        /// </summary>
        public ICommand DownloadCommand
        {
            get
            {
                return new RelayCommand((object o) =>
                {
                    StartDownloadAsync();
                });
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                return new RelayCommand((object o) =>
                {
                    OnStopDownlodCommand();
                });
            }
        }

        public ICommand CloseCommand
        {
            get
            {
                return new RelayCommand((object o) =>
                {
                    CloseWindow(false);
                });
            }
        }

        public ICommand OfflineDeviceCommand
        {
            get
            {
                return new RelayCommand((object o) =>
                {
                    OnShowOfflineDeviceInfo();
                });
            }
        }

        public ICommand GotItCommand
        {
            get
            {
                return new RelayCommand((object o) =>
                {
                    OnGotItCommand();
                });
            }
        }

        public ICommand NotNowCommand
        {
            get
            {
                return new RelayCommand((object o) =>
                {
                    CloseWindow(false);
                });
            }
        }

        /// <summary>
        /// SetState runs before the fields are set, which works because it only touches the state
        /// field and the notifying properties. With connectionCheck and at least one file, the
        /// probe is started without being awaited. The constructor returns with the Initial screen,
        /// which may switch to NoInternetConection once the request finishes.
        /// </summary>
        public DownloadWindowViewModel(DownloadItem[] files, string targetFolder, bool connectionCheck, Action<bool> closeWindowAction)
        {
            SetState(DownloadWindowStateEnum.Initial);
            _files = files;
            _targetFolder = targetFolder;
            _closeWindowAction = closeWindowAction;
            if (connectionCheck && files.Length != 0)
            {
                SetInitStateAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        private async Task SetInitStateAsync()
        {
            if (!(await CheckInternetConnectionAsync().ConfigureAwait(continueOnCapturedContext: false)))
            {
                SetState(DownloadWindowStateEnum.NoInternetConection);
            }
            else
            {
                SetState(DownloadWindowStateEnum.Initial);
            }
        }

        private async Task<bool> CheckInternetConnectionAsync()
        {
            try
            {
                // Any success status from a GET of the first file's URL counts as connected. Any
                // exception counts as not connected, including the index error thrown inside the
                // try when the list is empty.
                return (await _httpClient.GetAsync(_files[0].Url)).IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses decimal units and integer division. Example: 2,500,000,000 bytes is 2500 MB, which
        /// is above 1500, so it gives "2 GB"; 1,500,000,000 stays "1500 MB"; 999,999 bytes is 0 MB
        /// and gives "999 kB".
        /// </summary>
        private string UserFriendlyByteText(long bytes)
        {
            long megabytes = bytes / 1000000;
            if (megabytes > 0)
            {
                if (megabytes <= 1500)
                {
                    return $"{megabytes} MB";
                }
                return $"{megabytes / 1000} GB";
            }
            return $"{bytes / 1000} kB";
        }

        /// <summary>
        /// Clears the progress display and makes sure the target folder exists before streaming;
        /// CreateDirectory does nothing if the folder is already there.
        /// </summary>
        private async void StartDownloadAsync()
        {
            SetState(DownloadWindowStateEnum.InProgress);
            ProgressValue = 0;
            ProgressText = null;
            Directory.CreateDirectory(_targetFolder);
            await DownloadFilesAsync();
        }

        private async Task DownloadFilesAsync()
        {
            try
            {
                CommonLog.Info("Start downloads");
                // A fresh source for each run, so a cancel from an earlier run does not affect
                // this one.
                _cancellationTokenSource = new CancellationTokenSource();
                foreach (DownloadItem item in _files)
                {
                    string filePath = Path.Combine(_targetFolder, item.LocalName);
                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // through the loop below rather than buffered first.
                    using (HttpResponseMessage response = await _httpClient.GetAsync(item.Url, HttpCompletionOption.ResponseHeadersRead, _cancellationTokenSource.Token))
                    {
                        using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                        {
                            // FileMode.Create truncates any existing file with the same local
                            // name.
                            using (FileStream fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, _bufferSize, useAsync: true))
                            {
                                long totalRead = 0L;
                                byte[] buffer = new byte[_bufferSize];
                                // A missing Content-Length gives -1, which skips the progress
                                // update below for this file.
                                long totalBytes = response.Content.Headers.ContentLength.GetValueOrDefault(-1);
                                bool isMoreToRead = true;
                                while (isMoreToRead)
                                {
                                    _cancellationTokenSource.Token.ThrowIfCancellationRequested();
                                    // Each read races a fresh 10-second delay. If the delay
                                    // finishes first, the read is abandoned and a TimeoutException
                                    // ends the whole run. Both tasks watch the same token.
                                    Task timeoutTask = Task.Delay(TimeSpan.FromSeconds(10.0), _cancellationTokenSource.Token);
                                    Task<int> readTask = contentStream.ReadAsync(buffer, 0, buffer.Length, _cancellationTokenSource.Token);
                                    if (await Task.WhenAny(readTask, timeoutTask) == timeoutTask)
                                    {
                                        throw new TimeoutException();
                                    }
                                    int read = await readTask;
                                    // A zero-byte read means the response body is finished.
                                    if (read == 0)
                                    {
                                        isMoreToRead = false;
                                        continue;
                                    }
                                    await fileStream.WriteAsync(buffer, 0, read);
                                    totalRead += read;
                                    if (totalBytes > 0)
                                    {
                                        // Progress is counted per file, so the bar restarts for
                                        // each file. Example: 4,000,000 of 16,000,000 bytes gives
                                        // 100*4,000,000/16,000,000 = 25 and the text "4 MB / 16
                                        // MB". The multiplication is done in long before the
                                        // division.
                                        ProgressValue = (int)(100 * totalRead / totalBytes);
                                        ProgressText = UserFriendlyByteText(totalRead) + " / " + UserFriendlyByteText(totalBytes);
                                    }
                                }
                            }
                        }
                    }
                }
                // Reached only after every file has been written without an exception.
                await VerifyDownloads();
            }
            catch (OperationCanceledException)
            {
                // When the cancel came from the stop command or from closing the window, those
                // paths have already set the state or closed it, so this only deletes the files
                // and sets no error state.
                CommonLog.Info("The download was manually canceled");
                CleanupDownloads();
            }
            catch (TimeoutException)
            {
                CommonLog.Error("Read operation timed out");
                // Cancels the token the abandoned read still holds and deletes the partial files
                // before the error screen is chosen.
                StopDownload();
                await SetErrorStateAsync();
                return;
            }
            catch (Exception e)
            {
                CommonLog.Error(e, "Error downloading files");
                StopDownload();
                await SetErrorStateAsync();
                return;
            }
            finally
            {
                // Runs on every exit path. StopDownload may still call Cancel on this source later
                // and logs whatever that throws.
                _cancellationTokenSource?.Dispose();
            }
        }

        /// <summary>
        /// Cancel goes straight back to the Initial screen; the running download sees the canceled
        /// token.
        /// </summary>
        private void OnStopDownlodCommand()
        {
            StopDownload();
            SetState(DownloadWindowStateEnum.Initial);
        }

        /// <summary>
        /// Requests cancellation and then deletes the files at once, without waiting for the
        /// download loop to stop.
        /// </summary>
        private void StopDownload()
        {
            try
            {
                _cancellationTokenSource?.Cancel();
            }
            catch (Exception e)
            {
                CommonLog.Error(e, "Failed to cancel download");
            }
            CleanupDownloads();
        }

        /// <summary>
        /// success is true only when VerifyDownloads calls this. Any other close during a download
        /// stops it and deletes its files before the callback runs.
        /// </summary>
        private void CloseWindow(bool success)
        {
            if (!success && _currentState == DownloadWindowStateEnum.InProgress)
            {
                StopDownload();
            }
            _closeWindowAction?.Invoke(success);
        }

        private void OnShowOfflineDeviceInfo()
        {
            SetState(DownloadWindowStateEnum.OfflineDevice);
        }

        /// <summary>
        /// Stops at the first missing file or mismatched hash. The comparison ignores case, and
        /// GetMd5String returns lowercase hex. Any failure deletes every listed file and shows an
        /// error screen; full success closes the window with true.
        /// </summary>
        private async Task VerifyDownloads()
        {
            CommonLog.Info("Verify downloads");
            bool failedVerification = false;
            foreach (DownloadItem item in _files)
            {
                string filepath = Path.Combine(_targetFolder, item.LocalName);
                if (!File.Exists(filepath))
                {
                    CommonLog.Info("Local file " + filepath + " missing after download");
                    failedVerification = true;
                    break;
                }
                if (Utilities.GetMd5String(filepath).Equals(item.FileHash, StringComparison.InvariantCultureIgnoreCase))
                {
                    continue;
                }
                CommonLog.Info("Local file " + filepath + " has wrong md5 after download");
                failedVerification = true;
                break;
            }
            if (failedVerification)
            {
                CleanupDownloads();
                await SetErrorStateAsync();
            }
            else
            {
                CloseWindow(success: true);
            }
        }

        /// <summary>
        /// Deletes each listed file in the target folder. File.Delete does not throw for an absent
        /// file, so this can run after a partial download or more than once. Any other exception
        /// stops the loop and is logged.
        /// </summary>
        private void CleanupDownloads()
        {
            CommonLog.Info("Cleanup downloads");
            if (!Directory.Exists(_targetFolder))
            {
                return;
            }
            try
            {
                foreach (DownloadItem item in _files)
                {
                    string filepath = Path.Combine(_targetFolder, item.LocalName);
                    File.Delete(filepath);
                }
            }
            catch (Exception e)
            {
                CommonLog.Error(e, "Failed to delete downloaded files");
            }
        }

        /// <summary>
        /// HideAllButtons runs first, so each state shows only the buttons its case turns on.
        /// Example: Failed shows only the try-again button.
        /// </summary>
        private void SetState(DownloadWindowStateEnum state)
        {
            _currentState = state;
            HideAllButtons();
            switch (state)
            {
                case DownloadWindowStateEnum.Initial:
                    Title = Properties.Resources.DotNetDownloadTitle_Info;
                    InfoText = Properties.Resources.DotNetDownloadText_Info;
                    ShowDownloadButton = true;
                    ShowNotNowButton = true;
                    break;
                case DownloadWindowStateEnum.InProgress:
                    Title = Properties.Resources.DotNetDownloadTitle_InProgress;
                    InfoText = Properties.Resources.DotNetDownloadText_InProgress;
                    ShowInProgress = true;
                    ShowCancelButton = true;
                    break;
                case DownloadWindowStateEnum.Failed:
                    Title = Properties.Resources.DotNetDownloadTitle_Error_General;
                    InfoText = Properties.Resources.DotNetDownloadText_Error_General;
                    ShowTryAgainButton = true;
                    break;
                case DownloadWindowStateEnum.NoInternetConection:
                    Title = Properties.Resources.DotNetDownloadTitle_Error_NoInternet;
                    InfoText = Properties.Resources.DotNetDownloadText_Error_NoInternet;
                    ShowTryAgainButton = true;
                    ShowOfflineDeviceButton = true;
                    break;
                case DownloadWindowStateEnum.OfflineDevice:
                    Title = Properties.Resources.DotNetDownloadTitle_Offline;
                    InfoText = Properties.Resources.DotNetDownloadText_Offline;
                    ShowGotItButton = true;
                    break;
            }
        }

        private void HideAllButtons()
        {
            ShowDownloadButton = false;
            ShowInProgress = false;
            ShowTryAgainButton = false;
            ShowCancelButton = false;
            ShowGotItButton = false;
            ShowOfflineDeviceButton = false;
            ShowNotNowButton = false;
        }

        /// <summary>
        /// Probes the first file's URL again: a failed probe gives NoInternetConection, and a
        /// successful one gives the general Failed screen.
        /// </summary>
        private async Task SetErrorStateAsync()
        {
            if (!(await CheckInternetConnectionAsync()))
            {
                SetState(DownloadWindowStateEnum.NoInternetConection);
            }
            else
            {
                SetState(DownloadWindowStateEnum.Failed);
            }
        }

        /// <summary>
        /// Returns to the no-internet screen, which is the only state that shows the offline-device
        /// button.
        /// </summary>
        private void OnGotItCommand()
        {
            SetState(DownloadWindowStateEnum.NoInternetConection);
        }
    }
}
