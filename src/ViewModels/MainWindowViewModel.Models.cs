/*
 * Manages speech models: the installed list, the Browse search of the Hugging Face hub with
 * paging, downloads with progress and cancel, confirmed deletion, and the choice of inference
 * device. The installed list read from HuggingFaceModelService is the reference for everything
 * else. Search cards are marked installed by matching repository, file and runtime, and the
 * selection is pointed at the fresh instance after each refresh. Using a model saves its path,
 * file and runtime to settings, lists devices for its runtime and preloads it. CanChangeModel
 * blocks this while capture or busy work runs. A device choice is saved to settings and passed to
 * the runtime's Options, and _listingDevices stops that save while the list is being rebuilt.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selvedor.Models;
using Selvedor.Services;

namespace Selvedor.ViewModels;

/// <summary>One entry of a Browse choice list, shown by its label.</summary>
public sealed record ModelChoice<T>(string Label, T Value)
{
    /// <summary>
    /// ToString returns Label, so a control that shows items by their string shows the label and
    /// not the record text.
    /// </summary>
    public override string ToString() => Label;
}

// Models screens (Installed, Browse) and Transcription settings (device, preload, release).
public partial class MainWindowViewModel
{
    /// <summary>
    /// This message is shared by every action that CanChangeModel blocks.
    /// </summary>
    private const string ModelChangesLocked = "Model changes are locked while recording, transcribing or note taking.";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedModelSummary))]
    private ModelOption? _selectedModel;

    public ObservableCollection<ModelOption> InstalledModels { get; } = [];
    public ObservableCollection<ModelOption> ModelSearchResults { get; } = [];
    /// <summary>Incomplete or unsupported folders in the models folder, one a line.</summary>
    [ObservableProperty] private string _installedModelProblems = "";

    [ObservableProperty] private string _modelSearchQuery = "";
    /// <summary>
    /// "Any engine" maps to null, meaning no filter. It is followed by one entry for each
    /// SpeechRuntime value, in enum order.
    /// </summary>
    public IReadOnlyList<ModelChoice<SpeechRuntime?>> ModelEngineChoices { get; } =
        [new("Any engine", null), .. Enum.GetValues<SpeechRuntime>().Select(runtime => new ModelChoice<SpeechRuntime?>(ModelOption.NameOf(runtime), runtime))];
    /// <summary>
    /// Values are two-letter language codes passed into the search request. Null means no language
    /// filter.
    /// </summary>
    public IReadOnlyList<ModelChoice<string?>> ModelLanguageChoices { get; } =
    [
        new("Any language", null), new("English", "en"), new("German", "de"), new("French", "fr"), new("Spanish", "es"),
        new("Italian", "it"), new("Portuguese", "pt"), new("Dutch", "nl"), new("Polish", "pl"), new("Russian", "ru"),
        new("Ukrainian", "uk"), new("Turkish", "tr"), new("Arabic", "ar"), new("Hindi", "hi"), new("Chinese", "zh"),
        new("Japanese", "ja"), new("Korean", "ko"),
    ];
    public IReadOnlyList<ModelChoice<ModelSearchSort>> ModelSortChoices { get; } =
        [new("Most downloaded", ModelSearchSort.Downloads), new("Most liked", ModelSearchSort.Likes), new("Recently updated", ModelSearchSort.Updated)];
    /// <summary>
    /// Limits are bytes built by shifts. 200L &lt;&lt; 20 is 209,715,200, 1L &lt;&lt; 30 is
    /// 1,073,741,824 and 4L &lt;&lt; 30 is 4,294,967,296. Null means no size limit.
    /// </summary>
    public IReadOnlyList<ModelChoice<long?>> ModelSizeChoices { get; } =
        [new("Any size", null), new("Up to 200 MB", 200L << 20), new("Up to 1 GB", 1L << 30), new("Up to 4 GB", 4L << 30)];
    [ObservableProperty] private ModelChoice<SpeechRuntime?>? _selectedModelEngine;
    [ObservableProperty] private ModelChoice<string?>? _selectedModelLanguage;
    [ObservableProperty] private ModelChoice<ModelSearchSort>? _selectedModelSort;
    [ObservableProperty] private ModelChoice<long?>? _selectedModelSize;

    /// <summary>
    /// Both flags notify MoreModelResultsCommand because CanShowMoreModels reads them. Without this
    /// the button would not turn on or off with them.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MoreModelResultsCommand))]
    private bool _isSearchingModels;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MoreModelResultsCommand))]
    private bool _hasMoreModelResults;
    /// <summary>
    /// The request of the last search is kept so that further pages reuse its filters even if the
    /// user changes the filters afterwards. _modelSearchNext is the continuation returned with the
    /// last page.
    /// </summary>
    private ModelSearchRequest? _modelSearchRequest;
    private ModelSearchContinuation? _modelSearchNext;

    [ObservableProperty] private bool _isDownloadingModel;
    /// <summary>0..100.</summary>
    [ObservableProperty] private double _modelDownloadProgress;
    [ObservableProperty] private string _modelDownloadText = "";
    /// <summary>
    /// This is non-null only while a download runs. CancelModelDownload cancels through it.
    /// </summary>
    private CancellationTokenSource? _downloadCancellation;

    /// <summary>Set by the main window: asks before a model's files are deleted, true to go ahead.</summary>
    public Func<string, string, Task<bool>>? ConfirmModelDeletion { get; set; }

    public ObservableCollection<InferenceDevice> InferenceDevices { get; } = [];
    [ObservableProperty] private InferenceDevice? _selectedInferenceDevice;
    /// <summary>
    /// This is true while the device list is being rebuilt, so that setting SelectedInferenceDevice
    /// does not save the choice or overwrite the status.
    /// </summary>
    private bool _listingDevices;
    [ObservableProperty] private string _gpuUsageText = "";

    /// <summary>Selection, device and memory changes wait while capture, transcription or a load runs.</summary>
    public bool CanChangeModel => !IsCaptureActivity && !IsStartingCapture && !IsBusy && !_shuttingDown;
    public bool IsInstalledModelsPage => ModelsPage == "Installed";
    public bool IsBrowseModelsPage => ModelsPage == "Browse";
    public bool HasInstalledModels => InstalledModels.Count > 0;
    /// <summary>
    /// The summary updates with SelectedModel through its NotifyPropertyChangedFor attribute.
    /// </summary>
    public string SelectedModelSummary => SelectedModel is { } model
        ? $"Selected: {model.FileName} · {model.RuntimeName}"
        : "No model selected. Choose Use model on an installed model.";

    partial void OnModelsPageChanged(string value)
    {
        OnPropertyChanged(nameof(IsInstalledModelsPage));
        OnPropertyChanged(nameof(IsBrowseModelsPage));
    }

    private partial void ConstructModels()
    {
        // The defaults are Any engine, Any language, Most downloaded and Any size. These are the
        // first entries of the lists above.
        SelectedModelEngine = ModelEngineChoices[0];
        SelectedModelLanguage = ModelLanguageChoices[0];
        SelectedModelSort = ModelSortChoices[0];
        SelectedModelSize = ModelSizeChoices[0];
    }

    /// <summary>The installed list and the saved selection, without any network request or preload.</summary>
    private partial async Task InitializeModelsAsync(CancellationToken cancellationToken)
    {
        RefreshInstalledModels();
        // The pattern restores a selection only when path, file and runtime are all saved. If any
        // is missing, no model is selected and no error is shown.
        if (_settings is { SelectedModelPath: { } path, SelectedModelFile: { } file, SelectedModelRuntime: { } runtime })
        {
            // A match needs the same runtime and file name and a path that is equal ignoring case.
            SelectedModel = InstalledModels.FirstOrDefault(model => model.Runtime == runtime && model.FileName == file
                && string.Equals(model.LocalPath, path, StringComparison.OrdinalIgnoreCase));
            if (SelectedModel is null)
                ModelsFeedback.Error = $"The saved model {file} is no longer installed. Choose one in Installed.";
        }
        // The saved device options reach the runtime before any preload could use them.
        UpdateInferenceOptions();
        // Devices are listed after the selection is restored because the list depends on the
        // selected model's runtime.
        await LoadInferenceDevicesAsync(cancellationToken);
        // The GPU reading is started without waiting, so startup does not wait on telemetry. The
        // expected failures are caught inside.
        _ = RefreshGpuUsageAsync();
    }

    private partial void RefreshModelCommands()
    {
        OnPropertyChanged(nameof(CanChangeModel));
        PreloadModelCommand.NotifyCanExecuteChanged();
        ReleaseModelMemoryCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Hands the saved device choice to the runtime; the next load uses it.</summary>
    private void UpdateInferenceOptions()
    {
        // Only runtimes that implement IModelRuntimeService receive device options. For any other
        // service the choice is saved but not applied.
        if (_transcriptionService is IModelRuntimeService runtime) runtime.Options = _settings.Inference;
    }

    // ----- Installed -----

    [RelayCommand]
    private void RefreshInstalledModels()
    {
        IReadOnlyList<ModelOption> models;
        IReadOnlyList<string> problems;
        // On a read failure the previous list, selection and card marks stay as they were.
        try { models = _modelService.GetInstalledModels(out problems); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ModelsFeedback.Error = $"Could not read the models folder: {ex.Message}";
            return;
        }
        InstalledModels.Clear();
        foreach (var model in models) InstalledModels.Add(model);
        InstalledModelProblems = string.Join(Environment.NewLine, problems);
        OnPropertyChanged(nameof(HasInstalledModels));
        // SelectedModel is pointed at the fresh list item for the same model so that the selection
        // matches a visible entry. If the model is gone, the old instance stays selected.
        if (SelectedModel is { } selected && InstalledModels.FirstOrDefault(model => IsSameModel(model, selected)) is { } current)
            SelectedModel = current;
        // Cards already shown are re-marked, so a card flips to installed right after its download
        // finishes.
        foreach (var result in ModelSearchResults) MarkInstalled(result);
    }

    /// <summary>A catalogue card shows installed exactly when the same model is in the installed list.</summary>
    private void MarkInstalled(ModelOption result)
    {
        // Matching ignores LocalPath and uses repository, file name and runtime, because a search
        // card has no path until it is matched.
        var installed = InstalledModels.FirstOrDefault(model => model.RepositoryId == result.RepositoryId
            && model.FileName == result.FileName && model.Runtime == result.Runtime);
        // A card with no matching installed model gets no path and shows as not downloaded.
        result.LocalPath = installed?.LocalPath;
        result.IsDownloaded = installed is not null;
    }

    /// <summary>Selects an installed model, saves the choice and preloads it.</summary>
    private async Task UseModelAsync(ModelOption model)
    {
        ModelsFeedback.Error = "";
        if (!CanChangeModel)
        {
            ModelsFeedback.Error = ModelChangesLocked;
            return;
        }
        // The passed model may be a search card, so the installed instance is looked up and used
        // from here on.
        var installed = InstalledModels.FirstOrDefault(candidate => IsSameModel(candidate, model));
        if (installed is null)
        {
            ModelsFeedback.Error = $"{model.FileName} is not a complete local installation.";
            return;
        }
        SelectedModel = installed;
        // The choice is saved before the preload, so it persists even if the preload then fails.
        UpdateSettings(settings => settings with
        {
            SelectedModelPath = installed.LocalPath,
            SelectedModelFile = installed.FileName,
            SelectedModelRuntime = installed.Runtime,
        });
        // Devices are listed again because the new model's runtime may offer different ones.
        await LoadInferenceDevicesAsync();
        await ChangeResidentModelAsync(true);
        // Runtime errors are copied into the Models feedback so that they appear on the page where
        // Use model was chosen.
        if (RuntimeFeedback.HasError) ModelsFeedback.Error = RuntimeFeedback.Error;
        else ModelsFeedback.Status = $"Using {installed.FileName}.";
    }

    /// <summary>Download on a catalogue card; on an installed one the same button is Use model.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task DownloadModelAsync(ModelOption? model)
    {
        if (model is null) return;
        // Concurrent runs are allowed so that Use model on an installed card still works during a
        // download. The IsDownloadingModel check below still limits downloads to one at a time.
        if (model.IsDownloaded)
        {
            await UseModelAsync(model);
            return;
        }
        if (IsDownloadingModel)
        {
            ModelsFeedback.Error = "Another download is running. Wait for it or cancel it first.";
            return;
        }
        ModelsFeedback.Error = "";
        ModelsFeedback.Status = "";
        // A new cancellation source is created for each download and stored where
        // CancelModelDownload can reach it.
        var cancellation = _downloadCancellation = new CancellationTokenSource();
        ModelDownloadProgress = 0;
        ModelDownloadText = $"Downloading {model.FileName} ({ModelOption.FormatBytes(model.SizeBytes)})";
        IsDownloadingModel = true;
        try
        {
            // The service reports a fraction that is scaled to percent. For example, 0.37 becomes
            // 37.
            await _modelService.DownloadAsync(model, new Progress<double>(value => ModelDownloadProgress = value * 100), cancellation.Token);
            RefreshInstalledModels();
            ModelsFeedback.Status = $"{model.FileName} is installed. Choose Use model to select it.";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // This branch runs only when this download's own source was cancelled, which is a user
            // cancel.
            ModelsFeedback.Status = $"Download of {model.FileName} cancelled; nothing was installed.";
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or OperationCanceledException)
        {
            // An OperationCanceledException that reaches this branch did not come from the user's
            // cancel. It is reported as the hub no longer answering.
            ModelsFeedback.Error = $"Could not download {model.FileName}: {(ex is OperationCanceledException ? "the hub stopped answering." : ex.Message)}";
        }
        finally
        {
            // The state is cleared after every outcome. The field is cleared before the source is
            // disposed, so a later cancel click finds nothing to cancel.
            IsDownloadingModel = false;
            _downloadCancellation = null;
            cancellation.Dispose();
        }
    }

    [RelayCommand]
    private void CancelModelDownload() => _downloadCancellation?.Cancel();

    /// <summary>Deletes an installed model after confirmation; the model in use is kept while capture runs.</summary>
    [RelayCommand]
    private async Task DeleteModelAsync(ModelOption? model)
    {
        if (model is null) return;
        ModelsFeedback.Error = "";
        var installed = InstalledModels.FirstOrDefault(candidate => IsSameModel(candidate, model));
        if (installed is null)
        {
            ModelsFeedback.Error = $"{model.FileName} is not installed.";
            return;
        }
        // The local function is evaluated again at each check because SelectedModel can change
        // while the dialog is open.
        bool InUse() => SelectedModel is { } selected && IsSameModel(selected, installed);
        if (InUse() && !CanChangeModel)
        {
            ModelsFeedback.Error = "This model is in use. " + ModelChangesLocked;
            return;
        }
        // Without a confirmation delegate, nothing is deleted.
        if (ConfirmModelDeletion is not { } confirm)
        {
            ModelsFeedback.Error = "Deletion requires confirmation in the main window.";
            return;
        }
        if (!await confirm("Delete this model?",
                $"{installed.FileName} ({installed.RepositoryId}, {ModelOption.FormatBytes(installed.SizeBytes)}) will be removed from this computer. You can download it again from Browse."))
            return;
        // Checked again: a recording may have started while the dialog was open.
        if (InUse() && !CanChangeModel)
        {
            ModelsFeedback.Error = "This model is in use. " + ModelChangesLocked;
            return;
        }
        // An in-use model is released from memory, deselected and cleared from settings before its
        // files are removed.
        if (InUse())
        {
            await ChangeResidentModelAsync(false);
            SelectedModel = null;
            UpdateSettings(settings => settings with { SelectedModelPath = null, SelectedModelFile = null, SelectedModelRuntime = null });
        }
        // After a failed delete the list is still refreshed, and the success status is set only
        // when no error was recorded.
        try { _modelService.DeleteModel(installed); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ModelsFeedback.Error = $"Could not delete {installed.FileName}: {ex.Message}";
        }
        RefreshInstalledModels();
        if (!ModelsFeedback.HasError) ModelsFeedback.Status = $"{installed.FileName} deleted.";
    }

    // ----- Browse -----

    /// <summary>Runs only on Enter or Search, never while typing or choosing filters.</summary>
    [RelayCommand]
    private async Task SearchModelsAsync()
    {
        // The current filters are captured into the request. A missing sort falls back to
        // Downloads.
        _modelSearchRequest = new ModelSearchRequest(ModelSearchQuery, SelectedModelEngine?.Value, SelectedModelLanguage?.Value,
            SelectedModelSort?.Value ?? ModelSearchSort.Downloads, SelectedModelSize?.Value);
        // Results and paging state are reset so that the first page starts a fresh list.
        ModelSearchResults.Clear();
        _modelSearchNext = null;
        HasMoreModelResults = false;
        await ReadModelPageAsync(_modelSearchRequest, null);
        // When no error occurred, this replaces the status from ReadModelPageAsync and uses the
        // no-results wording when the list is empty.
        if (!ModelsFeedback.HasError)
            ModelsFeedback.Status = ModelSearchResults.Count == 0 ? "No compatible models found." : $"{ModelSearchResults.Count} compatible models found.";
    }

    [RelayCommand(CanExecute = nameof(CanShowMoreModels))]
    private async Task MoreModelResultsAsync()
    {
        // This does nothing without an earlier search or when the last page returned no
        // continuation.
        if (_modelSearchRequest is { } request && _modelSearchNext is { } next) await ReadModelPageAsync(request, next);
    }

    private bool CanShowMoreModels() => HasMoreModelResults && !IsSearchingModels;

    private async Task ReadModelPageAsync(ModelSearchRequest request, ModelSearchContinuation? continuation)
    {
        ModelsFeedback.Error = "";
        ModelsFeedback.Status = "Searching Hugging Face…";
        IsSearchingModels = true;
        try
        {
            // A null continuation starts a new search, and otherwise the next page of the kept
            // request is fetched.
            var page = continuation is null
                ? await _modelService.SearchAsync(request)
                : await _modelService.ContinueSearchAsync(request, continuation);
            foreach (var model in page.Models)
            {
                // Each result is marked against the installed list before it is shown.
                MarkInstalled(model);
                ModelSearchResults.Add(model);
            }
            // Pages are appended, so the count covers every page loaded so far. For example, 20
            // results plus 20 more reads 40.
            _modelSearchNext = page.Next;
            HasMoreModelResults = page.HasMore;
            ModelsFeedback.Status = $"{ModelSearchResults.Count} compatible models found.";
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or IOException or InvalidOperationException or OperationCanceledException)
        {
            ModelsFeedback.Status = "";
            // An OperationCanceledException here is reported as the hub no longer answering,
            // because no user cancel exists for searches.
            ModelsFeedback.Error = $"Could not search Hugging Face: {(ex is OperationCanceledException ? "the hub stopped answering." : ex.Message)}";
        }
        finally
        {
            // Clearing this flag re-enables More results when HasMoreModelResults is set.
            IsSearchingModels = false;
        }
    }

    // ----- Transcription settings -----

    partial void OnSelectedInferenceDeviceChanged(InferenceDevice? value)
    {
        // Null and changes made while the list is being rebuilt are ignored, so loading devices
        // never saves a device choice.
        if (value is null || _listingDevices) return;
        RuntimeFeedback.Error = "";
        // The choice is saved and then passed to the runtime. An already loaded model keeps its
        // device until the next preload or transcription.
        UpdateSettings(settings => settings with { Inference = value.Options });
        UpdateInferenceOptions();
        RuntimeFeedback.Status = $"{value.Name} is used from the next preload or transcription.";
    }

    /// <summary>Lists the devices the selected model's runtime can use; a saved device that is missing is reported, not replaced.</summary>
    private async Task LoadInferenceDevicesAsync(CancellationToken cancellationToken = default)
    {
        // With no model selected, devices are listed for WhisperCpp.
        var runtime = SelectedModel?.Runtime ?? SpeechRuntime.WhisperCpp;
        IReadOnlyList<InferenceDevice> devices;
        try { devices = await _inferenceDevices.GetDevicesAsync(runtime, cancellationToken); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or NotSupportedException or DllNotFoundException or EntryPointNotFoundException)
        {
            RuntimeFeedback.Error = $"Could not list devices: {ex.Message}";
            // A listing failure leaves an empty list while the error stays visible.
            devices = [];
        }
        _listingDevices = true;
        try
        {
            InferenceDevices.Clear();
            foreach (var device in devices) InferenceDevices.Add(device);
            // The saved device is found by equal Options. With no match the selection is null.
            SelectedInferenceDevice = devices.FirstOrDefault(device => device.Options == _settings.Inference);
        }
        finally { _listingDevices = false; }
        // A missing saved device is reported only when other devices exist, and the saved setting
        // is left unchanged. An empty list adds no message of its own.
        if (SelectedInferenceDevice is null && devices.Count > 0)
            RuntimeFeedback.Error = $"The saved device ({_settings.Inference}) is not available for {ModelOption.NameOf(runtime)}. Choose a device; Selvedor does not switch to CPU by itself.";
    }

    [RelayCommand(CanExecute = nameof(CanChangeModel))]
    private async Task PreloadModelAsync()
    {
        if (SelectedModel is null)
        {
            RuntimeFeedback.Error = "Choose an installed model first (Models > Installed > Use model).";
            return;
        }
        // This preloads the selected model onto the saved device.
        await ChangeResidentModelAsync(true);
        // GPU usage is read again after the load so that the display reflects the new model.
        _ = RefreshGpuUsageAsync();
    }

    [RelayCommand(CanExecute = nameof(CanChangeModel))]
    private Task ReleaseModelMemoryAsync() => ChangeResidentModelAsync(false);

    [RelayCommand]
    private async Task RefreshGpuUsageAsync()
    {
        // The runtime's inference process is measured when it exposes one, and otherwise this
        // process is measured.
        var processId = _transcriptionService is IModelRuntimeService runtime ? runtime.InferenceProcessId : Environment.ProcessId;
        // Telemetry failures of these types are shown in the text instead of being thrown.
        try { GpuUsageText = (await _gpuTelemetry.GetUsageAsync(processId)).Display; }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or InvalidOperationException or PlatformNotSupportedException)
        {
            GpuUsageText = $"GPU utilization unavailable · {ex.Message}";
        }
    }
}
