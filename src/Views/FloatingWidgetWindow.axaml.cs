/*
 * A small floating window whose button either opens the library or drags the window, and which
 * keeps a companion live transcript window in step with it. Presses on the button are caught in
 * the tunnel phase: a left double click, Enter or Space raises OpenLibraryRequested, while a
 * single left press is stored and becomes a window drag once the pointer moves far enough. The
 * transcript window is created lazily and is shown, hidden or moved whenever this window's
 * visibility or position changes or the view model's preview or motion settings change. It is
 * closed along with this window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Selvedor.ViewModels;
using System.ComponentModel;

namespace Selvedor.Views;

public partial class FloatingWidgetWindow : Window
{
    /// <summary>
    /// BeginMoveDrag needs the original press event, so it is kept until release, capture loss or
    /// the start of a drag.
    /// </summary>
    private PointerPressedEventArgs? _press;
    private Point _pressPosition;
    private MainWindowViewModel? _viewModel;
    private LiveTranscriptWindow? _transcriptWindow;
    /// <summary>
    /// Stops later notifications from recreating or showing the transcript window after close.
    /// </summary>
    private bool _closed;

    public FloatingWidgetWindow()
    {
        InitializeComponent();
        WidgetOpenButton.AddHandler(PointerPressedEvent, BeginGesture, RoutingStrategies.Tunnel);
        WidgetOpenButton.AddHandler(PointerMovedEvent, MoveGesture, RoutingStrategies.Tunnel);
        WidgetOpenButton.AddHandler(PointerReleasedEvent, (_, _) => _press = null, RoutingStrategies.Tunnel);
        WidgetOpenButton.PointerCaptureLost += (_, _) => _press = null;
        WidgetOpenButton.AddHandler(KeyDownEvent, (_, args) =>
        {
            if (args.Key is Key.Enter or Key.Space)
            {
                OpenLibraryRequested?.Invoke(this, EventArgs.Empty);
                args.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        DataContextChanged += (_, _) => ObserveViewModel();
        Opened += (_, _) => UpdateTranscriptWindow();
        PositionChanged += (_, _) => _transcriptWindow?.Reposition(this);
        PropertyChanged += (_, args) =>
        {
            if (args.Property == IsVisibleProperty)
            {
                UpdateTranscriptWindow();
            }
        };
        Closed += (_, _) =>
        {
            _closed = true;
            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged -= ViewModelChanged;
            }
            _transcriptWindow?.Close();
        };
    }

    public event EventHandler? OpenLibraryRequested;

    /// <summary>
    /// Detaches from the old view model first so a replaced DataContext keeps no stale handler; a
    /// DataContext of another type leaves _viewModel null, which hides the transcript window.
    /// </summary>
    private void ObserveViewModel()
    {
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= ViewModelChanged;
        }
        _viewModel = DataContext as MainWindowViewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += ViewModelChanged;
        }
        if (_transcriptWindow is not null)
        {
            _transcriptWindow.DataContext = DataContext;
        }
        UpdateTranscriptWindow();
    }

    private void ViewModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName is nameof(MainWindowViewModel.IsLivePreviewVisible)
                             or nameof(MainWindowViewModel.ReduceMotion))
        {
            UpdateTranscriptWindow();
        }
    }

    private void UpdateTranscriptWindow()
    {
        if (_closed)
        {
            return;
        }
        if (IsVisible && _viewModel?.IsLivePreviewVisible == true)
        {
            _transcriptWindow ??= new LiveTranscriptWindow { DataContext = DataContext };
            _transcriptWindow.ShowNear(this, _viewModel.ReduceMotion);
        }
        else
        {
            _transcriptWindow?.Hide();
        }
    }

    private void BeginGesture(object? sender, PointerPressedEventArgs args)
    {
        // Cleared first so a press with another button cannot leave an earlier press to drag from.
        _press = null;
        if (!args.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }
        if (args.ClickCount == 2)
        {
            OpenLibraryRequested?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            _press = args;
            _pressPosition = args.GetPosition(this);
        }
        args.Handled = true;
    }

    private void MoveGesture(object? sender, PointerEventArgs args)
    {
        if (_press is not { } press || !args.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }
        var delta = args.GetPosition(this) - _pressPosition;
        // Compares squared distance with 16, a 4-unit threshold: a move of (3,3) gives 18 and
        // drags, (2,3) gives 13 and does not.
        if (delta.X * delta.X + delta.Y * delta.Y < 16)
        {
            return;
        }
        // Cleared so each press starts at most one drag.
        _press = null;
        BeginOverlayMove(press);
    }

    protected virtual void BeginOverlayMove(PointerPressedEventArgs args)
    {
        BeginMoveDrag(args);
    }
}
