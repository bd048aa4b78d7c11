using Microsoft.Data.Sqlite;
using Selvedor.Models;

namespace Selvedor.Services;

/// <summary>
/// The SQLite store of transcripts (with their WAV audio) and notes. Times are kept as UTC ticks
/// and durations as ticks. Storage failures surface as SqliteException, IOException or
/// UnauthorizedAccessException, unwrapped, so callers can report them.
/// </summary>
public sealed class TranscriptRepository
{
    private const string TranscriptColumns = "id, text, audio_path, duration, model_name, created_at";
    private const string NoteColumns = "id, title, text, model_id, device_name, created_at, updated_at, duration, is_complete, timestamps";
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS transcripts (
            id INTEGER PRIMARY KEY AUTOINCREMENT, text TEXT NOT NULL, audio_path TEXT,
            duration INTEGER NOT NULL, model_name TEXT NOT NULL, created_at INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS notes (
            id INTEGER PRIMARY KEY AUTOINCREMENT, title TEXT NOT NULL, text TEXT NOT NULL,
            model_id TEXT NOT NULL, device_name TEXT NOT NULL, created_at INTEGER NOT NULL,
            updated_at INTEGER NOT NULL, duration INTEGER NOT NULL, is_complete INTEGER NOT NULL,
            timestamps TEXT NOT NULL);
        """;

    private readonly string _databasePath;
    private readonly string _recordingsFolder;
    private readonly TimeProvider _time;
    private bool _schemaReady;

    /// <summary>The recordings folder sits beside the database; time gives "now" and the local time zone.</summary>
    public TranscriptRepository(string? databasePath = null, TimeProvider? time = null)
    {
        _databasePath = Path.GetFullPath(databasePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Selvedor", "selvedor.db"));
        _recordingsFolder = Path.Combine(Path.GetDirectoryName(_databasePath)!, "recordings");
        _time = time ?? TimeProvider.System;
    }

    // ----- Transcripts -----

    /// <summary>Copies the WAV into the repository's recordings folder; text null or empty keeps it without transcript.</summary>
    public async Task<TranscriptEntry> AddTranscriptAsync(string audioPath, TimeSpan duration, string modelName, string? text, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        Directory.CreateDirectory(_recordingsFolder);
        var storedPath = Path.Combine(_recordingsFolder, $"{_time.GetUtcNow():yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.wav");
        try
        {
            await using (var source = File.OpenRead(audioPath))
            await using (var target = new FileStream(storedPath, FileMode.CreateNew))
                await source.CopyToAsync(target, cancellationToken);
            return (await ReadSingleAsync(connection, ReadTranscript, cancellationToken,
                $"INSERT INTO transcripts (text, audio_path, duration, model_name, created_at) VALUES ($text, $audio, $duration, $model, $now) RETURNING {TranscriptColumns}",
                ("$text", Normalize(text)), ("$audio", storedPath), ("$duration", duration.Ticks), ("$model", modelName), ("$now", _time.GetUtcNow().UtcTicks)))!;
        }
        catch
        {
            // A failed copy or insert leaves no orphaned audio behind.
            File.Delete(storedPath);
            throw;
        }
    }

    public async Task<IReadOnlyList<TranscriptEntry>> GetRecentTranscriptsAsync(int count, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        return await ReadAllAsync(connection, ReadTranscript, cancellationToken,
            $"SELECT {TranscriptColumns} FROM transcripts ORDER BY created_at DESC, id DESC LIMIT $count", ("$count", count));
    }

    /// <summary>
    /// from and through are local dates; each covers its whole local day, so the range is
    /// [from 00:00 local, the day after through 00:00 local). Text matches case-insensitively
    /// anywhere in the transcript; blank text matches all.
    /// </summary>
    public async Task<IReadOnlyList<TranscriptEntry>> SearchTranscriptsAsync(string? text, TranscriptFilter filter, DateTime? from, DateTime? through, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        var status = filter switch
        {
            TranscriptFilter.Transcribed => " AND text <> ''",
            TranscriptFilter.NoTranscript => " AND text = ''",
            _ => "",
        };
        return await ReadAllAsync(connection, ReadTranscript, cancellationToken,
            $"SELECT {TranscriptColumns} FROM transcripts WHERE created_at >= $from AND created_at < $through AND matches(text, $text){status} ORDER BY created_at DESC, id DESC",
            ("$from", from is { } start ? LocalMidnightUtcTicks(start) : 0L),
            ("$through", through is { } end ? LocalMidnightUtcTicks(end.AddDays(1)) : long.MaxValue),
            ("$text", text?.Trim() ?? ""));
    }

    /// <summary>Deletes the transcript and its stored audio.</summary>
    public Task DeleteTranscriptAsync(long id) => DeleteTranscriptsAsync("WHERE id = $id", ("$id", id));

    /// <summary>Deletes every transcript, including those a search hides, and all their audio.</summary>
    public Task DeleteAllTranscriptsAsync() => DeleteTranscriptsAsync("");

    // ----- Notes -----

    public async Task<NoteSession> CreateNoteAsync(string title, string modelId, string deviceName, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        var now = _time.GetUtcNow().UtcTicks;
        return (await ReadSingleAsync(connection, ReadNote, cancellationToken,
            $"INSERT INTO notes (title, text, model_id, device_name, created_at, updated_at, duration, is_complete, timestamps) VALUES ($title, '', $model, $device, $now, $now, 0, 0, $timestamps) RETURNING {NoteColumns}",
            ("$title", title), ("$model", modelId), ("$device", deviceName), ("$now", now), ("$timestamps", NoteTimestamps.None.ToJson())))!;
    }

    /// <summary>Appends lines (with their timestamps) to the note's text.</summary>
    public async Task<NoteSession> AppendNoteLinesAsync(long id, IReadOnlyList<NoteLine> lines, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // BeginTransaction is immediate, so a concurrent edit cannot slip between the read and the write.
        await using var transaction = connection.BeginTransaction();
        var note = await ReadSingleAsync(connection, ReadNote, cancellationToken, $"SELECT {NoteColumns} FROM notes WHERE id = $id", ("$id", id))
                   ?? throw new InvalidOperationException("The note no longer exists.");
        // An empty note has no lines yet; ToLines would give it one empty line.
        var existing = note.Text.Length == 0 && !note.HasTimestamps ? [] : NoteDocument.ToLines(note.Text, note.Timestamps);
        var content = NoteDocument.Compose(existing.Concat(lines));
        var updated = await UpdateNoteRowAsync(connection, id, "text = $text, timestamps = $timestamps", cancellationToken,
            ("$text", content.Text), ("$timestamps", content.Timestamps.ToJson()));
        await transaction.CommitAsync(cancellationToken);
        return updated;
    }

    public async Task<NoteSession> CompleteNoteAsync(long id, TimeSpan duration, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        return await UpdateNoteRowAsync(connection, id, "is_complete = 1, duration = $duration", cancellationToken, ("$duration", duration.Ticks));
    }

    public async Task<NoteSession> UpdateNoteAsync(long id, string title, string text, NoteTimestamps timestamps, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        return await UpdateNoteRowAsync(connection, id, "title = $title, text = $text, timestamps = $timestamps", cancellationToken,
            ("$title", title), ("$text", text), ("$timestamps", timestamps.ToJson()));
    }

    public async Task<NoteSession?> GetNoteAsync(long id, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        return await ReadSingleAsync(connection, ReadNote, cancellationToken, $"SELECT {NoteColumns} FROM notes WHERE id = $id", ("$id", id));
    }

    /// <summary>Notes whose title or text contains the text (case-insensitive), newest first; blank text gives all.</summary>
    public async Task<IReadOnlyList<NoteSession>> SearchNotesAsync(string? text, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        return await ReadAllAsync(connection, ReadNote, cancellationToken,
            $"SELECT {NoteColumns} FROM notes WHERE matches(title, $text) OR matches(text, $text) ORDER BY created_at DESC, id DESC",
            ("$text", text?.Trim() ?? ""));
    }

    public async Task DeleteNoteAsync(long id)
    {
        await using var connection = await OpenAsync(CancellationToken.None);
        await ExecuteAsync(connection, "DELETE FROM notes WHERE id = $id", ("$id", id));
    }

    public async Task DeleteAllNotesAsync()
    {
        await using var connection = await OpenAsync(CancellationToken.None);
        await ExecuteAsync(connection, "DELETE FROM notes");
    }

    // ----- Storage -----

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_databasePath)!);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _databasePath }.ToString());
        try
        {
            await connection.OpenAsync(cancellationToken);
            // Blank text matches everything; otherwise a case-insensitive substring match.
            connection.CreateFunction("matches", (string value, string text) => value.Contains(text, StringComparison.OrdinalIgnoreCase), isDeterministic: true);
            if (!_schemaReady)
            {
                await ExecuteAsync(connection, Schema);
                _schemaReady = true;
            }
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    private async Task DeleteTranscriptsAsync(string where, params (string Name, object Value)[] parameters)
    {
        await using var connection = await OpenAsync(CancellationToken.None);
        // The rows go first, so a failed file deletion never leaves a transcript pointing at lost audio.
        var audio = await ReadAllAsync(connection, reader => reader.IsDBNull(0) ? null : reader.GetString(0), CancellationToken.None,
            $"DELETE FROM transcripts {where} RETURNING audio_path", parameters);
        foreach (var path in audio.OfType<string>()) File.Delete(path);
    }

    private async Task<NoteSession> UpdateNoteRowAsync(SqliteConnection connection, long id, string assignments, CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
        => await ReadSingleAsync(connection, ReadNote, cancellationToken,
               $"UPDATE notes SET {assignments}, updated_at = $now WHERE id = $id RETURNING {NoteColumns}",
               [.. parameters, ("$id", id), ("$now", _time.GetUtcNow().UtcTicks)])
           ?? throw new InvalidOperationException("The note no longer exists.");

    private static SqliteCommand Command(SqliteConnection connection, string sql, (string Name, object Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        return command;
    }

    private static async Task ExecuteAsync(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        await using var command = Command(connection, sql, parameters);
        await command.ExecuteNonQueryAsync();
    }

    private static async Task<List<T>> ReadAllAsync<T>(SqliteConnection connection, Func<SqliteDataReader, T> read, CancellationToken cancellationToken, string sql, params (string Name, object Value)[] parameters)
    {
        await using var command = Command(connection, sql, parameters);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var results = new List<T>();
        while (await reader.ReadAsync(cancellationToken)) results.Add(read(reader));
        return results;
    }

    private static async Task<T?> ReadSingleAsync<T>(SqliteConnection connection, Func<SqliteDataReader, T> read, CancellationToken cancellationToken, string sql, params (string Name, object Value)[] parameters) where T : class
        => (await ReadAllAsync(connection, read, cancellationToken, sql, parameters)).FirstOrDefault();

    private static TranscriptEntry ReadTranscript(SqliteDataReader reader) => new(
        reader.GetInt64(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2),
        TimeSpan.FromTicks(reader.GetInt64(3)), reader.GetString(4), new DateTimeOffset(reader.GetInt64(5), TimeSpan.Zero));

    private static NoteSession ReadNote(SqliteDataReader reader) => new(
        reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4),
        new DateTimeOffset(reader.GetInt64(5), TimeSpan.Zero), new DateTimeOffset(reader.GetInt64(6), TimeSpan.Zero),
        TimeSpan.FromTicks(reader.GetInt64(7)), reader.GetInt64(8) != 0)
    {
        Timestamps = NoteTimestamps.FromJson(reader.GetString(9)),
    };

    /// <summary>Blank text is stored as empty, which TranscriptFilter.NoTranscript looks for.</summary>
    private static string Normalize(string? text) => string.IsNullOrWhiteSpace(text) ? "" : text;

    /// <summary>
    /// The UTC ticks of the local midnight starting the date. A midnight skipped by a clock change
    /// takes the zone's standard offset instead of throwing.
    /// </summary>
    private long LocalMidnightUtcTicks(DateTime date)
    {
        var midnight = DateTime.SpecifyKind(date.Date, DateTimeKind.Unspecified);
        return new DateTimeOffset(midnight, _time.LocalTimeZone.GetUtcOffset(midnight)).UtcTicks;
    }
}
