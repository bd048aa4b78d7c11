/*
 * Holds the services and state that every section of the main window shares, and runs them through
 * a fixed lifecycle. The constructor stores the services, creates defaults for the optional ones
 * and then runs each section's construct step. InitializeAsync loads the saved settings and
 * initializes settings, models, studio and notes in that order. ShutdownAsync shuts down notes,
 * studio and settings, unloads and disposes the model runtime, and saves settings. Every busy flag
 * calls RefreshCommandStates when it changes, which re-raises the derived flags and asks every
 * section's commands to re-evaluate CanExecute. Settings live in one record, _settings, which
 * UpdateSettings replaces and writes to disk each time.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selvedor.Models;
using Selvedor.Services;

namespace Selvedor.ViewModels;

/// <summary>
/// The main window's state shared by every section: the services, navigation, busy flags,
/// settings, start and shutdown. Each section's members live in their own partial file.
/// </summary>
public partial class MainWindowViewModel
{
    private readonly TranscriptRepository _repository;
    private readonly IAudioCaptureService _audioCapture;
    private readonly ITranscriptionService _transcriptionService;
    private readonly HuggingFaceModelService _modelService;
    private readonly IAudioPlaybackService _playback;
    private readonly StartupRegistrationService _startupRegistration;
    private readonly IGlobalHotkeyService _hotkeys;
    private readonly TextInjectionService _textInjection;
    private readonly UserSettingsStore _settingsStore;
    private readonly ISystemAudioCaptureService _systemAudio;
    private readonly IInferenceDeviceService _inferenceDevices;
    private readonly IRecordingCueService _recordingCues;
    private readonly ILicenseService _license;
    private readonly FeatureGate _features;
    private readonly IGpuTelemetryService _gpuTelemetry;
    private readonly Uri? _pricingUri;
    /// <summary>
    /// Holds defaults until InitializeAsync replaces it with the loaded record. Changes go through
    /// UpdateSettings, which replaces the whole record with a copy built by the caller's change
    /// function.
    /// </summary>
    private UserSettings _settings = new();
    /// <summary>
    /// Set once by ShutdownAsync. It makes a second shutdown call return at once, and it forces
    /// CanMutateHistory and CanChangeModel to false so the gated commands turn off.
    /// </summary>
    private bool _shuttingDown;
    /// <summary>
    /// While this is true, CanMutateHistory is false, so all four delete commands are disabled.
    /// </summary>
    private bool _historyMutation;
    /// <summary>
    /// The token of the notice now showing. A newer notice cancels it so that the older timer
    /// cannot clear the newer text.
    /// </summary>
    private CancellationTokenSource? _noticeCancellation;

    public MainWindowViewModel(
        TranscriptRepository repository,
        IAudioCaptureService audioCapture,
        ITranscriptionService transcriptionService,
        HuggingFaceModelService modelService,
        IAudioPlaybackService playback,
        StartupRegistrationService startupRegistration,
        IGlobalHotkeyService hotkeys,
        TextInjectionService textInjection,
        UserSettingsStore settingsStore,
        ISystemAudioCaptureService? systemAudio,
        IInferenceDeviceService? inferenceDevices,
        IRecordingCueService recordingCues,
        ILicenseService? licenseService = null,
        Uri? pricingUri = null)
    {
        _repository = repository;
        _audioCapture = audioCapture;
        _transcriptionService = transcriptionService;
        _modelService = modelService;
        _playback = playback;
        _startupRegistration = startupRegistration;
        _hotkeys = hotkeys;
        _textInjection = textInjection;
        _settingsStore = settingsStore;
        // Optional services fall back to built-in implementations. A null license service becomes
        // UnlicensedService, so FeatureGate always receives a license.
        _systemAudio = systemAudio ?? new SystemAudioCaptureService();
        _inferenceDevices = inferenceDevices ?? new InferenceDeviceService();
        _recordingCues = recordingCues;
        _license = licenseService ?? new UnlicensedService();
        _features = new FeatureGate(_license);
        // GPU telemetry is always created here and is never passed in.
        _gpuTelemetry = new GpuTelemetryService();
        _pricingUri = pricingUri;

        // Each section reports its status and errors through its own OperationFeedback. Each one
        // is created with two delegates that do nothing.
        CaptureFeedback = new(_ => { }, _ => { });
        StudioCopyFeedback = new(_ => { }, _ => { });
        LibraryFeedback = new(_ => { }, _ => { });
        NotesFeedback = new(_ => { }, _ => { });
        RuntimeFeedback = new(_ => { }, _ => { });
        ModelsFeedback = new(_ => { }, _ => { });
        SettingsFeedback = new(_ => { }, _ => { });
        LicenseFeedback = new(_ => { }, _ => { });

        // The section construct steps run only after every service and feedback object is
        // assigned. ConstructModels, for example, sets each Browse filter to the first entry of
        // its list.
        ConstructStudio();
        ConstructModels();
        ConstructNotes();
        ConstructSettings();
    }

    public OperationFeedback CaptureFeedback { get; }
    public OperationFeedback StudioCopyFeedback { get; }
    public OperationFeedback LibraryFeedback { get; }
    public OperationFeedback NotesFeedback { get; }
    public OperationFeedback RuntimeFeedback { get; }
    public OperationFeedback ModelsFeedback { get; }
    public OperationFeedback SettingsFeedback { get; }
    public OperationFeedback LicenseFeedback { get; }

    /// <summary>Set by the main window: shows a confirmation with a title and detail, true to go ahead.</summary>
    public Func<string, string, Task<bool>>? ConfirmHistoryDeletion { get; set; }

    // ----- Navigation -----

    /// <summary>Studio, Library, Models, Note taker or Settings.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStudioSection), nameof(IsLibrarySection), nameof(IsModelsSection), nameof(IsNotesSection), nameof(IsSettingsSection))]
    private string _activeSection = "Studio";

    /// <summary>Installed or Browse.</summary>
    [ObservableProperty]
    private string _modelsPage = "Installed";

    /// <summary>General, Audio, Shortcuts, Transcription, Output, Privacy or License.</summary>
    [ObservableProperty]
    private string _settingsPage = "General";

    /// <summary>
    /// These flags compare against the exact section strings that NavigateAsync receives, including
    /// "Note taker" with its space. An unknown string leaves all five flags false.
    /// </summary>
    public bool IsStudioSection => ActiveSection == "Studio";
    public bool IsLibrarySection => ActiveSection == "Library";
    public bool IsModelsSection => ActiveSection == "Models";
    public bool IsNotesSection => ActiveSection == "Note taker";
    public bool IsSettingsSection => ActiveSection == "Settings";

    /// <summary>Moves to a section, asking first about unsaved note edits when leaving the note taker.</summary>
    [RelayCommand]
    private async Task NavigateAsync(string section)
    {
        // Choosing the section that is already active does nothing, so clicking Note taker while
        // already on it never shows the unsaved-note prompt.
        if (section == ActiveSection) return;
        // The check looks at the section being left. The prompt appears only when leaving the note
        // taker, and a false answer leaves ActiveSection unchanged.
        if (IsNotesSection && !await ConfirmNoteNavigationAsync()) return;
        ActiveSection = section;
    }

    [RelayCommand]
    private void ShowModelsPage(string page) => ModelsPage = page;

    [RelayCommand]
    private void ShowSettingsPage(string page) => SettingsPage = page;

    /// <summary>Opens the section and page a Help step or the About dialog points to.</summary>
    public async Task NavigateToAsync(HelpTarget target)
    {
        // Unknown targets fall back to Studio with no page. The cast in the default arm gives the
        // tuple a string? second element in every arm. Example: LicenseSettings gives ("Settings",
        // "License").
        var (section, page) = target switch
        {
            HelpTarget.Studio => ("Studio", null),
            HelpTarget.Library => ("Library", null),
            HelpTarget.InstalledModels => ("Models", "Installed"),
            HelpTarget.BrowseModels => ("Models", "Browse"),
            HelpTarget.Notes => ("Note taker", null),
            HelpTarget.GeneralSettings => ("Settings", "General"),
            HelpTarget.AudioSettings => ("Settings", "Audio"),
            HelpTarget.ShortcutSettings => ("Settings", "Shortcuts"),
            HelpTarget.TranscriptionSettings => ("Settings", "Transcription"),
            HelpTarget.OutputSettings => ("Settings", "Output"),
            HelpTarget.PrivacySettings => ("Settings", "Privacy"),
            HelpTarget.LicenseSettings => ("Settings", "License"),
            _ => ("Studio", (string?)null),
        };
        // If Settings is already active, NavigateAsync returns early but ActiveSection still
        // equals section, so the page below is still applied.
        await NavigateAsync(section);
        // Navigation was cancelled at the unsaved-note prompt.
        if (ActiveSection != section) return;
        // The page is set only for sections that have pages and only after the switch succeeded.
        // Example: AudioSettings switches to Settings and then sets SettingsPage to "Audio".
        if (section == "Models" && page is not null) ModelsPage = page;
        if (section == "Settings" && page is not null) SettingsPage = page;
    }

    // ----- Notices -----

    [ObservableProperty]
    private string _appNotice = "";

    /// <summary>Shown when a second launch brought this copy forward.</summary>
    public void ShowAlreadyRunningNotice() => ShowAppNotice("Selvedor is already running, so this window was brought forward.");

    /// <summary>
    /// This is fire-and-forget, so callers do not wait. Example: notice A is shown at 0 s and
    /// notice B at 2 s. A's delay is cancelled and returns without clearing, and B is cleared once
    /// AppNoticeDuration has passed after 2 s.
    /// </summary>
    private async void ShowAppNotice(string text)
    {
        _noticeCancellation?.Cancel();
        // The local copy keeps this call waiting on its own token even after a later notice
        // overwrites the field.
        var cancellation = _noticeCancellation = new CancellationTokenSource();
        AppNotice = text;
        try { await Task.Delay(AppNoticeDuration, cancellation.Token); }
        catch (OperationCanceledException) { return; }
        AppNotice = "";
    }

    // ----- Busy state -----

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isRecording;
    [ObservableProperty] private bool _isFinalTranscribing;
    [ObservableProperty] private bool _isStartingCapture;
    [ObservableProperty] private bool _isNoteTaking;
    [ObservableProperty] private bool _isTestingMicrophone;
    [ObservableProperty] private string _modelMemoryStatus = "No model preloaded.";
    [ObservableProperty] private bool _reduceMotion;

    /// <summary>Recording, final transcription or note taking is running.</summary>
    public bool IsCaptureActivity => IsRecording || IsFinalTranscribing || IsNoteTaking;

    /// <summary>
    /// This is false while any capture, start, busy work, microphone test, history deletion or
    /// shutdown is in progress. CanDeleteTranscript, CanDeleteNote and both delete-all commands
    /// rely on it.
    /// </summary>
    public bool CanMutateHistory => !_historyMutation && !IsCaptureActivity && !IsStartingCapture && !IsBusy
        && !IsTestingMicrophone && !_shuttingDown;

    /// <summary>
    /// Each busy flag funnels into one refresh, so no command or derived flag can miss a change in
    /// any of them.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => RefreshCommandStates();
    partial void OnIsRecordingChanged(bool value) => RefreshCommandStates();
    partial void OnIsFinalTranscribingChanged(bool value) => RefreshCommandStates();
    partial void OnIsStartingCaptureChanged(bool value) => RefreshCommandStates();
    partial void OnIsNoteTakingChanged(bool value) => RefreshCommandStates();
    partial void OnIsTestingMicrophoneChanged(bool value) => RefreshCommandStates();

    /// <summary>Re-evaluates every command and derived flag that the busy state gates.</summary>
    private void RefreshCommandStates()
    {
        // IsCaptureActivity is computed from three flags, so its change is raised by hand here.
        OnPropertyChanged(nameof(IsCaptureActivity));
        RefreshHistoryCommands();
        RefreshStudioCommands();
        RefreshModelCommands();
        RefreshNoteCommands();
        RefreshSettingsCommands();
    }

    private void RefreshHistoryCommands()
    {
        // CanMutateHistory is computed, so bindings learn of its change only through this
        // notification. The delete commands then re-query their CanExecute.
        OnPropertyChanged(nameof(CanMutateHistory));
        DeleteTranscriptCommand.NotifyCanExecuteChanged();
        DeleteAllTranscriptsCommand.NotifyCanExecuteChanged();
        DeleteNoteCommand.NotifyCanExecuteChanged();
        DeleteAllNotesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Deleting one transcription or note needs a selection; deleting all does not.</summary>
    private bool CanDeleteTranscript => CanMutateHistory && SelectedTranscript is not null;
    /// <summary>
    /// A note deletion needs both an open history lock and a selected note. Deleting all notes
    /// needs only the lock.
    /// </summary>
    private bool CanDeleteNote => CanMutateHistory && SelectedNote is not null;

    /// <summary>
    /// All four delete commands go through DeleteHistoryAsync and differ only in the notes and all
    /// flags.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteTranscript))]
    private Task DeleteTranscriptAsync() => DeleteHistoryAsync(notes: false, all: false);

    [RelayCommand(CanExecute = nameof(CanMutateHistory))]
    private Task DeleteAllTranscriptsAsync() => DeleteHistoryAsync(notes: false, all: true);

    [RelayCommand(CanExecute = nameof(CanDeleteNote))]
    private Task DeleteNoteAsync() => DeleteHistoryAsync(notes: true, all: false);

    [RelayCommand(CanExecute = nameof(CanMutateHistory))]
    private Task DeleteAllNotesAsync() => DeleteHistoryAsync(notes: true, all: true);

    // ----- Settings -----

    /// <summary>Applies a change to the saved settings and writes them; a failed write is shown in Settings.</summary>
    private void UpdateSettings(Func<UserSettings, UserSettings> change)
    {
        // The change function receives the current record and returns its replacement. Each call
        // writes to disk at once, and a failed write still keeps the new values in memory.
        _settings = change(_settings);
        SaveSettings();
    }

    private void SaveSettings()
    {
        // Only I/O and permission errors are caught and shown in Settings. Any other exception
        // reaches the caller.
        try { _settingsStore.Save(_settings); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SettingsFeedback.Error = $"Could not save settings: {ex.Message}";
        }
    }

    // ----- Start and shutdown -----

    /// <summary>Loads settings, devices, installed models, the selected model, recents and notes.</summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Load always returns settings, along with error text when reading failed. The app
        // therefore starts with defaults instead of stopping.
        var (settings, error) = _settingsStore.Load();
        _settings = settings;
        if (error is not null) SettingsFeedback.Error = $"Settings could not be read, so defaults are used: {error}";
        // ReduceMotion is applied before any section initializes, so the first screens already
        // follow it.
        ReduceMotion = settings.ReduceMotion;
        // Settings come first. Models follow, restoring the saved selection and the device list.
        // Studio and notes come after that. Cancellation is checked between steps so that a
        // cancelled start stops before the next section.
        await InitializeSettingsAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        await InitializeModelsAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        await InitializeStudioAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        await InitializeNotesAsync(cancellationToken);
    }

    /// <summary>Stops capture and playback, releases the model and saves settings.</summary>
    public async Task ShutdownAsync()
    {
        // Repeated calls, such as window close and app exit, return at once after the first.
        if (_shuttingDown) return;
        _shuttingDown = true;
        // Commands are refreshed right after the flag is set, so every command gated by
        // CanMutateHistory or CanChangeModel is disabled before any teardown runs.
        RefreshCommandStates();
        await ShutdownNotesAsync();
        await ShutdownStudioAsync();
        await ShutdownSettingsAsync();
        // Unload failures of these two types are swallowed so that disposal and the final settings
        // save still happen.
        if (_transcriptionService is IModelRuntimeService runtime)
        {
            try { await runtime.UnloadAsync(); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
        }
        // Disposal runs after the unload so that the runtime is released last.
        if (_transcriptionService is IAsyncDisposable disposable) await disposable.DisposeAsync();
        // Settings are saved last so that changes made during the section shutdowns are kept. A
        // write error is shown in Settings.
        SaveSettings();
    }

    /// <summary>
    /// These section hooks are called by the constructor, InitializeAsync, ShutdownAsync and
    /// RefreshCommandStates. The Models ones are ConstructModels, InitializeModelsAsync and
    /// RefreshModelCommands.
    /// </summary>
    private partial void ConstructStudio();
    private partial void ConstructModels();
    private partial void ConstructNotes();
    private partial void ConstructSettings();
    private partial Task InitializeStudioAsync(CancellationToken cancellationToken);
    private partial Task InitializeModelsAsync(CancellationToken cancellationToken);
    private partial Task InitializeNotesAsync(CancellationToken cancellationToken);
    private partial Task InitializeSettingsAsync(CancellationToken cancellationToken);
    private partial Task ShutdownStudioAsync();
    private partial Task ShutdownNotesAsync();
    private partial Task ShutdownSettingsAsync();
    private partial void RefreshStudioCommands();
    private partial void RefreshModelCommands();
    private partial void RefreshNoteCommands();
    private partial void RefreshSettingsCommands();
}
