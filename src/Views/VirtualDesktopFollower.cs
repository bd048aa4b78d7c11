using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Selvedor.Services;

namespace Selvedor.Views;

/// <summary>
/// Keeps a small utility window attached to the current Windows workspace by polling while the
/// window is visible.
/// </summary>
public sealed class VirtualDesktopFollower : IDisposable
{
	private readonly Window _window;
	private readonly IVirtualDesktopService _desktops;
	private readonly DispatcherTimer _timer;
	private bool _reshowAttempted;

	public VirtualDesktopFollower(
		Window window,
		IVirtualDesktopService desktops,
		TimeSpan? interval = null)
	{
		_window = window ?? throw new ArgumentNullException(nameof(window));
		_desktops = desktops ?? throw new ArgumentNullException(nameof(desktops));
		// The default poll interval is 400 ms.
		_timer = new DispatcherTimer { Interval = interval ?? TimeSpan.FromMilliseconds(400) };
		_timer.Tick += (_, _) => FollowActiveDesktop();
		_window.PropertyChanged += WindowPropertyChanged;
		// The visibility handler sees only changes, so an already visible window starts the timer
		// here.
		if (_window.IsVisible)
			_timer.Start();
	}

	/// <summary>
	/// Idempotently reconciles the native window workspace and returns true only when a move or
	/// hide/show recovery occurred. The timer may call this repeatedly.
	/// </summary>
	public bool FollowActiveDesktop()
	{
		if (!_window.IsVisible || _window.TryGetPlatformHandle()?.Handle is not { } handle)
			return false;
		if (_desktops.IsOnCurrentDesktop(handle))
		{
			// Clearing the flag allows one more hide/show the next time the window falls off the
			// desktop.
			_reshowAttempted = false;
			return false;
		}
		if (_desktops.TryMoveToCurrentDesktop(handle))
			return true;
		// Only one hide/show is tried per stay off the current desktop, so a failing recovery does
		// not flicker the window on every tick.
		if (_reshowAttempted)
			return false;

		_reshowAttempted = true;
		_window.Hide();
		_window.Show();
		return true;
	}

	private void WindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
	{
		if (args.Property != Visual.IsVisibleProperty)
			return;
		if (_window.IsVisible)
			_timer.Start();
		else
			_timer.Stop();
	}

	public void Dispose()
	{
		_timer.Stop();
		// The window stays as it is; only polling and the subscription end.
		_window.PropertyChanged -= WindowPropertyChanged;
	}
}
