/*
 * Reduces per-engine GPU utilization samples to one percentage for a given process, paired with a
 * status note that Display shows beside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selvedor.Models;

public sealed record GpuUsage(double? Percent, string Status)
{
    public string Display => Percent is { } percent
        ? $"Selvedor GPU engine: {percent:F1}% · {Status}"
        : $"GPU utilization unavailable · {Status}";

    public static GpuUsage FromEngines(IEnumerable<(string Name, double Utilization)> engines, int processId)
    {
        // Only engines named with the prefix pid_<processId>_ count, matched case-insensitively;
        // NaN and infinite readings are dropped, so pid_420_ never matches process 42.
        var values = engines
            .Where(engine => engine.Name.StartsWith($"pid_{processId}_", StringComparison.OrdinalIgnoreCase))
            .Select(engine => engine.Utilization)
            .Where(double.IsFinite)
            .ToArray();

        if (values.Length == 0) return new GpuUsage(null, "No process GPU engine counters reported by Windows");

        // Takes the busiest engine rather than a sum, clamped to 0–100, so readings 30 and 120
        // give 100.
        var percent = Math.Clamp(values.Max(), 0, 100);
        return new GpuUsage(percent, "busiest process engine; includes UI rendering, not proof of ASR acceleration");
    }
}
