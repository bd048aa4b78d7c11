/*
 * One page of model results; a non-null continuation means more results follow.
 */
namespace Selvedor.Models;

public sealed record ModelSearchPage(IReadOnlyList<ModelOption> Models, ModelSearchContinuation? Next)
{
    public bool HasMore => Next is not null;
}
