/*
 * Drives two main-window operations: loading or releasing the resident model, and deleting saved
 * notes or transcriptions. Both set a shared flag (IsBusy or _historyMutation) on entry and clear
 * it in a finally block. Both report results through OperationFeedback objects rather than
 * exceptions. Deletion runs in a fixed order: guard checks, confirmation, a re-check of active
 * work, the repository delete, generation counter increments, clearing selections, then reloading
 * the lists.
 */
using Selvedor.Models;
using Selvedor.Services;
using Whisper.net;
using System.Text.Json;

namespace Selvedor.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    public static readonly TimeSpan StartCueWaitLimit = TimeSpan.FromMilliseconds(600);

    public static readonly TimeSpan AppNoticeDuration = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Loads or releases the resident model. The visible status changes before the
    /// potentially long native call so the operation never looks hung.
    /// </summary>
    private async Task ChangeResidentModelAsync(
        bool load,
        CancellationToken cancellationToken = default)
    {
        // Only a service that implements IModelRuntimeService can preload or unload. Otherwise the
        // method returns without touching the status or the busy flag.
        if (_transcriptionService is not IModelRuntimeService runtime)
        {
            return;
        }

        // Clears any earlier error up front, so a stale message does not outlive a later success.
        RuntimeFeedback.Error = "";
        IsBusy = true;
        try
        {
            if (load)
            {
                // Inference options are updated before PreloadAsync receives SelectedModel.
                UpdateInferenceOptions();
                ModelMemoryStatus = "Loading model into memory…";
                await runtime.PreloadAsync(SelectedModel, cancellationToken);
            }
            else
            {
                ModelMemoryStatus = "Releasing model memory…";
                await runtime.UnloadAsync(cancellationToken);
            }
            // On success, the progress text is replaced by the state the runtime reports.
            ModelMemoryStatus = runtime.LoadedModelStatus;
        }
        catch (Exception ex) when (
            ex is IOException
            or InvalidOperationException or NotSupportedException
            or ArgumentException or EntryPointNotFoundException or UnauthorizedAccessException
            or DllNotFoundException or BadImageFormatException
            or JsonException or WhisperModelLoadException)
        {
            // In a multi-model cache, another resident model can still occupy memory even
            // when this action fails. Present that known state rather than only the verb.
            ModelMemoryStatus = runtime.LoadedModelStatus;
            // For example, a failed release reads "Could not release the model: " followed by the
            // exception message. Exceptions outside the filter propagate, but finally still clears
            // IsBusy.
            RuntimeFeedback.Error = $"Could not {(load ? "preload" : "release")} the model: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Models match when runtime and file name are equal and the local paths are equal ignoring
    /// case. Two null paths count as equal.
    /// </summary>
    private static bool IsSameModel(ModelOption other, ModelOption model)
    {
        return other.Runtime == model.Runtime
            && other.FileName == model.FileName
            && string.Equals(other.LocalPath, model.LocalPath, StringComparison.OrdinalIgnoreCase);
    }

    private async Task DeleteHistoryAsync(bool notes, bool all)
    {
        // Deletion is refused while history is locked, while a note navigation is pending, or
        // while the note has unsaved edits.
        if (!CanMutateHistory || _noteNavigationPending || (notes && HasUnsavedNoteChanges))
        {
            return;
        }
        var selectedId = notes ? SelectedNote?.Id : SelectedTranscript?.Id;
        // Deleting one item needs a selection, but deleting all items does not.
        if (!all && selectedId is null)
        {
            return;
        }
        var feedback = notes ? NotesFeedback : LibraryFeedback;
        feedback.Error = "";
        // Copied to a local so the null check and the call use the same delegate.
        var confirm = ConfirmHistoryDeletion;
        if (confirm is null)
        {
            feedback.Error = "Deletion requires confirmation in the main window.";
            return;
        }
        // Set before the confirmation dialog is awaited. The finally block clears it on every
        // exit, including when the user cancels.
        _historyMutation = true;
        RefreshHistoryCommands();
        try
        {
            var noun = notes ? "notes" : "transcriptions";
            var title = all
                ? $"Delete all {noun}?"
                : notes ? "Delete this note?" : "Delete this transcription?";
            var detail = all
                ? $"All saved {noun} will be permanently deleted, including items hidden by search or filters."
                : notes
                    ? $"The note \"{SelectedNote!.Title}\" will be permanently deleted."
                    : "This transcription will be permanently deleted.";
            detail += notes
                ? " Transcriptions are not affected."
                : " Notes are not affected. Stored recording audio will also be deleted.";
            if (!await confirm(title, detail))
            {
                return;
            }
            // Checked again after the awaited confirmation, because capture, testing or shutdown
            // may have begun while the dialog was open.
            if (IsCaptureActivity || IsStartingCapture || IsBusy
                || IsTestingMicrophone || _shuttingDown)
            {
                feedback.Error = "Finish active operations before deleting saved history.";
                return;
            }

            try
            {
                if (notes)
                {
                    if (all) await _repository.DeleteAllNotesAsync();
                    else await _repository.DeleteNoteAsync(selectedId!.Value);
                    // The counter is advanced before the selection is cleared and the notes are
                    // searched again with the applied query.
                    _noteQueryGeneration++;
                    if (all || SelectedNote?.Id == selectedId) SelectedNote = null;
                    if (all || _activeNote?.Id == selectedId) _activeNote = null;
                    await SearchNotesAsync(_appliedNoteSearch);
                }
                else
                {
                    // Playback stops before the delete, since the confirmation text says stored
                    // recording audio is removed too.
                    StopPlayback();
                    if (all) await _repository.DeleteAllTranscriptsAsync();
                    else await _repository.DeleteTranscriptAsync(selectedId!.Value);
                    _transcriptQueryGeneration++;
                    _recentQueryGeneration++;
                    if (all || LatestTranscript?.Id == selectedId) LatestTranscript = null;
                    if (all || SelectedTranscript?.Id == selectedId) SelectedTranscript = null;
                    await ReloadTranscriptsAsync();
                    await ReloadRecentsAsync();
                }
                feedback.Status = all
                    ? $"All {noun} deleted."
                    : notes ? "Note deleted." : "Transcription deleted.";
            }
            catch (Exception ex) when (NoteTranscriptionSession.IsSessionError(ex))
            {
                feedback.Error = $"Could not delete saved history: {ex.Message}";
            }
        }
        finally
        {
            _historyMutation = false;
            RefreshHistoryCommands();
        }
    }

    /// <summary>
    /// For the studio copy feedback, the entry is current only while it is still the latest
    /// transcript and no capture is active. Any other feedback compares against the selected
    /// transcript.
    /// </summary>
    private bool IsCurrentCopyFeedback(OperationFeedback feedback, TranscriptEntry entry)
        => ReferenceEquals(feedback, StudioCopyFeedback)
            ? LatestTranscript?.Id == entry.Id && !IsCaptureActivity
            : SelectedTranscript?.Id == entry.Id;
}
