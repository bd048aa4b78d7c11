/*
 * Reads GPU inventory and per-process GPU engine utilization through WMI queries in root\CIMV2,
 * each run on a thread-pool task. Device rows from Win32_VideoController become GpuDevice records,
 * while engine rows named after a process id are passed to GpuUsage.FromEngines. Both paths share
 * the Query helper and its three-second timeout.
 */
using System.Management;
using System.Runtime.Versioning;
using Selvedor.Models;

namespace Selvedor.Services;

/// <summary>WMI-backed GPU inventory and per-process GPU engine counters.</summary>
public sealed class GpuTelemetryService : IGpuTelemetryService
{
    public Task<IReadOnlyList<GpuDevice>> GetDevicesAsync(CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<GpuDevice>>(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Unlike the usage path, inventory throws on unsupported platforms instead of
            // returning a message result.
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("GPU inventory currently supports Windows only.");
            return ReadDevices();
        }, cancellationToken);

    /// <summary>
    /// This overload measures the calling process itself.
    /// </summary>
    public Task<GpuUsage> GetUsageAsync(CancellationToken cancellationToken = default) =>
        GetUsageAsync(Environment.ProcessId, cancellationToken);

    public Task<GpuUsage> GetUsageAsync(int processId, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!OperatingSystem.IsWindows()) return new GpuUsage(null, "GPU counters currently support Windows only");
            // The platform test runs first, so off Windows even an invalid id gets the message
            // result. This exception is outside the catch filter below, so it reaches the caller.
            if (processId <= 0) throw new ArgumentOutOfRangeException(nameof(processId));
            try { return ReadUsage(processId); }
            catch (Exception exception) when (exception is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
            { return new GpuUsage(null, exception.Message); }
        }, cancellationToken);

    [SupportedOSPlatform("windows")]
    private static ManagementObjectSearcher Query(string query)
    {
        var scope = new ManagementScope(@"root\CIMV2");
        var select = new ObjectQuery(query);
        // Timeout bounds how long enumeration may wait. With ReturnImmediately false, the Get call
        // blocks until the query completes.
        var options = new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(3), ReturnImmediately = false };
        return new(scope, select, options);
    }

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<GpuDevice> ReadDevices()
    {
        using var searcher = Query("SELECT Name,VideoProcessor,DriverVersion,CurrentHorizontalResolution,CurrentVerticalResolution,Status FROM Win32_VideoController");
        using var results = searcher.Get();
        var list = new List<GpuDevice>();
        foreach (ManagementObject item in results)
        {
            // Null properties read as "Unknown", so a controller missing both resolution values
            // reports "Unknown × Unknown".
            string Value(string key) => item[key]?.ToString() ?? "Unknown";
            using (item) list.Add(new(Value("Name"), Value("VideoProcessor"), Value("DriverVersion"), $"{Value("CurrentHorizontalResolution")} × {Value("CurrentVerticalResolution")}", Value("Status")));
        }
        return list;
    }

    [SupportedOSPlatform("windows")]
    private static GpuUsage ReadUsage(int processId)
    {
        // In WQL LIKE, [_] matches a literal underscore. For example, pid 12 matches "pid_12_..."
        // but not "pid_123_...".
        using var searcher = Query($"SELECT Name,UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine WHERE Name LIKE 'pid_{processId}[_]%'");
        using var results = searcher.Get();
        var engines = new List<(string Name, double Value)>();
        foreach (ManagementObject item in results)
            using (item) engines.Add((item["Name"]?.ToString() ?? "", Convert.ToDouble(item["UtilizationPercentage"], System.Globalization.CultureInfo.InvariantCulture)));
        return GpuUsage.FromEngines(engines, processId);
    }
}
