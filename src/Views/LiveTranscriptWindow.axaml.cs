/*
 * Shows a live transcript card in a window placed beside a floating widget. ShowNear repositions
 * on every call; only the first call while hidden shows the window, sets LiveActivity.IsActive and
 * fades and slides the card in, unless reduceMotion is set. FollowTranscript scrolls to the end as
 * content grows, if the reader was near the bottom. Hiding the window clears
 * LiveActivity.IsActive.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Selvedor.Views;

public partial class LiveTranscriptWindow : Window
{
    /// <summary>
    /// The cast throws if the card's RenderTransform is not a TranslateTransform.
    /// </summary>
    private TranslateTransform EntranceOffset => (TranslateTransform)TranscriptCard.RenderTransform!;

    public LiveTranscriptWindow()
    {
        InitializeComponent();
        PropertyChanged += (_, args) =>
        {
            if (args.Property == IsVisibleProperty && !IsVisible)
                LiveActivity.IsActive = false;
        };
    }

    public void ShowNear(FloatingWidgetWindow widget, bool reduceMotion)
    {
        Reposition(widget);
        if (IsVisible)
        {
            // Keep the already-presented panel stable while live words update.
            if (reduceMotion)
            {
                TranscriptCard.Transitions = null;
                EntranceOffset.Transitions = null;
                TranscriptCard.Opacity = 1;
                EntranceOffset.Y = 0;
            }

            return;
        }

        TimeSpan duration = reduceMotion ? TimeSpan.Zero : TimeSpan.FromMilliseconds(180);
        // Transitions are cleared first so the start values of opacity 0 and offset 6 are applied
        // at once instead of being animated.
        TranscriptCard.Transitions = null;
        EntranceOffset.Transitions = null;
        TranscriptCard.Opacity = reduceMotion ? 1 : 0;
        EntranceOffset.Y = reduceMotion ? 0 : 6;
        Show(widget);
        LiveActivity.IsActive = true;
        if (reduceMotion)
            return;

        TranscriptCard.Transitions =
        [
            new DoubleTransition
            {
                Property = OpacityProperty,
                Duration = duration,
                Easing = new CubicEaseOut()
            }
        ];
        EntranceOffset.Transitions =
        [
            new DoubleTransition
            {
                Property = TranslateTransform.YProperty,
                Duration = duration,
                Easing = new CubicEaseOut()
            }
        ];
        // Setting the end values in a later Render-priority callback lets the start values apply
        // first, so the transitions animate; if the window was hidden meanwhile, nothing changes.
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsVisible)
                return;
            TranscriptCard.Opacity = 1;
            EntranceOffset.Y = 0;
        }, DispatcherPriority.Render);
    }

    public void Reposition(FloatingWidgetWindow widget)
    {
        Screen? screen = widget.Screens.ScreenFromWindow(widget) ?? widget.Screens.Primary;
        if (screen is null)
            return;

        PixelRect bounds = screen.WorkingArea;
        double scaling = screen.Scaling;
        // For example, a 1200x800 pixel working area at scaling 2 is 600x400 units, giving 360x252
        // and 720x504 pixels.
        Width = Math.Min(360, bounds.Width / scaling);
        Height = Math.Min(252, bounds.Height / scaling);
        int widthPx = (int)Math.Ceiling(Width * scaling);
        int heightPx = (int)Math.Ceiling(Height * scaling);
        int widgetWidthPx = (int)Math.Ceiling(widget.Width * scaling);
        int x = widget.Position.X + widgetWidthPx;
        // The window goes left of the widget when placing it to the right would overflow the
        // working area.
        if (x + widthPx > bounds.Right)
            x = widget.Position.X - widthPx;
        Position = new PixelPoint(
            Math.Clamp(x, bounds.X, Math.Max(bounds.X, bounds.Right - widthPx)),
            Math.Clamp(widget.Position.Y, bounds.Y, Math.Max(bounds.Y, bounds.Bottom - heightPx)));
    }

    private void FollowTranscript(object? sender, ScrollChangedEventArgs args)
    {
        if (args.ExtentDelta.Y == 0)
            return;
        // For example, extent 1000 after a growth of 100 with a 300 viewport gives 600, so any
        // offset of 576 or more follows the new end.
        double previousBottom = TranscriptScroller.Extent.Height
            - args.ExtentDelta.Y - TranscriptScroller.Viewport.Height;
        const double edge = 24;
        if (TranscriptScroller.Offset.Y >= previousBottom - edge)
            TranscriptScroller.ScrollToEnd();
    }
}
