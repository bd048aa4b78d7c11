/*
 * Exercises the transcript and note repository and the settings store against real files in a
 * fresh temporary folder that Dispose removes. Each test builds a repository over data/selvedor.db
 * under that folder. Time comes from TestClock, a TimeProvider whose Now the test sets and whose
 * local zone is fixed at UTC+5, so stored times and local-day date filters are deterministic. The
 * tests cover audio copied into a recordings folder, text, status and day filters, and deletion
 * together with audio; appended timestamped note lines, completion, edits and search; a corrupt
 * database surfacing as SqliteException; and settings that round-trip or fall back to defaults
 * with an error.
 */
using Microsoft.Data.Sqlite;
using Selvedor.Models;
using Selvedor.Services;

namespace Selvedor.Tests;

public sealed class StorageTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance per test, so every test gets its own folder and database.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("selvedor-storage-").FullName;
    // Local time is UTC+5, so a local day starts at 19:00 UTC the day before.
    private readonly TestClock _clock = new(TimeZoneInfo.CreateCustomTimeZone("Test+5", TimeSpan.FromHours(5), "Test+5", "Test+5"));

    public void Dispose()
    {
        // Pooled connections can keep the database file open, which would make the recursive
        // delete fail where open files are locked, so the pools are cleared first.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Each call makes a new repository over the same path, all sharing _clock, so setting Now
    /// controls the times of whatever is added next.
    /// </summary>
    private TranscriptRepository Repository() => new(Path.Combine(_folder, "data", "selvedor.db"), _clock);

    private string TempWav(string name)
    {
        var path = Path.Combine(_folder, name);
        // Not a valid WAV, just a known byte sequence so the stored copy can be compared byte for
        // byte.
        File.WriteAllBytes(path, [(byte)'R', (byte)'I', (byte)'F', (byte)'F', 1, 2, 3]);
        return path;
    }

    [Fact]
    public async Task TranscriptsKeepAudioAndAreFoundByTextStatusAndLocalDay()
    {
        var repository = Repository();
        // At +5 this is 18:59:59 UTC on the 10th, the last second of the local 10 March.
        _clock.Now = new DateTimeOffset(2026, 3, 10, 23, 59, 59, TimeSpan.FromHours(5));
        var wav = TempWav("first.wav");
        // The non-ASCII ö lets the later searches check case folding beyond ASCII.
        var late = await repository.AddTranscriptAsync(wav, TimeSpan.FromSeconds(4), "tiny", "Hello Wörld");
        // The caller deletes its temporary WAV; the repository's copy stays.
        File.Delete(wav);
        Assert.True(late.HasAudio);
        // Audio is kept in a recordings folder beside the database, not at the caller's path.
        Assert.Equal(Path.Combine(_folder, "data", "recordings"), Path.GetDirectoryName(late.AudioPath));
        Assert.Equal("RIFF"u8.ToArray().Concat(new byte[] { 1, 2, 3 }), File.ReadAllBytes(late.AudioPath!));

        // One second later: 19:00 UTC on the 10th, but already 11 March in local time.
        _clock.Now = new DateTimeOffset(2026, 3, 11, 0, 0, 0, TimeSpan.FromHours(5));
        // A null text stands for a failed transcription: the entry keeps audio but has no
        // transcript.
        var failed = await repository.AddTranscriptAsync(TempWav("second.wav"), TimeSpan.FromSeconds(2), "tiny", null);
        Assert.False(failed.HasTranscript);

        // Returns ids in result order, so each assertion also checks ordering.
        async Task<long[]> Search(string? text, TranscriptFilter filter = TranscriptFilter.All, DateTime? from = null, DateTime? through = null)
            => (await repository.SearchTranscriptsAsync(text, filter, from, through)).Select(entry => entry.Id).ToArray();

        // With no filters both entries come back, newest first.
        Assert.Equal([failed.Id, late.Id], await Search(null));
        // Matching ignores case, including Ö against ö.
        Assert.Equal([late.Id], await Search("wÖRLD"));
        // "lo wö" spans the space between words, so matching is by substring, not by whole word.
        Assert.Equal([late.Id], await Search("lo wö"));
        Assert.Equal([late.Id], await Search(null, TranscriptFilter.Transcribed));
        // Whitespace-only text acts as no text filter, leaving only the status filter.
        Assert.Equal([failed.Id], await Search("  ", TranscriptFilter.NoTranscript));
        // Each date covers its whole local day: 23:59:59 belongs to the 10th, midnight to the 11th.
        Assert.Equal([late.Id], await Search(null, through: new DateTime(2026, 3, 10)));
        Assert.Equal([failed.Id], await Search(null, from: new DateTime(2026, 3, 11)));
        // A range whose from and through are the same day covers exactly that local day.
        Assert.Equal([late.Id], await Search(null, from: new DateTime(2026, 3, 10), through: new DateTime(2026, 3, 10)));
        // Text and status filters combine: "hello" matches only an entry that has a transcript.
        Assert.Empty(await Search("hello", TranscriptFilter.NoTranscript));
        // The count limit keeps the newest entry only.
        Assert.Equal([failed.Id], (await repository.GetRecentTranscriptsAsync(1)).Select(entry => entry.Id));

        // Deleting one entry removes its row and its audio file, leaving the other entry's file in
        // place.
        await repository.DeleteTranscriptAsync(late.Id);
        Assert.Equal([failed.Id], await Search(null));
        Assert.False(File.Exists(late.AudioPath));
        Assert.True(File.Exists(failed.AudioPath));

        // Delete all includes entries that the last search hid, with their audio.
        Assert.Empty(await Search("nothing matches"));
        await repository.DeleteAllTranscriptsAsync();
        Assert.Empty(await Search(null));
        Assert.False(File.Exists(failed.AudioPath));
    }

    [Fact]
    public async Task NotesAppendTimestampedLinesAndAreEditedFoundAndDeleted()
    {
        var repository = Repository();
        // Offset zero here; DateTimeOffset equality compares instants, so CreatedAt still equals
        // start after the repository stores it.
        var start = _clock.Now = new DateTimeOffset(2026, 3, 10, 9, 0, 0, TimeSpan.Zero);
        var note = await repository.CreateNoteAsync("Standup", "whisper-tiny", "Speakers");
        // A new note starts empty, without timestamps and not complete.
        Assert.Equal(("", false, false), (note.Text, note.HasTimestamps, note.IsComplete));

        _clock.Now = start.AddMinutes(1);
        // A null timestamp gives an untimed line.
        await repository.AppendNoteLinesAsync(note.Id, [new(TimeSpan.FromSeconds(1), "First."), new(null, "Untimed.")]);
        var appended = await repository.AppendNoteLinesAsync(note.Id, [new(TimeSpan.FromSeconds(7), "Third\nline.")]);
        // Lines are joined with \n, and a newline inside one line becomes a space, so each stored
        // line stays one line matching one timestamp.
        Assert.Equal("First.\nUntimed.\nThird line.", appended.Text);
        Assert.Equal([TimeSpan.FromSeconds(1), null, TimeSpan.FromSeconds(7)], appended.Timestamps);
        // Appending moves UpdatedAt to the clock while CreatedAt keeps the creation time.
        Assert.Equal((start, start.AddMinutes(1)), (appended.CreatedAt, appended.UpdatedAt));

        _clock.Now = start.AddMinutes(2);
        // Completing records the duration and updates UpdatedAt, leaving the timestamps as they
        // were.
        var complete = await repository.CompleteNoteAsync(note.Id, TimeSpan.FromSeconds(90));
        Assert.Equal((true, TimeSpan.FromSeconds(90), start.AddMinutes(2)), (complete.IsComplete, complete.Duration, complete.UpdatedAt));
        Assert.Equal(appended.Timestamps, complete.Timestamps);

        _clock.Now = start.AddMinutes(3);
        var edited = new NoteTimestamps([TimeSpan.FromSeconds(2)]);
        // Editing replaces title, text and timestamps; the note stays complete.
        await repository.UpdateNoteAsync(note.Id, "Daily sync", "Edited text", edited);
        var stored = await repository.GetNoteAsync(note.Id);
        Assert.Equal(("Daily sync", "Edited text", edited, start.AddMinutes(3), true), (stored!.Title, stored.Text, stored.Timestamps, stored.UpdatedAt, stored.IsComplete));

        var other = await repository.CreateNoteAsync("Planning", "whisper-tiny", "Speakers");
        // The later-created note is listed first.
        Assert.Equal([other.Id, note.Id], (await repository.SearchNotesAsync(null)).Select(found => found.Id));
        Assert.Equal([note.Id], (await repository.SearchNotesAsync("DAILY")).Select(found => found.Id));
        Assert.Equal([note.Id], (await repository.SearchNotesAsync("ed tex")).Select(found => found.Id));
        // After the rename the old title no longer matches.
        Assert.Empty(await repository.SearchNotesAsync("standup"));

        await repository.DeleteNoteAsync(note.Id);
        Assert.Null(await repository.GetNoteAsync(note.Id));
        // An empty string acts like null, so the one remaining note is returned.
        Assert.Single(await repository.SearchNotesAsync(""));
        await repository.DeleteAllNotesAsync();
        Assert.Empty(await repository.SearchNotesAsync(null));
    }

    [Fact]
    public async Task UnreadableDatabaseSurfacesAsSqliteException()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "data"));
        File.WriteAllText(Path.Combine(_folder, "data", "selvedor.db"), "this is not a database, just text that is long enough");
        // Construction is inside the lambda, so the exception is caught whether opening the file
        // or running the query raises it.
        await Assert.ThrowsAsync<SqliteException>(() => Repository().GetRecentTranscriptsAsync(10));
    }

    [Fact]
    public void SettingsRoundTripAndUnreadableFileGivesDefaultsWithError()
    {
        var path = Path.Combine(_folder, "settings", "settings.json");
        // The settings folder does not exist yet.
        var store = new UserSettingsStore(path);
        // A missing file gives defaults and no error.
        Assert.Equal((new UserSettings(), (string?)null), store.Load());

        var settings = new UserSettings
        {
            InputDeviceNumber = 2, InputDeviceName = "USB Mic", OutputDeviceId = "out-1",
            SelectedModelPath = "/models/tiny", SelectedModelFile = "ggml-tiny.bin", SelectedModelRuntime = SpeechRuntime.WhisperCpp,
            Inference = new InferenceOptions(true, 1), LivePreview = true, NoteTimestamps = false, ReduceMotion = true,
            RecordingSounds = false, ShortcutEnabled = true, Shortcut = new GlobalShortcut("Space", ShortcutModifiers.Control | ShortcutModifiers.Shift),
            HotkeyMode = HotkeyMode.DoubleTapToStart, CopyAfterTranscription = true, InsertText = true,
        };
        store.Save(settings);
        // Loading through a new store shows the values came from the file; the comparison relies
        // on UserSettings comparing by value.
        Assert.Equal((settings, (string?)null), new UserSettingsStore(path).Load());

        // Truncated JSON makes the file unreadable.
        File.WriteAllText(path, "{ \"LivePreview\": tru");
        var (loaded, error) = store.Load();
        Assert.Equal(new UserSettings(), loaded);
        Assert.False(string.IsNullOrEmpty(error));
    }

    private sealed class TestClock(TimeZoneInfo zone) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UnixEpoch;
        /// <summary>
        /// Converting to UTC means the offset used when setting Now does not matter to callers.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => Now.ToUniversalTime();
        /// <summary>
        /// The fixed zone decides where local days begin and end for date filters.
        /// </summary>
        public override TimeZoneInfo LocalTimeZone => zone;
    }
}
