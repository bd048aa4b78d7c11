/*
 * Decides whether text matches a search query, comparing both as lowercase words of letters and
 * digits.
 */
namespace Selvedor.Models;

public static class ModelSearchText
{
    public static bool Matches(string query, string text)
    {
        var terms = Words(query);
        // A query with no words, including null or whitespace, matches any text.
        if (terms.Length == 0)
        {
            return true;
        }
        var words = Words(text);
        // Matches if the joined query words occur as one run in the text, or each query word
        // starts some text word; e.g. "llama 3" matches "Llama-3.1".
        return (" " + string.Join(' ', words) + " ").Contains(string.Join(' ', terms), StringComparison.Ordinal) ||
               terms.All(term => words.Any(word => word.StartsWith(term, StringComparison.Ordinal)));
    }

    private static string[] Words(string value) => string.IsNullOrWhiteSpace(value)
        ? []
        : new string(value.ToLowerInvariant()
                .Select(character => char.IsLetterOrDigit(character) ? character : ' ')
                .ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
}
