/*
 * Holds optional per-line timings as whole, non-negative milliseconds with trailing gaps trimmed,
 * so equal timings compare and hash equal. Timings round-trip through a JSON array of millisecond
 * numbers or nulls, and unreadable JSON becomes the empty instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Selvedor.Models;

/// <summary>
/// Optional source timing for each generated note line.
/// </summary>
public sealed class NoteTimestamps
    : IEquatable<NoteTimestamps>, IEnumerable<TimeSpan?>
{
    /// <summary>
    /// Shared empty instance that FromJson returns for blank, null or malformed input.
    /// </summary>
    public static NoteTimestamps None { get; } =
        new NoteTimestamps(Array.Empty<TimeSpan?>());

    private readonly TimeSpan?[] _values;

    public NoteTimestamps(IEnumerable<TimeSpan?> values)
    {
        ArgumentNullException.ThrowIfNull(values);

        var normalized = values.Select(Normalize).ToList();
        // Trailing nulls are dropped, so [5 ms, null] equals [5 ms], and Count is the last timed
        // line's index plus one.
        while (normalized.Count > 0 && normalized[^1] is null)
            normalized.RemoveAt(normalized.Count - 1);
        _values = normalized.ToArray();
    }

    public int Count => _values.Length;
    public bool HasAny => _values.Length > 0;

    /// <summary>0-based line lookup; returns null when the line has no timing.</summary>
    public TimeSpan? At(int lineIndex)
        => lineIndex < 0 || lineIndex >= _values.Length ? null : _values[lineIndex];

    /// <summary>
    /// Each entry is written as whole milliseconds or null, and the division is exact because
    /// Normalize has already truncated.
    /// </summary>
    public string ToJson()
        => JsonSerializer.Serialize(_values.Select(v => v?.Ticks / TimeSpan.TicksPerMillisecond));

    public static NoteTimestamps FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return None;
        try
        {
            var millis = JsonSerializer.Deserialize<long?[]>(json);
            return millis is null
                ? None
                : new NoteTimestamps(millis.Select(value =>
                    value is >= 0 and <= MaxMilliseconds
                        ? TimeSpan.FromTicks(value.Value * TimeSpan.TicksPerMillisecond)
                        : (TimeSpan?)null));
        }
        catch (JsonException)
        {
            // Corrupt data yields no timestamps.
            return None;
        }
    }

    /// <summary>
    /// Compares element by element after normalization, and GetHashCode hashes the same elements,
    /// so the two stay consistent.
    /// </summary>
    public bool Equals(NoteTimestamps? other)
        => other is not null && (ReferenceEquals(this, other)
               || _values.AsSpan().SequenceEqual(other._values));

    public override bool Equals(object? obj) => Equals(obj as NoteTimestamps);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var value in _values) hash.Add(value);
        return hash.ToHashCode();
    }

    public IEnumerator<TimeSpan?> GetEnumerator()
        => ((IEnumerable<TimeSpan?>)_values).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override string ToString()
        => "NoteTimestamps[" + string.Join(", ", _values.Select(v => v?.ToString() ?? "-")) + "]";

    // Largest millisecond count whose tick value still fits in a TimeSpan.
    private const long MaxMilliseconds = 922_337_203_685_477L;

    private static TimeSpan? Normalize(TimeSpan? value)
    {
        if (value is not { } v) return null;
        ArgumentOutOfRangeException.ThrowIfLessThan(v, TimeSpan.Zero);
        // Drops sub-millisecond ticks, so 15,000 ticks (1.5 ms) becomes 10,000 (1 ms) and values
        // survive the JSON round trip unchanged.
        return TimeSpan.FromTicks(v.Ticks - v.Ticks % TimeSpan.TicksPerMillisecond);
    }
}
