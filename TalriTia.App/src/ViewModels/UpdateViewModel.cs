/*
 * Drives an update flow through an UpdateService. The check command moves Idle to Checking, then
 * to Available, or briefly to UpToDate or CheckFailed before going back to Idle. The download
 * command moves Available or DownloadFailed to Downloading, then to Downloaded or DownloadFailed.
 * Every change of State raises change notices for the eight Is* flags and re-evaluates both
 * commands, so the view can bind to them. The update found by the check is kept for the download,
 * and the saved path is later used to reveal the file.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using TalriTia.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TalriTia.App.ViewModels
{
    /// <summary>
    /// Update check / download / reveal state machine. Transient outcomes (UpToDate,
    /// CheckFailed) fall back to <see cref="UpdateState.Idle"/> after 3s.
    /// </summary>
    public partial class UpdateViewModel : ObservableObject
    {
        /// <summary>
        /// Read at each ShowTransient call, so a change affects only transients started afterwards.
        /// </summary>
        internal static TimeSpan TransientDuration { get; set; } = TimeSpan.FromSeconds(3);
        private readonly UpdateService _service;
        private UpdateInfo? _update;
        private string? _downloadedPath;
        /// <summary>
        /// Each ShowTransient call increments this counter, so only the most recent pending delay
        /// may reset State.
        /// </summary>
        private int _transientGeneration;

        [NotifyPropertyChangedFor(nameof(IsIdle), nameof(IsChecking), nameof(IsUpToDate),
            nameof(IsCheckFailed), nameof(IsAvailable), nameof(IsDownloading),
            nameof(IsDownloaded), nameof(IsDownloadFailed))]
        [NotifyCanExecuteChangedFor(nameof(CheckCommand), nameof(DownloadCommand))]
        [ObservableProperty] private UpdateState _state;

        [ObservableProperty] private string _availableVersion = "";
        [ObservableProperty] private int _progressPercent;
        [ObservableProperty] private string _errorDetail = "";

        public UpdateViewModel(UpdateService service) => _service = service;

        public bool IsIdle => State == UpdateState.Idle;
        public bool IsChecking => State == UpdateState.Checking;
        public bool IsUpToDate => State == UpdateState.UpToDate;
        public bool IsCheckFailed => State == UpdateState.CheckFailed;
        public bool IsAvailable => State == UpdateState.Available;
        public bool IsDownloading => State == UpdateState.Downloading;
        public bool IsDownloaded => State == UpdateState.Downloaded;
        public bool IsDownloadFailed => State == UpdateState.DownloadFailed;

        /// <summary>
        /// A new check is refused while a transient outcome, an offered update or a download is
        /// showing.
        /// </summary>
        private bool CanCheck() { return State == UpdateState.Idle; }

        [RelayCommand(CanExecute = nameof(CanCheck))]
        private async Task CheckAsync()
        {
            State = UpdateState.Checking;
            try
            {
                var info = await _service.CheckAsync();
                // Stored even when null, so a stale update from an earlier check is not kept.
                _update = info;
                if (info is null)
                {
                    ShowTransient(UpdateState.UpToDate);
                    return;
                }
                // For example, a Version of 1.4.2 is shown as "v1.4.2".
                AvailableVersion = $"v{info.Version}";
                State = UpdateState.Available;
            }
            catch (Exception ex)
            {
                ErrorDetail = Describe(ex);
                ShowTransient(UpdateState.CheckFailed);
            }
        }

        private bool CanDownload()
        {
            // Allowing DownloadFailed lets the user retry with the same update info.
            return (State == UpdateState.Available || State == UpdateState.DownloadFailed) && _update != null;
        }

        [RelayCommand(CanExecute = nameof(CanDownload))]
        private async Task DownloadAsync()
        {
            if (_update is null) { return; }
            ProgressPercent = 0;
            State = UpdateState.Downloading;
            // Reported fractions are scaled to a percentage: 0.456 becomes 46.
            var progress = new Progress<double>(p => ProgressPercent = (int)Math.Round(p * 100));
            try
            {
                _downloadedPath = await _service.DownloadAsync(_update, progress);
                State = UpdateState.Downloaded;
            }
            catch (Exception ex)
            {
                ErrorDetail = Describe(ex);
                State = UpdateState.DownloadFailed;
            }
        }

        [RelayCommand]
        private void ShowDownloadedFile() => TryReveal();

        private void TryReveal()
        {
            // Does nothing until a download has succeeded; any exception from revealing the file
            // is swallowed.
            if (_downloadedPath == null) { return; }
            try { UpdateService.RevealInExplorer(_downloadedPath); }
            catch { }
        }

        /// <summary>
        /// Async void, so the caller carries on at once while the delay runs in the background.
        /// </summary>
        private async void ShowTransient(UpdateState transient)
        {
            var generation = ++_transientGeneration;
            State = transient;
            await Task.Delay(TransientDuration);
            // Trace: the first transient captures generation 1. A second transient within the
            // delay sets the counter to 2, so the first delay's check fails and leaves State
            // alone. The State check also keeps any state that was set in the meantime.
            if (generation == _transientGeneration && State == transient)
            {
                State = UpdateState.Idle;
            }
        }

        /// <summary>
        /// Known UpdateException kinds map to localized messages, and an unknown kind shows the raw
        /// message. Any other exception is reported as a network error.
        /// </summary>
        private static string Describe(Exception ex) => ex is UpdateException ue
            ? ue.Kind switch
            {
                UpdateErrorKind.Network => LocalizationService.Get("Update.Error.Network"),
                UpdateErrorKind.InvalidManifest => LocalizationService.Get("Update.Error.Manifest"),
                UpdateErrorKind.ChecksumMismatch => LocalizationService.Get("Update.Error.Checksum"),
                UpdateErrorKind.FileSystem => LocalizationService.Get("Update.Error.FileSystem"),
                _ => ex.Message,
            }
            : LocalizationService.Get("Update.Error.Network");
    }
}
