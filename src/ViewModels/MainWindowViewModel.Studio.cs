using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selvedor.Models;
using Selvedor.Services;

namespace Selvedor.ViewModels;

/// <summary>Studio: recording, final transcription, live preview, recents and output.</summary>
public partial class MainWindowViewModel
{
    private const int RecentCount = 6;
    public static readonly TimeSpan LivePreviewInterval = TimeSpan.FromSeconds(2);

    [ObservableProperty] private float _recordingAudioLevel;
    [ObservableProperty] private string _livePreviewText = "";
    [ObservableProperty] private bool _isLivePreviewVisible;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CopyLatestTranscriptCommand))]
    private TranscriptEntry? _latestTranscript;
    private long _recentQueryGeneration;
    // Cancelled at shutdown: ends the live preview and an unfinished final transcription.
    private readonly CancellationTokenSource _studioCancellation = new();
    private CancellationTokenSource? _previewCancellation;
    private Task _livePreview = Task.CompletedTask;
    private Task _finishing = Task.CompletedTask;
    private ModelOption? _recordingModel;

    public ObservableCollection<TranscriptEntry> Recents { get; } = [];

    /// <summary>Set by the main window: writes text to the system clipboard.</summary>
    public Func<string, Task>? ClipboardWriter { get; set; }

    /// <summary>Live preview while recording (Pro); saved in the settings. Free refuses to turn it on.</summary>
    private bool _livePreviewRefused;

    public bool LivePreviewEnabled
    {
        get => _livePreviewRefused || (_settings.LivePreview && _features.IsEnabled(ProFeature.LivePreview));
        set
        {
            if (value == LivePreviewEnabled) return;
            if (value && !_features.IsEnabled(ProFeature.LivePreview))
            {
                (IsSettingsSection ? SettingsFeedback : CaptureFeedback).Error = "Live preview is a Pro feature. Activate Pro in Settings > License to use it.";
                // The switch keeps the refused value until the binding's write has finished, then
                // turns back off: a value that reads unchanged would not move the control.
                _livePreviewRefused = true;
                Dispatcher.UIThread.Post(() =>
                {
                    _livePreviewRefused = false;
                    OnPropertyChanged(nameof(LivePreviewEnabled));
                });
                return;
            }
            UpdateSettings(settings => settings with { LivePreview = value });
            OnPropertyChanged();
        }
    }

    private bool CanStartRecording => !IsCaptureActivity && !IsStartingCapture && !IsTestingMicrophone && !_shuttingDown;
    private bool CanStopRecording => IsRecording;
    private bool CanCopyLatestTranscript => LatestTranscript?.HasTranscript == true;

    partial void OnLatestTranscriptChanged(TranscriptEntry? value)
    {
        // Copy feedback belongs to the transcript it was about.
        StudioCopyFeedback.Status = "";
        StudioCopyFeedback.Error = "";
    }

    private partial void ConstructStudio()
    {
        _license.Changed += (_, _) => Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(LivePreviewEnabled)));
        // Capture events arrive on the capture thread; the level is shown only while recording,
        // since microphone tests in Settings raise it too.
        _audioCapture.AudioLevelAvailable += (_, level) => Dispatcher.UIThread.Post(() =>
        {
            if (IsRecording) RecordingAudioLevel = level;
        });
        _audioCapture.CaptureFailed += (_, exception) => Dispatcher.UIThread.Post(() =>
        {
            if (!IsRecording) return;
            CaptureFeedback.Error = $"Recording stopped: {exception.Message}";
            _finishing = FinishRecordingAsync(CaptureFeedback.Error);
        });
    }

    private partial async Task InitializeStudioAsync(CancellationToken cancellationToken)
    {
        OnPropertyChanged(nameof(LivePreviewEnabled));
        await ReloadRecentsAsync();
        LatestTranscript ??= Recents.FirstOrDefault();
        await ReloadTranscriptsAsync();
    }

    /// <summary>Stops a recording and finishes it, keeping its audio; an unfinished transcription is cancelled.</summary>
    private partial async Task ShutdownStudioAsync()
    {
        _studioCancellation.Cancel();
        if (IsRecording) _finishing = FinishRecordingAsync();
        await _finishing;
        StopPlayback();
    }

    private partial void RefreshStudioCommands()
    {
        StartRecordingCommand.NotifyCanExecuteChanged();
        StopRecordingCommand.NotifyCanExecuteChanged();
        TogglePlaybackCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanStartRecording))]
    private async Task StartRecordingAsync()
    {
        if (!CanStartRecording) return;
        CaptureFeedback.Status = "";
        CaptureFeedback.Error = "";
        if (SelectedModel is not { } model)
        {
            CaptureFeedback.Error = "Choose an installed model in Models before recording.";
            return;
        }
        IsStartingCapture = true;
        try
        {
            if (_settings.InsertText && _features.IsEnabled(ProFeature.TextInsertion))
            {
                // The application that has focus now receives the final text; a failure here is
                // reported when the text is inserted.
                try { _textInjection.CaptureTarget(); }
                catch (Exception ex) when (ex is not OperationCanceledException) { }
            }
            if (_settings.RecordingSounds) await PlayCueAsync(RecordingCue.Start, StartCueWaitLimit);
            await _audioCapture.StartAsync(_settings.InputDeviceNumber ?? 0, _studioCancellation.Token);
            if (_studioCancellation.IsCancellationRequested)
            {
                // Shutdown began while the device opened: nothing has been said yet, so nothing is kept.
                await _audioCapture.StopAsync();
                return;
            }
            _recordingModel = model;
            RecordingAudioLevel = 0;
            LivePreviewText = "";
            IsRecording = true;
            CaptureFeedback.Status = "Recording…";
            if (_settings.LivePreview && _features.IsEnabled(ProFeature.LivePreview))
            {
                IsLivePreviewVisible = true;
                _previewCancellation = CancellationTokenSource.CreateLinkedTokenSource(_studioCancellation.Token);
                _livePreview = RunLivePreviewAsync(model, _previewCancellation.Token);
            }
        }
        // Devices fail with many exception types (NAudio, platform, I/O); each is shown.
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            CaptureFeedback.Error = $"Could not start recording: {ex.Message}";
        }
        catch (OperationCanceledException) { }
        finally
        {
            IsStartingCapture = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanStopRecording))]
    private Task StopRecordingAsync()
    {
        if (!IsRecording) return Task.CompletedTask;
        CaptureFeedback.Error = "";
        return _finishing = FinishRecordingAsync();
    }

    /// <summary>
    /// Stops the capture, transcribes the recording with the model it started with and saves both.
    /// A failed or empty transcription keeps the recording without a transcript and shows why;
    /// a device failure that stopped the recording stays named first.
    /// </summary>
    private async Task FinishRecordingAsync(string? captureFailure = null)
    {
        var model = _recordingModel!;
        void Fail(string message) => CaptureFeedback.Error = captureFailure is null ? message : $"{captureFailure} {message}";
        // Set before IsRecording is cleared, so capture activity never looks finished in between.
        IsFinalTranscribing = true;
        IsRecording = false;
        RecordingAudioLevel = 0;
        IsLivePreviewVisible = false;
        _previewCancellation?.Cancel();
        try
        {
            await _livePreview;
            string path;
            TimeSpan duration;
            try { (path, duration) = await _audioCapture.StopAsync(); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                CaptureFeedback.Status = "";
                Fail($"Could not finish the recording: {ex.Message}");
                return;
            }
            if (_settings.RecordingSounds) _ = PlayCueAsync(RecordingCue.Finish, TimeSpan.Zero);
            CaptureFeedback.Status = "Transcribing…";
            string? text = null;
            string? failure = null;
            try
            {
                text = (await _transcriptionService.TranscribeAsync(path, model, _studioCancellation.Token)).Text.Trim();
                if (text.Length == 0) failure = "the model returned no text for this recording.";
            }
            catch (OperationCanceledException) { failure = "Selvedor closed before it finished."; }
            // Runtimes fail with many exception types (native libraries, processes, files).
            catch (Exception ex) { failure = ex.Message; }
            // Transcription loads the model when it is not resident, so the memory status follows it.
            if (_transcriptionService is IModelRuntimeService runtime) ModelMemoryStatus = runtime.LoadedModelStatus;
            TranscriptEntry entry;
            try { entry = await _repository.AddTranscriptAsync(path, duration, model.FileName, failure is null ? text : null); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                CaptureFeedback.Status = "";
                Fail($"Could not save the recording: {ex.Message}");
                return;
            }
            // The repository keeps its own copy of the audio.
            if (!string.Equals(entry.AudioPath, path, StringComparison.Ordinal))
            {
                try { File.Delete(path); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            LatestTranscript = entry;
            await ReloadRecentsAsync();
            await ReloadTranscriptsAsync();
            if (failure is not null)
            {
                CaptureFeedback.Status = "";
                Fail($"Transcription failed, so the recording was kept in the Library without a transcript: {failure}");
                return;
            }
            CaptureFeedback.Status = "Transcript saved.";
            await DeliverTranscriptAsync(entry.Text);
        }
        finally
        {
            IsFinalTranscribing = false;
            _recordingModel = null;
            _previewCancellation?.Dispose();
            _previewCancellation = null;
        }
    }

    /// <summary>Copies and inserts a final transcript as Settings > Output says; failures are shown, never hidden.</summary>
    private async Task DeliverTranscriptAsync(string text)
    {
        var delivered = new List<string>();
        var errors = new List<string>();
        if (_settings.CopyAfterTranscription)
        {
            try { await WriteClipboardAsync(text); delivered.Add("copied to the clipboard"); }
            catch (Exception ex) when (ex is not OperationCanceledException) { errors.Add($"Could not copy the transcript: {ex.Message}"); }
        }
        if (_settings.InsertText)
        {
            if (!_features.IsEnabled(ProFeature.TextInsertion))
                errors.Add("Automatic text insertion is a Pro feature; use Copy and paste instead.");
            else
            {
                try { await _textInjection.InsertAsync(text); delivered.Add("inserted"); }
                catch (Exception ex) when (ex is not OperationCanceledException) { errors.Add($"Could not insert the transcript: {ex.Message}"); }
            }
        }
        if (delivered.Count > 0) CaptureFeedback.Status = $"Transcript saved and {string.Join(" and ", delivered)}.";
        if (errors.Count > 0) CaptureFeedback.Error = string.Join(" ", errors);
    }

    private async Task WriteClipboardAsync(string text)
    {
        var writer = ClipboardWriter ?? throw new InvalidOperationException("The clipboard is available only while the main window exists.");
        await writer(text);
    }

    /// <summary>Plays a cue, waiting for it at most the limit; a cue that cannot play does not stop recording.</summary>
    private async Task PlayCueAsync(RecordingCue cue, TimeSpan waitLimit)
    {
        var playing = _recordingCues.PlayAsync(cue, _studioCancellation.Token);
        _ = playing.ContinueWith(task => task.Exception, TaskScheduler.Default);
        await Task.WhenAny(playing, Task.Delay(waitLimit));
    }

    /// <summary>Every LivePreviewInterval, transcribes the buffered recent audio into LivePreviewText.</summary>
    private async Task RunLivePreviewAsync(ModelOption model, CancellationToken cancellationToken)
    {
        var path = Path.Combine(Path.GetTempPath(), $"selvedor-preview-{Guid.NewGuid():N}.wav");
        try
        {
            while (true)
            {
                await Task.Delay(LivePreviewInterval, cancellationToken);
                if (_audioCapture.PreviewAudio.Snapshot() is not { HasSpeech: true } snapshot) continue;
                await File.WriteAllBytesAsync(path, snapshot.Wave, cancellationToken);
                var result = await _transcriptionService.TranscribeAsync(path, model, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                LivePreviewText = result.Text.Trim();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // The recording goes on; only the preview stops.
            CaptureFeedback.Error = $"Live preview stopped: {ex.Message}";
        }
        finally
        {
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Copies Studio's latest saved transcript, whatever the Library has selected.</summary>
    [RelayCommand(CanExecute = nameof(CanCopyLatestTranscript))]
    private Task CopyLatestTranscriptAsync() => CopyTranscriptTextAsync(LatestTranscript, StudioCopyFeedback);

    /// <summary>Reloads the recent recordings; a reload overtaken by a newer one drops its result.</summary>
    private async Task ReloadRecentsAsync()
    {
        var generation = ++_recentQueryGeneration;
        IReadOnlyList<TranscriptEntry> recents;
        try { recents = await _repository.GetRecentTranscriptsAsync(RecentCount); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            CaptureFeedback.Error = $"Could not load recent recordings: {ex.Message}";
            return;
        }
        if (generation != _recentQueryGeneration) return;
        Recents.Clear();
        foreach (var entry in recents) Recents.Add(entry);
    }
}
