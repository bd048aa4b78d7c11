/*
 * Immutable records for exporting notes and for saved note sessions: a request holds export
 * choices, a plan fixes the timestamp choice and destination path, and a summary reports how many
 * were exported plus any failures.
 */
namespace Selvedor.Models;

public sealed record NoteExportRequest(
    bool ExportAll,
    int NoteCount,
    string NoteTitle,
    string SuggestedFileName,
    bool IncludeTimestamps,
    bool HasTimestamps);

public sealed record NoteExportPlan(
    bool IncludeTimestamps,
    string DestinationPath);

public sealed record NoteExportSummary(
    int Exported,
    IReadOnlyList<string> Failures)
{
    /// <summary>
    /// Depends only on Failures, so zero exports with no failures still counts as success.
    /// </summary>
    public bool Succeeded => Failures.Count == 0;
}
public sealed record NoteLine(
    TimeSpan? Start,
    string Text);
public readonly record struct NoteContent(
    string Text,
    NoteTimestamps Timestamps);
public sealed record NoteSession(
    long Id,
    string Title,
    string Text,
    string ModelId,
    string DeviceName,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    TimeSpan Duration,
    bool IsComplete)
{
    private readonly NoteTimestamps _timestamps = NoteTimestamps.None;

    public NoteTimestamps Timestamps
    {
        get => _timestamps;
        // A null assigned here becomes None, so Timestamps is never null.
        init => _timestamps = value ?? NoteTimestamps.None;
    }

    public bool HasTimestamps => Timestamps.HasAny;
    /// <summary>
    /// The creation time is converted to local time and shown in the culture's short date and time
    /// format.
    /// </summary>
    public string Summary => $"{CreatedAt.ToLocalTime():g} · {DeviceName}";
    public string State => IsComplete
        ? "Finished"
        : "Unfinished · saved text preserved";
}
