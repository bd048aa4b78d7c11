/*
 * One help step; HasAction depends only on Target, not ActionLabel.
 */
namespace Selvedor.Models;

public sealed record HelpStep(
    string Title,
    string Description,
    HelpTarget? Target = null,
    string? ActionLabel = null)
{
    public bool HasAction => Target.HasValue;
}
