/*
 * Turns one line of JSON written by a Python worker into checked data. ParseResponse validates the
 * envelope and turns a reported worker failure into an exception. ParseTranscript takes the
 * element it returns and builds a TranscriptionResult. Shape errors raise InvalidDataException and
 * reported failures raise InvalidOperationException, so callers can tell a broken protocol from a
 * failed inference.
 */
using System.IO;
using System.Text.Json;
using Selvedor.Models;

namespace Selvedor.Services;

public static class TransformersProtocol
{
    public static JsonElement ParseResponse(string line)
    {
        // The document is disposed when this method returns, so the root is cloned before it is
        // handed back.
        using var document = JsonDocument.Parse(line);
        // A non-object root, a missing "ok", or an "ok" that is not a JSON boolean (for example
        // the string "true") is a protocol error, not a failure report.
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("ok", out var success) ||
            success.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new InvalidDataException("The Python worker returned an invalid protocol response.");
        }
        if (!success.GetBoolean())
        {
            // A missing or non-string "error" falls back to a fixed message, so the exception
            // always carries some text.
            var message = document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                ? error.GetString()
                : "No failure details were provided.";
            throw new InvalidOperationException($"Transformers inference failed: {message}");
        }
        // Clone gives an element that stays usable after the using declaration above releases the
        // document.
        return document.RootElement.Clone();
    }

    public static TranscriptionResult ParseTranscript(JsonElement response)
    {
        if (!response.TryGetProperty("text", out var text) ||
            text.ValueKind != JsonValueKind.String ||
            !response.TryGetProperty("segments", out var rawSegments) ||
            rawSegments.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("The Python worker returned an incomplete transcript.");
        }
        // Each segment's shape is checked by hand first, because deserialization alone would leave
        // missing fields at defaults such as 0 instead of failing.
        foreach (var element in rawSegments.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object ||
                !element.TryGetProperty("text", out var partText) ||
                partText.ValueKind != JsonValueKind.String ||
                !element.TryGetProperty("startSeconds", out var start) ||
                start.ValueKind != JsonValueKind.Number ||
                !start.TryGetDouble(out _) ||
                !element.TryGetProperty("endSeconds", out var end) ||
                end.ValueKind != JsonValueKind.Number ||
                !end.TryGetDouble(out _))
            {
                throw new InvalidDataException("The Python worker returned an incomplete transcript segment.");
            }
        }
        // Case-insensitive matching lets the camel-case keys checked above bind to the segment's
        // properties.
        var segments = rawSegments.Deserialize<List<TranscriptSegment>>(new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        }) ?? throw new InvalidDataException("The Python worker returned invalid segments.");
        // Values that pass the shape check can still be out of range. A negative start is
        // rejected, and so is startSeconds 2.5 with endSeconds 1.0, while a zero-length segment
        // with equal start and end is accepted.
        if (segments.Any(segment => segment?.Text is null ||
                                     !double.IsFinite(segment.StartSeconds) ||
                                     !double.IsFinite(segment.EndSeconds) ||
                                     segment.StartSeconds < 0 ||
                                     segment.EndSeconds < segment.StartSeconds))
        {
            throw new InvalidDataException("The Python worker returned invalid transcript timestamps.");
        }
        return new TranscriptionResult(text.GetString(), segments);
    }
}
