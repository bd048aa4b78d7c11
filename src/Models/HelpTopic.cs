/*
 * A help topic with ordered steps; Keywords defaults to empty.
 */
using System.Collections.Generic;

namespace Selvedor.Models;

public sealed record HelpTopic(
    string Id,
    string Title,
    string Summary,
    IReadOnlyList<HelpStep> Steps,
    string Keywords = "");
