/*
 * Record describing a GPU; Details joins its processor, driver, resolution and status into one
 * display line.
 */
namespace Selvedor.Models;

public sealed record GpuDevice(string Name, string Processor, string Driver, string Resolution, string Status)
{
    public string Details => $"{Processor} · driver {Driver} · {Resolution} · {Status}";
}
