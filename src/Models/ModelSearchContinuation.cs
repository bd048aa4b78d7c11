/*
 * Holds what a later model search call needs to resume: the query, internal listing strings and
 * the repository names already returned.
 */
namespace Selvedor.Models;

public sealed class ModelSearchContinuation
{
    internal ModelSearchContinuation(
        string query,
        IReadOnlyList<string> listings,
        IReadOnlySet<string> seenRepositories)
    {
        Query = query;
        Listings = listings;
        SeenRepositories = seenRepositories;
    }

    public string Query { get; }
    internal IReadOnlyList<string> Listings { get; }
    internal IReadOnlySet<string> SeenRepositories { get; }
}
