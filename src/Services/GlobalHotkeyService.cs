using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;

namespace Selvedor.Services;

public interface IGlobalHotkeyService
{
    event EventHandler? KeyPressed;
    event EventHandler? KeyReleased;
    void Start(GlobalShortcut shortcut);
    void Stop();
}

/// <summary>
/// Distinct bits let modifiers combine: Control|Shift is 5, Alt|Windows is 10.
/// </summary>
[Flags]
public enum ShortcutModifiers
{
    None = 0,
    Control = 1,
    Alt = 2,
    Shift = 4,
    Windows = 8,
}
