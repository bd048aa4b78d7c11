/*
 * Records that pair an input device number or an output device id with a display name.
 */
namespace Selvedor.Models;

public sealed record AudioInputDevice(int DeviceNumber, string Name);
public sealed record AudioOutputDevice(string Id, string Name);
