/*
 * Drives the main window view model end to end in Avalonia's headless runner, building it through
 * Create with real services rooted in a per-test temporary folder. The microphone reads the WAV
 * named in the SELVEDOR_STUB_MICROPHONE_WAV environment variable, set in the constructor to a
 * generated 4-second clip and cleared in Dispose. Transcription outcomes come from SherpaModel, a
 * model folder of placeholder files marked as downloaded, or from FakeTranscription, which returns
 * or throws whatever its delegate does. RecordAsync and Until poll view model properties instead
 * of waiting on events, failing after 20 seconds with the current capture error. ProLicense stands
 * in for an active license so Pro-only features unlock.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using NAudio.Wave;
using Selvedor.Models;
using Selvedor.Services;
using Selvedor.ViewModels;
using Selvedor.Views;

namespace Selvedor.Tests;

/// <summary>Studio, Library and the live preview, through the view model as App builds it.</summary>
public sealed class StudioTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("selvedor-studio-").FullName;

    /// <summary>
    /// Points the stub microphone at a 4-second clip before any view model is built.
    /// </summary>
    public StudioTests() => Environment.SetEnvironmentVariable("SELVEDOR_STUB_MICROPHONE_WAV", WriteWav("spoken.wav", 4));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SELVEDOR_STUB_MICROPHONE_WAV", null);
        // Files still held open can make deletion throw IOException; it is swallowed so cleanup
        // never fails a test.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    [AvaloniaFact]
    public async Task RecordStopSavesTheTranscriptToRecentsAndLibraryAndStudioCopiesIt()
    {
        var viewModel = Create();
        await viewModel.InitializeAsync();
        // The window is shown so its clipboard is available for the copy check.
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        viewModel.SelectedModel = SherpaModel();

        await RecordAsync(viewModel);

        var saved = Assert.IsType<TranscriptEntry>(viewModel.LatestTranscript);
        // The capture error is the failure message, explaining why no transcript was saved.
        Assert.True(saved.HasTranscript, viewModel.CaptureFeedback.Error);
        Assert.True(saved.HasAudio);
        Assert.False(viewModel.IsCaptureActivity);
        // The saved entry appears once in both the Recents list and the Library list.
        Assert.Equal(saved.Id, Assert.Single(viewModel.Recents).Id);
        Assert.Equal(saved.Id, Assert.Single(viewModel.Transcripts).Id);
        await viewModel.CopyLatestTranscriptCommand.ExecuteAsync(null);
        Assert.Equal(saved.Text, await window.Clipboard!.TryGetTextAsync());
        Assert.False(viewModel.StudioCopyFeedback.HasError);
    }

    [AvaloniaFact]
    public async Task AFailedOrEmptyTranscriptionIsReportedAndTheRecordingKept()
    {
        var noModel = Create();
        // Without initialization or a selected model, starting is refused with an error that
        // mentions the model.
        await noModel.StartRecordingCommand.ExecuteAsync(null);
        Assert.False(noModel.IsRecording);
        Assert.Contains("model", noModel.CaptureFeedback.Error);

        // A whitespace-only result counts as a failed transcription, just like an exception.
        TranscriptionResult[] results = [new("   ", [])];
        // One fake throws and one returns blank text; both must keep the recording as an entry
        // with audio but no transcript.
        foreach (var transcription in new ITranscriptionService[]
                 {
                     new FakeTranscription(_ => throw new InvalidOperationException("The runtime crashed.")),
                     new FakeTranscription(_ => results[0]),
                 })
        {
            var viewModel = Create(transcription);
            await viewModel.InitializeAsync();
            viewModel.SelectedModel = SherpaModel();
            await RecordAsync(viewModel);

            Assert.Contains("recording was kept", viewModel.CaptureFeedback.Error);
            var kept = Assert.IsType<TranscriptEntry>(viewModel.LatestTranscript);
            Assert.False(kept.HasTranscript);
            Assert.True(kept.HasAudio);
            Assert.Contains(viewModel.Transcripts, entry => entry.Id == kept.Id);
        }

        // A microphone that fails stops the recording, and the message left names it.
        Environment.SetEnvironmentVariable("SELVEDOR_STUB_MICROPHONE_WAV", Path.Combine(_folder, "missing.wav"));
        var failing = Create(new FakeTranscription(_ => results[0]));
        await failing.InitializeAsync();
        failing.SelectedModel = SherpaModel();
        await failing.StartRecordingCommand.ExecuteAsync(null);
        // The missing stub file ends the recording by itself, so the test waits for capture
        // activity to stop.
        await Until(() => !failing.IsCaptureActivity, failing);
        Assert.StartsWith("Recording stopped: ", failing.CaptureFeedback.Error);
        Assert.Contains("missing.wav", failing.CaptureFeedback.Error);
    }

    [AvaloniaFact]
    public async Task LivePreviewIsLockedInFreeAndFollowsTheRecordingInPro()
    {
        var free = Create();
        await free.InitializeAsync();
        // Without Pro, turning live preview on starts a write that is refused.
        free.LivePreviewEnabled = true;
        // The switch turns back off once the refused write has finished.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.False(free.LivePreviewEnabled);
        Assert.Contains("Pro", free.CaptureFeedback.Error);

        // The Pro license unlocks live preview for this view model.
        var pro = Create(license: new ProLicense());
        await pro.InitializeAsync();
        pro.SelectedModel = SherpaModel();
        pro.LivePreviewEnabled = true;
        await pro.StartRecordingCommand.ExecuteAsync(null);
        // The preview is visible as soon as recording starts.
        Assert.True(pro.IsLivePreviewVisible, pro.CaptureFeedback.Error);
        // Waits until the preview has produced text from the clip.
        await Until(() => pro.LivePreviewText.Length > 0, pro);
        await pro.StopRecordingCommand.ExecuteAsync(null);
        // Stopping hides the preview and still saves a full transcript.
        Assert.False(pro.IsLivePreviewVisible);
        Assert.True(pro.LatestTranscript?.HasTranscript, pro.CaptureFeedback.Error);
    }

    [AvaloniaFact]
    public async Task LibrarySearchesPlaysAndDeletesOnlyWhenConfirmed()
    {
        // Entries are seeded straight into the same database before the view model exists, so
        // InitializeAsync loads all three.
        var seed = new TranscriptRepository(Path.Combine(_folder, "selvedor.db"));
        var audio = WriteWav("seed.wav", 2);
        await seed.AddTranscriptAsync(audio, TimeSpan.FromSeconds(2), "tiny", "the quick brown fox");
        await seed.AddTranscriptAsync(audio, TimeSpan.FromSeconds(2), "tiny", "a lazy dog");
        await seed.AddTranscriptAsync(audio, TimeSpan.FromSeconds(2), "tiny", null);
        var viewModel = Create();
        await viewModel.InitializeAsync();
        Assert.Equal(3, viewModel.Transcripts.Count);

        // Sets all four library fields through one tuple assignment, runs the search and returns
        // how many entries are shown.
        async Task<int> Search(string text, TranscriptFilter filter, DateTime? from, DateTime? through)
        {
            (viewModel.LibrarySearchText, viewModel.LibraryFilter, viewModel.LibraryFrom, viewModel.LibraryThrough) = (text, filter, from, through);
            await viewModel.SearchLibraryCommand.ExecuteAsync(null);
            return viewModel.Transcripts.Count;
        }
        // The seeded entries were added just now, so they fall on today's date.
        var today = DateTime.Today;
        Assert.Equal(1, await Search("FOX", TranscriptFilter.All, null, null));
        Assert.Equal("the quick brown fox", viewModel.Transcripts[0].Text);
        Assert.Equal(1, await Search("", TranscriptFilter.NoTranscript, null, null));
        // An end date of yesterday excludes everything.
        Assert.Equal(0, await Search("", TranscriptFilter.All, null, today.AddDays(-1)));
        // Limiting to today with the Transcribed filter leaves the two entries that have text.
        Assert.Equal(2, await Search("", TranscriptFilter.Transcribed, today, today));
        // From after through is refused with a From date message, and the list keeps the previous
        // result of two.
        Assert.Equal(2, await Search("", TranscriptFilter.All, today.AddDays(1), today));
        Assert.Contains("From date", viewModel.LibraryFeedback.Error);
        // Clearing resets every criterion and shows all three again.
        await viewModel.ClearLibrarySearchCommand.ExecuteAsync(null);
        Assert.Equal(3, viewModel.Transcripts.Count);

        // Play/Pause keeps its place; selecting another recording stops playback.
        viewModel.SelectedTranscript = viewModel.Transcripts[0];
        await viewModel.TogglePlaybackCommand.ExecuteAsync(null);
        Assert.True(viewModel.IsAudioPlaying, viewModel.LibraryFeedback.Error);
        await viewModel.TogglePlaybackCommand.ExecuteAsync(null);
        // The second toggle pauses: IsPlaying stays true while IsPlaybackPaused is set.
        Assert.True(viewModel.IsPlaying && viewModel.IsPlaybackPaused);
        viewModel.SelectedTranscript = viewModel.Transcripts[1];
        Assert.False(viewModel.IsPlaying);

        var confirmed = false;
        // Replaces the confirmation dialog; the lambda reads confirmed when called, so flipping it
        // later changes the answer.
        viewModel.ConfirmHistoryDeletion = (_, _) => Task.FromResult(confirmed);
        await viewModel.DeleteTranscriptCommand.ExecuteAsync(null);
        // A declined confirmation deletes nothing.
        Assert.Equal(3, viewModel.Transcripts.Count);
        confirmed = true;
        // Transcripts[1] is still selected, so that entry is the one deleted.
        var deleted = viewModel.SelectedTranscript!.Id;
        await viewModel.DeleteTranscriptCommand.ExecuteAsync(null);
        Assert.DoesNotContain(viewModel.Transcripts, entry => entry.Id == deleted);
        // Deletion also removes the entry from Recents.
        Assert.Equal(2, viewModel.Recents.Count);
        await viewModel.DeleteAllTranscriptsCommand.ExecuteAsync(null);
        Assert.Empty(viewModel.Transcripts);
        Assert.Empty(viewModel.Recents);
    }

    [AvaloniaFact]
    public void TheWindowOpensWithEverySection()
    {
        var viewModel = Create();
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        // The floating widget shares the view model, so it is built alongside the main window.
        new FloatingWidgetWindow { DataContext = viewModel }.Show();
        foreach (var (section, name) in new[] { ("Studio", "StudioSection"), ("Library", "LibrarySection"), ("Models", "ModelsSection"), ("Note taker", "NotesSection"), ("Settings", "SettingsSection") })
        {
            viewModel.ActiveSection = section;
            // Runs queued dispatcher work so the section switch takes effect before visibility is
            // checked.
            Dispatcher.UIThread.RunJobs();
            Assert.True(window.FindControl<Control>(name)!.IsEffectivelyVisible, section);
        }
    }

    /// <summary>
    /// Both null arguments are passed deliberately; license defaults to whatever the view model
    /// uses when none is given, and pricing points at localhost.
    /// </summary>
    private MainWindowViewModel Create(ITranscriptionService? transcription = null, ILicenseService? license = null) => new(
        new TranscriptRepository(Path.Combine(_folder, "selvedor.db")),
        new AudioCaptureService(Path.Combine(_folder, "capture")),
        transcription ?? new WhisperTranscriptionService(),
        new HuggingFaceModelService(new HttpClient(), Path.Combine(_folder, "models")),
        new AudioPlaybackService(),
        new StartupRegistrationService(),
        new GlobalHotkeyService(),
        new TextInjectionService(),
        new UserSettingsStore(Path.Combine(_folder, "settings.json")),
        null,
        null,
        new RecordingCueService(),
        licenseService: license,
        pricingUri: new Uri("http://localhost/#pricing"));

    private static async Task RecordAsync(MainWindowViewModel viewModel)
    {
        await viewModel.StartRecordingCommand.ExecuteAsync(null);
        Assert.True(viewModel.IsRecording, viewModel.CaptureFeedback.Error);
        // A positive level shows that stub samples are flowing before time is counted.
        await Until(() => viewModel.RecordingAudioLevel > 0, viewModel);
        // Records one more second of audio so there is speech to transcribe.
        await Task.Delay(1000);
        await viewModel.StopRecordingCommand.ExecuteAsync(null);
    }

    private static async Task Until(Func<bool> condition, MainWindowViewModel viewModel)
    {
        // Twenty seconds covers slow model loading; on timeout the capture error is included in
        // the message.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, $"Timed out. {viewModel.CaptureFeedback.Error}");
            await Task.Delay(50);
        }
    }

    /// <summary>A spoken-like 16 kHz mono clip: syllables of 0.3 s on changing pitches, with short pauses.</summary>
    private string WriteWav(string name, int seconds)
    {
        var path = Path.Combine(_folder, name);
        // 16 kHz, 16-bit mono; disposing the writer at the end of the method completes the file
        // header before the path is returned.
        using var writer = new WaveFileWriter(path, new WaveFormat(16000, 16, 1));
        for (var i = 0; i < seconds * 16000; i++)
        {
            // 6400 samples are 0.4 s at 16 kHz: 4800 voiced samples (0.3 s) then 1600 silent (0.1
            // s).
            var syllable = i / 6400;
            var voiced = i % 6400 < 4800;
            // Pitch cycles through 220, 260, 300 and 340 Hz; for example i = 7000 gives syllable
            // 1, offset 600 < 4800, so a voiced sample at 260 Hz with amplitude 0.3.
            writer.WriteSample(voiced ? (float)(0.3 * Math.Sin(2 * Math.PI * (220 + 40 * (syllable % 4)) * i / 16000d)) : 0f);
        }
        return path;
    }

    private ModelOption SherpaModel()
    {
        // The folder sits under the same models folder that Create gives the model service.
        var folder = Directory.CreateDirectory(Path.Combine(_folder, "models", "whisper-tiny-onnx")).FullName;
        string[] files = ["tiny-encoder.onnx", "tiny-decoder.onnx", "tiny-tokens.txt"];
        File.WriteAllText(Path.Combine(folder, files[0]), "encoder");
        File.WriteAllText(Path.Combine(folder, files[1]), "decoder");
        // Each tokens line holds the token text in Base64, a space, then its id, 0 to 3.
        File.WriteAllLines(Path.Combine(folder, files[2]), new[] { " do", " re", " mi", " fa" }
            .Select((token, id) => $"{Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(token))} {id}"));
        // LocalPath and IsDownloaded mark the model as ready without any download.
        return new ModelOption
        {
            RepositoryId = "test/whisper-tiny-onnx", FileName = "whisper-tiny-onnx", Runtime = SpeechRuntime.SherpaOnnxWhisper,
            ModelFiles = files, LocalPath = folder, IsDownloaded = true,
        };
    }

    /// <summary>
    /// The delegate runs before Task.FromResult, so an exception it throws comes from
    /// TranscribeAsync synchronously rather than in a faulted task.
    /// </summary>
    private sealed class FakeTranscription(Func<string, TranscriptionResult> transcribe) : ITranscriptionService
    {
        public Task<TranscriptionResult> TranscribeAsync(string audioPath, ModelOption model, CancellationToken cancellationToken = default)
            => Task.FromResult(transcribe(audioPath));
    }

    private sealed class ProLicense : ILicenseService
    {
        /// <summary>
        /// An active license snapshot that never changes.
        /// </summary>
        public LicenseSnapshot Current { get; } = new(LicenseStatus.Active, true, "Pro (test).");
        public bool CanActivate => false;
        public bool CanDeactivate => false;
        /// <summary>
        /// The event accessors ignore handlers, so no license change is ever raised.
        /// </summary>
        public event EventHandler? Changed { add { } remove { } }
        public void Load() { }
        /// <summary>
        /// Activation, refresh and deactivation do nothing and complete at once.
        /// </summary>
        public Task ActivateAsync(string key, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task RefreshIfDueAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task DeactivateAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
