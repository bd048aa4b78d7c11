using System.Collections.ObjectModel;
using System.Text;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selvedor.Models;
using Selvedor.Services;

namespace Selvedor.ViewModels;

/// <summary>
/// The note taker: new sessions from computer audio and the microphone (Pro), and saved notes:
/// list, search, edit, Timestamps switch, Markdown export. Deletion is DeleteHistoryAsync's.
/// </summary>
public partial class MainWindowViewModel
{
    public const string NoteTakingRequiresPro = "New note-taking sessions require Pro. Your saved notes stay readable and editable in Free.";

    /// <summary>The note chosen in the list; it can differ from the editor's note while the unsaved-changes prompt is open.</summary>
    [ObservableProperty] private NoteSession? _selectedNote;
    /// <summary>The note in the editor, as last loaded or saved.</summary>
    private NoteSession? _activeNote;
    /// <summary>The editor's content as of the last Timestamps switch: the saved note plus the edits made before it.</summary>
    private NoteContent _noteDraft = new("", NoteTimestamps.None);
    private bool _noteNavigationPending;
    private long _noteQueryGeneration;
    private string _appliedNoteSearch = "";
    private NoteTranscriptionSession? _noteSession;
    /// <summary>The running session's Stop, shared by the Stop command and shutdown.</summary>
    private Task<NoteSession>? _noteFinishing;
    /// <summary>Set while the view model itself moves the list selection, so no prompt is shown.</summary>
    private bool _selectingNote;
    private bool _savingNote;
    private bool _exportingNotes;

    /// <summary>The notes the last search listed; Export all saves exactly these.</summary>
    public ObservableCollection<NoteSession> Notes { get; } = [];

    /// <summary>The optional name of the next note-taking session.</summary>
    [ObservableProperty] private string _noteTitle = "";
    [ObservableProperty] private string _noteSearchText = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasUnsavedNoteChanges))] private string _noteEditTitle = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasUnsavedNoteChanges))] private string _noteEditText = "";
    /// <summary>Shows each line's [hh:mm:ss] marker in the editor; remembered in the settings.</summary>
    [ObservableProperty] private bool _showNoteTimestamps = true;

    /// <summary>Set by the main window: asks Save, Discard or Cancel for the note with this title.</summary>
    public Func<string, Task<NoteEditDecision>>? ConfirmNoteChanges { get; set; }

    /// <summary>Set by the main window: the export dialog and destination picker; null when cancelled.</summary>
    public Func<NoteExportRequest, Task<NoteExportPlan?>>? ChooseNoteExport { get; set; }

    /// <summary>False in Free, where the section explains that new sessions need Pro.</summary>
    public bool IsNoteTakingAvailable => _features.IsEnabled(ProFeature.NoteTaking);
    public bool IsNoteOpen => _activeNote is not null;
    public string NoteDetails => _activeNote is { } note ? $"{note.Summary} · {note.State}" : "";
    /// <summary>The session's own note is written by the session, and a note being saved waits for the save.</summary>
    public bool IsNoteReadOnly => _savingNote || (_noteSession is { } session && _activeNote?.Id == session.Note.Id);

    public bool HasUnsavedNoteChanges => _activeNote is { } note
        && (NoteEditTitle != note.Title || CurrentNoteContent() != new NoteContent(note.Text, note.Timestamps));

    public bool CanStartNoteTaking => !IsCaptureActivity && !IsStartingCapture && !IsBusy && !IsTestingMicrophone
        && !_shuttingDown && !_noteNavigationPending;
    public bool CanStopNoteTaking => IsNoteTaking && _noteFinishing is null;
    private bool CanSaveNote => HasUnsavedNoteChanges && !IsNoteReadOnly && !_noteNavigationPending;
    private bool CanExportNote => SelectedNote is not null && !_exportingNotes;
    private bool CanExportAllNotes => Notes.Count > 0 && !_exportingNotes;

    private partial void ConstructNotes()
    {
        _license.Changed += (_, _) => Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(IsNoteTakingAvailable)));
    }

    private partial async Task InitializeNotesAsync(CancellationToken cancellationToken)
    {
        ShowNoteTimestamps = _settings.NoteTimestamps;
        await SearchNotesAsync("");
    }

    /// <summary>A running session is finished so its text is saved; a failure there cannot stop the exit.</summary>
    private partial async Task ShutdownNotesAsync()
    {
        if (_noteSession is not { } session) return;
        try { await (_noteFinishing ??= session.StopAsync()); }
        catch (Exception ex) when (NoteTranscriptionSession.IsSessionError(ex)) { }
        _noteSession = null;
        IsNoteTaking = false;
    }

    private partial void RefreshNoteCommands()
    {
        OnPropertyChanged(nameof(CanStartNoteTaking));
        OnPropertyChanged(nameof(CanStopNoteTaking));
        OnPropertyChanged(nameof(IsNoteReadOnly));
        StartNoteTakingCommand.NotifyCanExecuteChanged();
        StopNoteTakingCommand.NotifyCanExecuteChanged();
        SaveNoteCommand.NotifyCanExecuteChanged();
        ExportNoteCommand.NotifyCanExecuteChanged();
        ExportAllNotesCommand.NotifyCanExecuteChanged();
    }

    // ----- Note taking -----

    /// <summary>
    /// Starts a session with the selected model, the chosen output device and microphone. Free
    /// says why it cannot; unsaved edits are settled first, because the editor then shows the new note.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartNoteTaking))]
    private async Task StartNoteTakingAsync()
    {
        NotesFeedback.Error = "";
        if (!_features.IsEnabled(ProFeature.NoteTaking))
        {
            NotesFeedback.Error = NoteTakingRequiresPro;
            return;
        }
        if (SelectedModel is not { IsDownloaded: true } model)
        {
            NotesFeedback.Error = "Choose an installed model in Models before starting note taking.";
            return;
        }
        if (!await ConfirmNoteNavigationAsync() || !CanStartNoteTaking) return;
        IsStartingCapture = true;
        // Playback is locked during note taking, so the speakers are not captured into the note.
        StopPlayback();
        try
        {
            var title = string.IsNullOrWhiteSpace(NoteTitle) ? $"Notes {DateTime.Now:g}" : NoteTitle.Trim();
            var session = await NoteTranscriptionSession.StartAsync(_repository, _audioCapture, _systemAudio,
                _transcriptionService, model, title, _settings.OutputDeviceId, _settings.InputDeviceNumber ?? 0);
            // Both arrive off the UI thread, and are dropped once this session is no longer the running one.
            session.NoteUpdated += (_, note) => Dispatcher.UIThread.Post(() =>
            {
                if (_noteSession == session && _activeNote?.Id == note.Id) OpenNote(note);
            });
            session.Failed += (_, error) => Dispatcher.UIThread.Post(() =>
            {
                if (_noteSession == session)
                    NotesFeedback.Error = $"Note taking ran into a problem: {error.Message} Stop to transcribe and save the audio captured so far.";
            });
            _noteSession = session;
            IsNoteTaking = true;
            NoteTitle = "";
            OpenNote(session.Note);
            await SearchNotesAsync(_appliedNoteSearch);
            NotesFeedback.Status = $"Taking notes in \"{session.Note.Title}\". The text is saved as the audio is transcribed.";
        }
        catch (Exception ex) when (NoteTranscriptionSession.IsSessionError(ex))
        {
            NotesFeedback.Error = $"Could not start note taking: {ex.Message}";
        }
        finally
        {
            IsStartingCapture = false;
        }
    }

    /// <summary>Finalises the session: the remaining audio is transcribed and the note marked finished.</summary>
    [RelayCommand(CanExecute = nameof(CanStopNoteTaking))]
    private async Task StopNoteTakingAsync()
    {
        if (_noteSession is not { } session || _noteFinishing is not null) return;
        NotesFeedback.Error = "";
        NotesFeedback.Status = "Finishing the note: transcribing the remaining audio…";
        _noteFinishing = session.StopAsync();
        RefreshNoteCommands();
        try
        {
            await _noteFinishing;
            NotesFeedback.Status = $"Note taking finished. \"{session.Note.Title}\" is saved.";
        }
        catch (Exception ex) when (NoteTranscriptionSession.IsSessionError(ex))
        {
            NotesFeedback.Status = "";
            NotesFeedback.Error = ex.Message;
        }
        finally
        {
            _noteSession = null;
            _noteFinishing = null;
            IsNoteTaking = false;
            // The session's transcriptions load the model when it is not resident.
            if (_transcriptionService is IModelRuntimeService runtime) ModelMemoryStatus = runtime.LoadedModelStatus;
        }
        await ReloadActiveNoteAsync();
        await SearchNotesAsync(_appliedNoteSearch);
    }

    // ----- Saved notes -----

    [RelayCommand]
    private Task SearchNotes() => SearchNotesAsync(NoteSearchText);

    /// <summary>
    /// Lists the notes matching the text (all when blank). Only the newest query applies, and the
    /// editor keeps its note and edits even when the search no longer lists it.
    /// </summary>
    private async Task SearchNotesAsync(string text)
    {
        var generation = ++_noteQueryGeneration;
        try
        {
            var notes = await _repository.SearchNotesAsync(string.IsNullOrWhiteSpace(text) ? null : text.Trim());
            if (generation != _noteQueryGeneration) return;
            _appliedNoteSearch = text;
            _selectingNote = true;
            try
            {
                Notes.Clear();
                foreach (var note in notes) Notes.Add(note);
                SelectedNote = Notes.FirstOrDefault(note => note.Id == _activeNote?.Id);
            }
            finally { _selectingNote = false; }
            RefreshNoteCommands();
        }
        catch (Exception ex) when (NoteTranscriptionSession.IsSessionError(ex))
        {
            if (generation == _noteQueryGeneration) NotesFeedback.Error = $"Could not load notes: {ex.Message}";
        }
    }

    /// <summary>Opens the chosen note; with unsaved edits the user is asked first.</summary>
    partial void OnSelectedNoteChanged(NoteSession? value)
    {
        ExportNoteCommand.NotifyCanExecuteChanged();
        DeleteNoteCommand.NotifyCanExecuteChanged();
        if (_selectingNote || value?.Id == _activeNote?.Id) return;
        if (!HasUnsavedNoteChanges) OpenNote(value);
        else _ = SwitchNoteAsync(value);
    }

    private async Task SwitchNoteAsync(NoteSession? target)
    {
        // Lets the list finish applying the click before the selection may be put back.
        await Task.Yield();
        if (await ConfirmNoteNavigationAsync())
        {
            // A save reloads the list, so the target is taken from it again.
            var note = target is null ? null : Notes.FirstOrDefault(item => item.Id == target.Id) ?? target;
            OpenNote(note);
            SelectNote(note);
        }
        else SelectNote(_activeNote);
    }

    private void SelectNote(NoteSession? note)
    {
        _selectingNote = true;
        try { SelectedNote = note is null ? null : Notes.FirstOrDefault(item => item.Id == note.Id); }
        finally { _selectingNote = false; }
    }

    /// <summary>Loads a note into the editor, dropping any edits.</summary>
    private void OpenNote(NoteSession? note)
    {
        _activeNote = note;
        _noteDraft = note is null ? new NoteContent("", NoteTimestamps.None) : new NoteContent(note.Text, note.Timestamps);
        NoteEditTitle = note?.Title ?? "";
        NoteEditText = note is null ? "" : NoteDocument.Format(note.Text, note.Timestamps, ShowNoteTimestamps);
        OnPropertyChanged(nameof(IsNoteOpen));
        OnPropertyChanged(nameof(NoteDetails));
        OnPropertyChanged(nameof(HasUnsavedNoteChanges));
        RefreshNoteCommands();
    }

    /// <summary>Reads the editor's note again, unless it has edits, which stay.</summary>
    private async Task ReloadActiveNoteAsync()
    {
        if (_activeNote is not { } note || HasUnsavedNoteChanges) return;
        try { OpenNote(await _repository.GetNoteAsync(note.Id)); }
        catch (Exception ex) when (NoteTranscriptionSession.IsSessionError(ex))
        {
            NotesFeedback.Error = $"Could not reload the note: {ex.Message}";
        }
    }

    /// <summary>The text and timestamps the editor holds now, whichever way the timestamps are shown.</summary>
    private NoteContent CurrentNoteContent() => NoteDocument.ApplyEdit(_noteDraft, NoteEditText, ShowNoteTimestamps);

    partial void OnNoteEditTitleChanged(string value) => SaveNoteCommand.NotifyCanExecuteChanged();
    partial void OnNoteEditTextChanged(string value) => SaveNoteCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// The edits so far become the draft, which is then shown the other way, so nothing typed is
    /// lost; while shown, edited or removed markers count as edits.
    /// </summary>
    partial void OnShowNoteTimestampsChanged(bool oldValue, bool newValue)
    {
        if (_settings.NoteTimestamps != newValue) UpdateSettings(settings => settings with { NoteTimestamps = newValue });
        _noteDraft = NoteDocument.ApplyEdit(_noteDraft, NoteEditText, oldValue);
        NoteEditText = NoteDocument.Format(_noteDraft.Text, _noteDraft.Timestamps, newValue);
    }

    [RelayCommand(CanExecute = nameof(CanSaveNote))]
    private Task SaveNoteAsync() => TrySaveNoteAsync();

    /// <summary>Saves the editor's title and text; a failed save keeps the draft and shows why.</summary>
    private async Task<bool> TrySaveNoteAsync()
    {
        if (_activeNote is not { } note) return true;
        var title = NoteEditTitle.Trim();
        if (title.Length == 0)
        {
            NotesFeedback.Error = "Enter a title before saving the note.";
            return false;
        }
        var content = CurrentNoteContent();
        NotesFeedback.Error = "";
        _savingNote = true;
        RefreshNoteCommands();
        try
        {
            var saved = await _repository.UpdateNoteAsync(note.Id, title, content.Text, content.Timestamps);
            _savingNote = false;
            OpenNote(saved);
            NotesFeedback.Status = "Note saved.";
        }
        catch (Exception ex) when (NoteTranscriptionSession.IsSessionError(ex))
        {
            NotesFeedback.Error = $"Could not save the note: {ex.Message} Your edits are kept.";
            return false;
        }
        finally
        {
            _savingNote = false;
            RefreshNoteCommands();
        }
        await SearchNotesAsync(_appliedNoteSearch);
        return true;
    }

    /// <summary>True when navigation may go ahead: no unsaved edits, or the user saved or discarded them.</summary>
    public async Task<bool> ConfirmNoteNavigationAsync()
    {
        if (_noteNavigationPending) return false;
        if (!HasUnsavedNoteChanges) return true;
        if (ConfirmNoteChanges is not { } confirm)
        {
            NotesFeedback.Error = "Save or discard the note's changes first.";
            return false;
        }
        _noteNavigationPending = true;
        RefreshNoteCommands();
        try
        {
            switch (await confirm(_activeNote!.Title))
            {
                case NoteEditDecision.Save:
                    return await TrySaveNoteAsync();
                case NoteEditDecision.Discard:
                    OpenNote(_activeNote);
                    return true;
                default:
                    return false;
            }
        }
        finally
        {
            _noteNavigationPending = false;
            RefreshNoteCommands();
        }
    }

    // ----- Export -----

    [RelayCommand(CanExecute = nameof(CanExportNote))]
    private Task ExportNoteAsync() => ExportNotesAsync(all: false);

    [RelayCommand(CanExecute = nameof(CanExportAllNotes))]
    private Task ExportAllNotesAsync() => ExportNotesAsync(all: true);

    /// <summary>
    /// Exports the selected note to the chosen file, or every listed note into the chosen folder,
    /// as Markdown. Existing files are never replaced: they are kept and reported.
    /// </summary>
    private async Task ExportNotesAsync(bool all)
    {
        NotesFeedback.Error = "";
        if (IsNoteTaking)
        {
            NotesFeedback.Error = "Finish note taking before exporting notes.";
            return;
        }
        if (HasUnsavedNoteChanges)
        {
            NotesFeedback.Error = "Save or discard the note's changes before exporting.";
            return;
        }
        List<NoteSession> notes = all ? [.. Notes] : SelectedNote is { } selected ? [selected] : [];
        if (notes.Count == 0) return;
        if (ChooseNoteExport is not { } choose)
        {
            NotesFeedback.Error = "Exporting needs the main window.";
            return;
        }
        var request = new NoteExportRequest(all, notes.Count, all ? "" : notes[0].Title,
            all ? "" : MarkdownFileName(notes[0].Title), ShowNoteTimestamps, notes.Any(note => note.HasTimestamps));
        _exportingNotes = true;
        RefreshNoteCommands();
        try
        {
            if (await choose(request) is not { } plan) return;
            var summary = await Task.Run(() => WriteNoteExport(notes, plan, all));
            NotesFeedback.Status = all
                ? $"Exported {summary.Exported} of {notes.Count} notes to {plan.DestinationPath}."
                : summary.Succeeded ? $"Exported the note to {plan.DestinationPath}." : "";
            if (!summary.Succeeded) NotesFeedback.Error = "Not exported: " + string.Join(" ", summary.Failures);
        }
        finally
        {
            _exportingNotes = false;
            RefreshNoteCommands();
        }
    }

    /// <summary>Writes each note with FileMode.CreateNew; within one folder, repeated titles get " (2)", " (3)"….</summary>
    private static NoteExportSummary WriteNoteExport(IReadOnlyList<NoteSession> notes, NoteExportPlan plan, bool all)
    {
        var failures = new List<string>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var exported = 0;
        foreach (var note in notes)
        {
            var path = plan.DestinationPath;
            if (all)
            {
                var name = MarkdownFileName(note.Title);
                for (var copy = 2; !names.Add(name); copy++) name = MarkdownFileName($"{note.Title} ({copy})");
                path = Path.Combine(plan.DestinationPath, name);
            }
            try
            {
                using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
                using var writer = new StreamWriter(file, new UTF8Encoding(false));
                writer.Write(ToMarkdown(note, plan.IncludeTimestamps));
                exported++;
            }
            catch (IOException) when (File.Exists(path))
            {
                failures.Add($"\"{Path.GetFileName(path)}\" already exists and was kept.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures.Add($"\"{note.Title}\": {ex.Message}");
            }
        }
        return new NoteExportSummary(exported, failures);
    }

    private static string ToMarkdown(NoteSession note, bool includeTimestamps)
    {
        var body = NoteDocument.Format(note.Text, note.Timestamps, includeTimestamps);
        return $"# {note.Title}\n\n{body}{(body.EndsWith('\n') ? "" : "\n")}";
    }

    /// <summary>
    /// The title with characters that any common file system refuses replaced by "_", so the file
    /// also opens on Windows; "Notes" when nothing is left.
    /// </summary>
    private static string MarkdownFileName(string title)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToHashSet();
        var name = new string(title.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        if (name.Length > 100) name = name[..100].TrimEnd();
        return (name.Length == 0 ? "Notes" : name) + ".md";
    }
}
