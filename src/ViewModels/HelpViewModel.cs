/*
 * Holds the built-in Help content and lets a search box narrow it to matching topics while keeping
 * one topic selected. The static topic list is shared by every instance. Each instance starts with
 * all topics listed and one topic chosen from the section it was opened from. Changing SearchText
 * is the only thing that rebuilds FilteredTopics. That same setter then repairs SelectedTopic,
 * raises change notifications for the derived HasResults and ResultsSummary, and refreshes whether
 * ClearSearchCommand can run.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Selvedor.Models;

namespace Selvedor.ViewModels;

/// <summary>
/// Owns Help search and topic selection.
/// </summary>
public sealed class HelpViewModel : ViewModelBase
{
    /// <summary>
    /// Fixed, in-memory catalog of 11 topics, in the order the list shows them. Each topic has an
    /// id, a title, a summary, its steps and a space-separated keyword string. Keywords are never
    /// displayed here but are included in search, so they can make a topic match words that its
    /// visible text lacks. Steps given a HelpTarget and a label act as navigation links, and steps
    /// without them are plain text. Ids must stay unique and must include every id the constructor
    /// maps to, because the constructor looks them up with Single.
    /// </summary>
    public static IReadOnlyList<HelpTopic> AllTopics { get; } = new ReadOnlyCollection<HelpTopic>(
    [
        new HelpTopic(
            "getting-started",
            "Get started",
            "Make your first private transcript in three steps. Help works offline; these buttons only navigate, never start recording or download anything.",
            [
                new HelpStep(
                    "1. Choose a speech model",
                    "Open Models, choose Browse, search for whisper, and download a compatible model. In Installed, choose Use model. Internet is needed for search and download, not for using a complete local model.",
                    HelpTarget.BrowseModels,
                    "Browse models"),
                new HelpStep(
                    "2. Check your microphone",
                    "Select an input device in Settings > Audio. Test microphone shows its level; Record sample lets you record up to 10 seconds and replay it privately. Stop the test before recording.",
                    HelpTarget.AudioSettings,
                    "Check audio settings"),
                new HelpStep(
                    "3. Record and finish",
                    "In Studio, press Record, speak, then finish recording. Wait for final transcription before copying the saved result. Your audio and transcript are kept in the local Library.",
                    HelpTarget.Studio,
                    "Open Studio"),
                new HelpStep(
                    "Find help with the keyboard",
                    "Press F1 in the main window to open Help. Here, Ctrl+F focuses search, arrow keys choose a topic, Tab and Shift+Tab move between controls, and Escape closes the dialog. F1 remains available for assignment while recording a global shortcut.")
            ],
            "quick start first run setup keyboard navigation"),
        new HelpTopic(
            "recording",
            "Record and transcribe",
            "Studio owns the current recording and its latest saved transcript.",
            [
                new HelpStep(
                    "Start with a ready model",
                    "Choose an installed model before recording. Keep the microphone and model settings unchanged during capture and final transcription.",
                    HelpTarget.InstalledModels,
                    "Choose an installed model"),
                new HelpStep(
                    "Understand live previews",
                    "Live previews are a Pro feature. Enable them before recording in Studio or Transcription settings. Preview text is revisable; finishing produces the final saved result.",
                    HelpTarget.TranscriptionSettings,
                    "Open transcription settings"),
                new HelpStep(
                    "Finish, then reuse the result",
                    "Stop recording and wait for transcription. Studio Copy uses Studio's latest saved result, independently of the Library selection. A failed transcription reports an error rather than silently returning empty success.",
                    HelpTarget.Studio,
                    "Open Studio")
            ],
            "speech dictation record stop finish copy preview"),
        new HelpTopic(
            "library",
            "Find and reuse transcripts",
            "The Library stores microphone recordings and transcripts locally, separately from note-taking sessions.",
            [
                new HelpStep(
                    "Search saved recordings",
                    "Enter text and optionally choose status, From date, and Through date, then press Search. Dates include the whole selected local day. Clear removes all filters.",
                    HelpTarget.Library,
                    "Open Library"),
                new HelpStep(
                    "Read, copy, and play",
                    "Select a recording to read its full transcript. Copy copies that saved text. Play/Pause preserves playback position; Stop resets it. Selecting another recording stops the previous playback."),
                new HelpStep(
                    "Delete deliberately",
                    "Individual deletion and Delete all require confirmation. Delete all includes recordings hidden by filters and removes their stored audio, but does not delete notes.")
            ],
            "history recordings search date filter playback"),
        new HelpTopic(
            "models",
            "Choose and manage models",
            "Downloaded files and a model loaded into memory are different states. Installed opens without a network request.",
            [
                new HelpStep(
                    "Use an installed model",
                    "Select a complete local installation and choose Use model to select and preload it. Unsupported, incomplete, or missing files produce an error.",
                    HelpTarget.InstalledModels,
                    "Open installed models"),
                new HelpStep(
                    "Search the public catalog",
                    "Browse searches Hugging Face only after Enter or Search. Use engine, language, sort, and additional filters. Public models do not require a Hugging Face token. Model licenses are separate from your Selvedor license.",
                    HelpTarget.BrowseModels,
                    "Browse models"),
                new HelpStep(
                    "Choose CPU or GPU",
                    "Settings > Transcription controls placement, named runtime devices, Preload model, and Release memory. GPU failures are reported; Selvedor does not silently switch to CPU. The optional Transformers runtime needs its separate Python setup.",
                    HelpTarget.TranscriptionSettings,
                    "Open runtime settings")
            ],
            "GGML whisper.cpp ONNX Sherpa GGUF llama.cpp SafeTensors Transformers CUDA Vulkan GPU download preload"),
        new HelpTopic(
            "notes",
            "Take notes from computer audio",
            "New note-taking sessions require Pro. Existing saved notes remain readable in Free. Notes are verbatim transcripts, not summaries or speaker diarization.",
            [
                new HelpStep(
                    "Get consent and choose audio",
                    "Obtain participants' consent before recording. Note taker captures the selected computer output and microphone. Use headphones to avoid capturing playback twice. Check both devices in Settings > Audio.",
                    HelpTarget.AudioSettings,
                    "Choose audio devices"),
                new HelpStep(
                    "Start and finish a session",
                    "Choose an installed model, optionally name the session, and press Start note taking. Saved text updates during capture. Stop to finalize remaining audio. Microphone recording, playback, and model changes are locked during note taking.",
                    HelpTarget.Notes,
                    "Open Note taker"),
                new HelpStep(
                    "Edit saved notes safely",
                    "Edit a saved note's title and text, then Save. Leaving an edited note prompts Save, Discard, or Cancel. A failed save keeps the draft. Opening Help or About alone does not discard it."),
                new HelpStep(
                    "Show or hide timestamps",
                    "Each live line records the time elapsed since the session started, shown as [00:01:23]. Use the Timestamps switch above the note to show or hide them; your choice is remembered. Unsaved edits are kept when you switch. While shown, you can change or remove a line's marker before saving."),
                new HelpStep(
                    "Export notes as Markdown",
                    "Export saves the selected note as a Markdown (.md) file. Export all saves each note currently listed by your search into a folder you choose, one file per note, without replacing existing files. Before choosing the destination, decide whether to include timestamps. Save or discard edits and finish note taking before exporting.",
                    HelpTarget.Notes,
                    "Open Note taker"),
                new HelpStep(
                    "Recover from an interrupted session",
                    "Saved text remains after a crash. Temporary audio is removed after successful finalization. If final transcription fails, the error shows the remaining WAV path for manual recovery.")
            ],
            "meeting system sound loopback consent session unsaved draft recovery timestamp time export markdown md file folder"),
        new HelpTopic(
            "audio",
            "Check microphones and sound",
            "Audio settings provide explicit device selection and private sound checks.",
            [
                new HelpStep(
                    "Check input and output devices",
                    "Choose your microphone and, for note taking, the computer output device. If a saved device is missing, reconnect it or explicitly select another; Selvedor does not silently replace it.",
                    HelpTarget.AudioSettings,
                    "Open audio settings"),
                new HelpStep(
                    "Record a private test sample",
                    "Start Test microphone, then Record sample. Finish early or wait for the 10-second limit. Replay, pause, stop, or discard the sample. It stays in memory, never enters history, and is cleared by a new microphone test or exit."),
                new HelpStep(
                    "If the microphone is silent",
                    "Check Windows microphone permissions, mute switches, input volume, and the selected device. Finish microphone testing before starting a Studio recording."),
                new HelpStep(
                    "Adjust feedback",
                    "Recording sounds can be turned off in Audio. General > Reduce motion replaces animated activity with static feedback.",
                    HelpTarget.GeneralSettings,
                    "Open general settings")
            ],
            "microphone permission muted volume sound sample chime test"),
        new HelpTopic(
            "shortcuts",
            "Use global shortcuts",
            "Pro shortcuts let you record from another application. They are separate from Help's in-window keyboard controls.",
            [
                new HelpStep(
                    "Record your preferred shortcut",
                    "In Settings > Shortcuts, enable global shortcuts and record a key combination. Follow the displayed capture instructions; Escape cancels capture. Your chosen key and mode are shown in the app.",
                    HelpTarget.ShortcutSettings,
                    "Configure shortcuts"),
                new HelpStep(
                    "Choose how recording starts",
                    "Hold to record records while the shortcut is held. Double-tap to start uses two presses to start and a later press to finish. Test your choice in a safe text field before using it in other applications."),
                new HelpStep(
                    "If a shortcut does not work",
                    "Confirm Pro is active and shortcuts are enabled. Check for conflicts with other software, and choose another combination. Changing a shortcut never enables automatic text insertion by itself.")
            ],
            "hotkey keyboard F1 key combination hold double tap"),
        new HelpTopic(
            "output",
            "Copy and insert text",
            "Manual copying is available in Free. Automatic insertion into another application requires Pro.",
            [
                new HelpStep(
                    "Choose output behavior",
                    "Settings > Output controls copying after transcription and automatic text insertion. Check the intended destination before recording; inserted text is sent to the captured target application.",
                    HelpTarget.OutputSettings,
                    "Open output settings"),
                new HelpStep(
                    "Use the final transcript",
                    "Live previews are not automatically copied or inserted. Wait for final transcription, then use Studio Copy or copy a selected Library recording."),
                new HelpStep(
                    "Check the destination",
                    "If insertion is blocked by another application or its permissions, use Copy and paste manually. Selvedor reports output errors rather than pretending text was inserted.")
            ],
            "clipboard paste insert automatic destination text"),
        new HelpTopic(
            "licensing",
            "Free, Pro, and your license",
            "Pro is a one-time EUR 8.99 purchase including VAT, for two active devices and one year of updates. Eligible versions remain usable offline indefinitely.",
            [
                new HelpStep(
                    "Know what is included",
                    "Free includes microphone recording, local transcription, models, history, playback, copying, and existing notes. Pro adds new computer-audio note sessions, live previews, global shortcuts, and automatic text insertion."),
                new HelpStep(
                    "Activate a purchased key",
                    "Open Settings > License, enter the key from your purchase, and activate this device. Activation needs internet and a licensing-configured build.",
                    HelpTarget.LicenseSettings,
                    "Open license settings"),
                new HelpStep(
                    "Move a device seat",
                    "Deactivate this device online before activating another when both seats are in use. Deactivation removes Pro on this device, not your saved recordings or notes."),
                new HelpStep(
                    "Understand updates and offline use",
                    "The license covers versions released within your one-year update entitlement. Startup may refresh the license online; a network failure does not remove eligible offline access. Confirmed refunds or disputes revoke Pro when the app learns of them. Full refunds can be requested within 14 days at support@dictation.example.")
            ],
            "payment purchase Lemon Squeezy activation key two devices seats updates refund"),
        new HelpTopic(
            "privacy",
            "Privacy and local data",
            "Speech recognition runs locally with installed models. Help itself never contacts a server.",
            [
                new HelpStep(
                    "Know what is saved",
                    "Microphone WAV recordings, transcripts, and notes are stored in the local SQLite database under %LOCALAPPDATA%\\Selvedor. Microphone test samples stay in memory. Note-taking audio is temporary until successful finalization.",
                    HelpTarget.PrivacySettings,
                    "Open privacy settings"),
                new HelpStep(
                    "Understand online activity",
                    "Model discovery and downloads contact Hugging Face and runtime distribution hosts. Pro activation, deactivation, and license refresh contact the licensing service. Audio and transcripts are not sent for license checks."),
                new HelpStep(
                    "Share support information deliberately",
                    "About can copy only the app version, build release date, edition, operating system, process architecture, and .NET runtime. It does not copy audio, transcripts, keys, device identifiers, or local paths. Website and support links open only when you choose them.")
            ],
            "offline data storage database security support information"),
        new HelpTopic(
            "troubleshooting",
            "Troubleshoot common problems",
            "Start with the error shown next to the operation that failed. Help navigation does not retry an operation or change your settings.",
            [
                new HelpStep(
                    "No model or slow transcription",
                    "Verify a compatible model is installed and selected. Try a smaller model if memory is limited. A large model may take longer than real time. Release memory when you no longer need the resident model.",
                    HelpTarget.InstalledModels,
                    "Check installed models"),
                new HelpStep(
                    "GPU or runtime errors",
                    "Check the selected runtime device, available memory, drivers, and optional Python setup. To use CPU, select it explicitly. Selvedor will not silently fall back from GPU.",
                    HelpTarget.TranscriptionSettings,
                    "Check transcription settings"),
                new HelpStep(
                    "No computer audio in notes",
                    "Check the note-taking output device and play audio through that output. Protected content, exclusive-mode streams, and playback on another output may not be captured.",
                    HelpTarget.AudioSettings,
                    "Check audio settings"),
                new HelpStep(
                    "Activation or seat limit errors",
                    "Check your connection and key. If both device seats are occupied, deactivate one first. For an inaccessible old device or a purchase problem, contact support@dictation.example. Never include your key in a public report.",
                    HelpTarget.LicenseSettings,
                    "Check license settings")
            ],
            "error failed failure cannot trouble diagnose support")
    ]);

    /// <summary>
    /// Backing field for SelectedTopic. It is written directly by the constructor and otherwise
    /// only through the property setter, so HasSelectedTopic notifications follow changes made
    /// after construction.
    /// </summary>
    private HelpTopic? _selectedTopic;

    /// <summary>Initializes a Help search and selects a topic matching a navigation section.</summary>
    public HelpViewModel(string? section = null)
    {
        // Maps the caller's navigation section to a topic id by exact, case-sensitive match. A
        // null, unknown or differently cased section falls through to the getting-started topic.
        // For example, "Note taker" opens "notes", "notes" opens "getting-started", and "Settings"
        // opens the audio topic.
        var topicId = section switch
        {
            "Library" => "library",
            "Models" => "models",
            "Note taker" => "notes",
            "Settings" => "audio",
            _ => "getting-started"
        };
        // Single throws if no topic or more than one topic has this id, so renaming or duplicating
        // a topic id breaks construction. Writing the field directly raises no notification, which
        // is fine because no view is bound yet. The chosen topic is always listed at this point,
        // since FilteredTopics starts as the full list.
        _selectedTopic = AllTopics.Single(topic => topic.Id == topicId);
        // Clearing goes through the SearchText setter, so the full refilter and reselection run as
        // they do for typed input. The command is enabled only while the search text is neither
        // null nor empty.
        ClearSearchCommand = new RelayCommand(() => SearchText = "", () => !string.IsNullOrEmpty(SearchText));
    }

    /// <summary>
    /// Starts empty, matching the unfiltered initial FilteredTopics. The two therefore agree before
    /// any search is made.
    /// </summary>
    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set
        {
            // SetProperty returns false when the value is unchanged, so repeating the same text
            // skips filtering and keeps the current selection untouched.
            if (!SetProperty(ref _searchText, value)) return;

            // Captured before FilteredTopics changes, so the user's topic can be kept whenever it
            // still matches.
            var previousSelection = SelectedTopic;
            // A null separator array makes Split break on any whitespace, and RemoveEmptyEntries
            // drops the gaps left by repeated or surrounding spaces. For example, "  gpu   error "
            // gives ["gpu", "error"]. A null value gives an empty array, so null is treated like
            // empty text and lists every topic.
            var words = value?.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries) ?? [];
            // Rebuilt from the full static list each time rather than from the previous results.
            // Deleting characters can therefore bring topics back. ToArray takes a snapshot, so
            // the result no longer depends on the query.
            FilteredTopics = AllTopics
                .Where(topic =>
                {
                    // Joins the title, summary, keywords and every step's title, description and
                    // action label into one space-separated string per topic. A step without an
                    // action label adds nothing but a trailing space, because a null interpolates
                    // as empty.
                    var searchableText = $"{topic.Title} {topic.Summary} {topic.Keywords} " +
                        string.Join(" ", topic.Steps.Select(step => $"{step.Title} {step.Description} {step.ActionLabel}"));
                    // Every word must appear somewhere in the topic's text, as a case-insensitive
                    // ordinal substring. Words may match in different fields, and a word may match
                    // inside a longer word. For example, "gpu cpu" keeps only "models" (step
                    // "Choose CPU or GPU") and "troubleshooting" ("GPU or runtime errors", "To use
                    // CPU"), giving "2 topics". With no words, All is true for every topic, so all
                    // 11 are listed.
                    return words.All(word => searchableText.Contains(word, StringComparison.OrdinalIgnoreCase));
                })
                .ToArray();
            // Keeps the previous topic if it survived the filter. Otherwise the first match is
            // selected, or null when nothing matched. FilteredTopics is assigned first, so the
            // list already published contains the new selection.
            SelectedTopic = previousSelection is not null && FilteredTopics.Contains(previousSelection)
                ? previousSelection
                : FilteredTopics.FirstOrDefault();
            // HasResults and ResultsSummary are computed from FilteredTopics, and the
            // FilteredTopics setter announces only itself. Without these calls, bound result text
            // and empty-state visibility would show the previous search.
            OnPropertyChanged(nameof(HasResults));
            OnPropertyChanged(nameof(ResultsSummary));
            // Re-evaluates the can-execute rule, so the clear control becomes enabled as soon as
            // text is typed and disabled again once the text is empty.
            ClearSearchCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Initialized to the shared static list itself, so a fresh instance shows every topic before
    /// any search.
    /// </summary>
    private IReadOnlyList<HelpTopic> _filteredTopics = AllTopics;
    public IReadOnlyList<HelpTopic> FilteredTopics
    {
        get => _filteredTopics;
        // Private so that only the SearchText setter can change the listed topics. This keeps the
        // list and the query consistent.
        private set => SetProperty(ref _filteredTopics, value);
    }

    /// <summary>
    /// The current topic in the details pane. Search keeps it within FilteredTopics, but the public
    /// setter accepts any topic or null without checking it against the filtered list.
    /// </summary>
    public HelpTopic? SelectedTopic
    {
        get => _selectedTopic;
        set
        {
            // HasSelectedTopic is derived from this property, so its notification is raised only
            // when the selection actually changes.
            if (SetProperty(ref _selectedTopic, value))
                OnPropertyChanged(nameof(HasSelectedTopic));
        }
    }

    /// <summary>
    /// True whenever a topic is selected. After a search this is false only when no topic matched.
    /// </summary>
    public bool HasSelectedTopic => SelectedTopic is not null;
    /// <summary>
    /// Derived from FilteredTopics and announced by the SearchText setter, not by its own backing
    /// field.
    /// </summary>
    public bool HasResults => FilteredTopics.Count > 0;
    /// <summary>
    /// Text shown for the result count. Zero gives "No matching topics", one gives the singular "1
    /// topic", and any other count is pluralized, for example "11 topics" for an empty search.
    /// </summary>
    public string ResultsSummary => FilteredTopics.Count switch
    {
        0 => "No matching topics",
        1 => "1 topic",
        var count => $"{count} topics"
    };

    /// <summary>
    /// Created once in the constructor and never replaced, so bindings to it stay valid for the
    /// life of the instance.
    /// </summary>
    public IRelayCommand ClearSearchCommand { get; }
}
