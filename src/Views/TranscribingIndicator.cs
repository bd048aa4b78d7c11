/*
 * Draws a busy indicator: a faint full ring, a brighter arc moving over it, and three dots in a
 * row through the center. Angles, dot scale and dot opacity come from ProcessingMotion as
 * functions of stopwatch seconds. A render-priority timer asks for a repaint about every 33 ms.
 * UpdateAnimation keeps the timer and stopwatch running only while the control is attached,
 * active, visible and not in reduced-motion mode; otherwise it shows a still frame.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Selvedor.Services;

namespace Selvedor.Views;

public sealed class TranscribingIndicator : Control
{
	public static readonly StyledProperty<bool> IsActiveProperty =
		AvaloniaProperty.Register<TranscribingIndicator, bool>(nameof(IsActive));

	public static readonly StyledProperty<bool> ReduceMotionProperty =
		AvaloniaProperty.Register<TranscribingIndicator, bool>(nameof(ReduceMotion));

	public static readonly StyledProperty<IBrush?> ForegroundProperty =
		AvaloniaProperty.Register<TranscribingIndicator, IBrush?>(nameof(Foreground), Brushes.MediumSlateBlue);

	public static readonly StyledProperty<double> StrokeThicknessProperty =
		AvaloniaProperty.Register<TranscribingIndicator, double>(nameof(StrokeThickness), 3d);

	private readonly DispatcherTimer _timer;
	private readonly Stopwatch _clock = new();
	private bool _attached;

	public TranscribingIndicator()
	{
		_timer = new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Render, (_, _) =>
		{
			// IsEffectivelyVisible also accounts for hidden ancestors, so ticks under a hidden
			// parent skip the repaint.
			if (IsEffectivelyVisible)
				InvalidateVisual();
		});
		// The timer stays stopped until UpdateAnimation decides it should run.
		_timer.Stop();
	}

	public bool IsActive { get => GetValue(IsActiveProperty); set => SetValue(IsActiveProperty, value); }
	public bool ReduceMotion { get => GetValue(ReduceMotionProperty); set => SetValue(ReduceMotionProperty, value); }
	public IBrush? Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
	public double StrokeThickness { get => GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }

	/// <summary>
	/// True exactly while the repaint timer is running.
	/// </summary>
	public bool IsAnimationRunning => _timer.IsEnabled;
	public TimeSpan Elapsed => _clock.Elapsed;

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		_attached = true;
		UpdateAnimation();
	}

	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		_attached = false;
		UpdateAnimation();
		base.OnDetachedFromVisualTree(e);
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		// The null check covers property changes that arrive before the constructor body has
		// assigned _timer.
		if (_timer is not null && (change.Property == IsActiveProperty || change.Property == IsVisibleProperty || change.Property == ReduceMotionProperty))
			UpdateAnimation();
	}

	private void UpdateAnimation()
	{
		if (_attached && IsActive && IsVisible && !ReduceMotion)
		{
			// Start on a stopwatch that is already running does nothing, so repeated updates keep
			// the animation phase.
			_clock.Start();
			_timer.Start();
		}
		else
		{
			_timer.Stop();
			// Resetting the stopwatch to zero makes a restart begin at phase zero and draws the
			// still arc at zero seconds.
			_clock.Reset();
		}
		// Repaints so the switch between moving and still frames shows at once.
		InvalidateVisual();
	}

	public override void Render(DrawingContext context)
	{
		base.Render(context);
		var foreground = Foreground ?? Brushes.MediumSlateBlue;
		var stroke = Math.Max(1d, StrokeThickness);
		// The stroke is subtracted so the stroke stays inside the bounds. For example, 40×30
		// bounds with stroke 3 give diameter 27 and radius 13.5.
		var diameter = Math.Min(Bounds.Width, Bounds.Height) - stroke;
		// A control too small for its stroke draws nothing.
		if (diameter <= 0)
			return;

		var center = new Point(Bounds.Width / 2d, Bounds.Height / 2d);
		var radius = diameter / 2d;
		var seconds = _clock.Elapsed.TotalSeconds;
		using (context.PushOpacity(0.22))
			context.DrawEllipse(null, new Pen(foreground, stroke), center, radius, radius);

		var sweep = ProcessingMotion.ArcSweepDegrees(seconds);
		var start = ProcessingMotion.ArcStartDegrees(seconds);
		context.DrawGeometry(null, new Pen(foreground, stroke, lineCap: PenLineCap.Round), CreateArc(center, radius, start, sweep));

		// Dots are 13% of the radius, with a minimum of 1.2. With radius 13.5, the dot radius is
		// 1.755 and the spacing is about 5.09.
		var dotRadius = Math.Max(1.2, radius * 0.13);
		var spacing = dotRadius * 2.9;
		for (var index = 0; index < 3; index++)
		{
			// When inactive or in reduced motion, the dots stay at a fixed scale of 0.85 and
			// opacity of 0.6.
			var scale = IsActive && !ReduceMotion ? ProcessingMotion.DotScale(index, seconds) : 0.85;
			var opacity = IsActive && !ReduceMotion ? ProcessingMotion.DotOpacity(index, seconds) : 0.6;
			// (index - 1) gives offsets of -1, 0 and 1, so the middle dot sits on the center.
			var dotCenter = new Point(center.X + (index - 1) * spacing, center.Y);
			using (context.PushOpacity(opacity))
				context.DrawEllipse(foreground, null, dotCenter, dotRadius * scale, dotRadius * scale);
		}
	}

	private static StreamGeometry CreateArc(Point center, double radius, double startDegrees, double sweepDegrees)
	{
		static Point PointOnCircle(Point center, double radius, double degrees)
		{
			// Subtracting 90 puts 0 degrees at the top. Because screen y grows downward, rising
			// angles move clockwise.
			var radians = (degrees - 90) * Math.PI / 180;
			return new Point(center.X + radius * Math.Cos(radians), center.Y + radius * Math.Sin(radians));
		}

		var geometry = new StreamGeometry();
		using var geometryContext = geometry.Open();
		var start = PointOnCircle(center, radius, startDegrees);
		var end = PointOnCircle(center, radius, startDegrees + sweepDegrees);
		geometryContext.BeginFigure(start, false);
		// A sweep over 180 degrees needs the large-arc flag; otherwise the shorter arc between the
		// same points would be drawn.
		geometryContext.ArcTo(end, new Size(radius, radius), 0, sweepDegrees > 180, SweepDirection.Clockwise);
		geometryContext.EndFigure(false);
		return geometry;
	}
}
