/*
 * Draws two WPF chart elements straight in OnRender instead of composing child controls.
 * BarSparkline draws one bar per bucket, and HourPairBars draws a previous-period and
 * current-period pair for each hour. Both scale against the largest value taken in the
 * constructor, so the data is fixed for the element's life, and both keep a minimum bar height so
 * a zero still shows a stub. A tooltip follows the pointer by mapping its X position to an index
 * over equal-width slices, and the fill brushes come from dynamic resources and trigger a
 * re-render when they change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BrareTec.Analytics;

namespace BrareTec.Screens.Analytics;

/// <summary>Вся динамика одним штрихом высотой 72 dip.</summary>
internal sealed class BarSparkline : FrameworkElement
{
	private const double Gap = 2;
	private const double MinBar = 4;
	/// <summary>
	/// Bars span MinBar to 72 dip: a stub is always drawn, and the tallest bar fills the height.
	/// </summary>
	private const double Range = 72.0 - MinBar;

	private readonly IReadOnlyList<FinanceMath.Bucket> _points;
	private readonly double _max;
	private readonly ToolTip _tip = new();

	public BarSparkline(IReadOnlyList<FinanceMath.Bucket> points)
	{
		_points = points;
		// Empty input gives 0, and then OnRender draws only the background.
		_max = points.Count == 0 ? 0 : points.Max(p => p.Value);
		Height = 72;
		SetResourceReference(FillProperty, "Garvora.Brand.Accent.Brush");
		ToolTip = _tip;
		ToolTipService.SetInitialShowDelay(this, 0);
		ToolTipService.SetPlacement(this, System.Windows.Controls.Primitives.PlacementMode.Mouse);
		MouseMove += OnMouseMove;
	}

	public static readonly DependencyProperty FillProperty =
		DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(BarSparkline),
			new FrameworkPropertyMetadata(Brushes.SteelBlue, FrameworkPropertyMetadataOptions.AffectsRender));

	public Brush Fill
	{
		get => (Brush)GetValue(FillProperty);
		set => SetValue(FillProperty, value);
	}

	/// <summary>
	/// Total width minus the gaps, split evenly and never below 1; for example 10 points across 200
	/// dip give (200 − 18) / 10 = 18.2.
	/// </summary>
	private double BarWidth => _points.Count == 0 ? 0 : Math.Max(1, (ActualWidth - Gap * (_points.Count - 1)) / _points.Count);

	protected override void OnRender(DrawingContext dc)
	{
		// A transparent fill over the whole area makes the gaps between bars hit-testable, so
		// MouseMove fires anywhere on the chart.
		dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
		if (_points.Count == 0 || _max <= 0) return;
		var width = BarWidth;
		// Spreads the bars so the first starts at 0 and the last ends at the right edge; with 200
		// dip and 10 bars of 18.2 the step is 181.8 / 9 = 20.2, that is width plus Gap.
		var step = _points.Count == 1 ? 0 : (ActualWidth - width) / (_points.Count - 1);
		for (var i = 0; i < _points.Count; i++)
		{
			// Negative values clamp to 0 and draw only the MinBar stub.
			var value = Math.Clamp(_points[i].Value / _max, 0, 1);
			// A value at half the maximum gives 4 + 68 × 0.5 = 38 dip.
			var barHeight = MinBar + Range * value;
			var radius = Math.Min(Gap, width / 2);
			dc.DrawRoundedRectangle(Fill, null,
				new Rect(i * step, ActualHeight - barHeight, width, barHeight), radius, radius);
		}
	}

	private void OnMouseMove(object sender, MouseEventArgs e)
	{
		if (_points.Count == 0 || ActualWidth <= 0) return;
		// Pointer X at 150 of 200 dip with 10 points gives floor(7.5) = 7; the clamp keeps the
		// right edge inside the list.
		var index = (int)Math.Clamp(
			Math.Floor(e.GetPosition(this).X / ActualWidth * _points.Count), 0, _points.Count - 1);
		_tip.Content = $"{_points[index].Key}: {FinanceFormat.Fmt(_points[index].Value)}";
	}
}

/// <summary>Текущий и прошлый периоды — две серии. Два соседних столбца на час не дают накладываться
/// друг на друга и оставляют читабельной каждую из серий в отдельности.</summary>
internal sealed class HourPairBars : FrameworkElement
{
	private const double Gap = 3;
	private const double MinBar = 2;
	/// <summary>
	/// Heights run from MinBar to 86 dip, the element's height.
	/// </summary>
	private const double Range = 86 - MinBar;

	private readonly IReadOnlyList<FinanceMath.HourRow> _hours;
	private readonly double _max;
	private readonly string _todayLabel;
	private readonly string _weekLabel;
	private readonly ToolTip _tip = new();

	public HourPairBars(IReadOnlyList<FinanceMath.HourRow> hours, string todayLabel, string weekLabel)
	{
		_hours = hours;
		_max = hours.Count == 0 ? 0 : hours.Max(h => Math.Max(h.Today, h.WeekAgo));
		_todayLabel = todayLabel;
		_weekLabel = weekLabel;
		Height = 86;
		SetResourceReference(TodayFillProperty, "Garvora.Brand.Accent.Brush");
		SetResourceReference(WeekFillProperty, "Garvora.Brand.Border.Brush");
		ToolTip = _tip;
		ToolTipService.SetInitialShowDelay(this, 0);
		ToolTipService.SetPlacement(this, System.Windows.Controls.Primitives.PlacementMode.Mouse);
		MouseMove += OnMouseMove;
	}

	public static readonly DependencyProperty TodayFillProperty =
		DependencyProperty.Register(nameof(TodayFill), typeof(Brush), typeof(HourPairBars),
			new FrameworkPropertyMetadata(Brushes.SteelBlue, FrameworkPropertyMetadataOptions.AffectsRender));

	public static readonly DependencyProperty WeekFillProperty =
		DependencyProperty.Register(nameof(WeekFill), typeof(Brush), typeof(HourPairBars),
			new FrameworkPropertyMetadata(Brushes.LightGray, FrameworkPropertyMetadataOptions.AffectsRender));

	public Brush TodayFill { get => (Brush)GetValue(TodayFillProperty); set => SetValue(TodayFillProperty, value); }
	public Brush WeekFill { get => (Brush)GetValue(WeekFillProperty); set => SetValue(WeekFillProperty, value); }

	protected override void OnRender(DrawingContext dc)
	{
		dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
		if (_hours.Count == 0 || _max <= 0) return;
		// The slot for each hour is at least MinBar wide; 24 hours across 600 dip give (600 − 69)
		// / 24 ≈ 22.1.
		var width = Math.Max(MinBar, (ActualWidth - Gap * (_hours.Count - 1)) / _hours.Count);
		// Each slot holds two bars with 1 dip between them; the 22.1 dip slot gives bars of about
		// 10.6 dip.
		var pair = Math.Max(1, (width - 1) / 2);
		var radius = Math.Min(2, pair / 2);
		for (var i = 0; i < _hours.Count; i++)
		{
			var x = i * (width + Gap);
			// Last week's bar goes on the left and today's to the right of it, both scaled against
			// the same maximum so they compare directly.
			var weekHeight = MinBar + Range * Math.Clamp(_hours[i].WeekAgo / _max, 0, 1);
			var todayHeight = MinBar + Range * Math.Clamp(_hours[i].Today / _max, 0, 1);
			dc.DrawRoundedRectangle(WeekFill, null,
				new Rect(x, ActualHeight - weekHeight, pair, weekHeight), radius, radius);
			dc.DrawRoundedRectangle(TodayFill, null,
				new Rect(x + pair + 1, ActualHeight - todayHeight, pair, todayHeight), radius, radius);
		}
	}

	private void OnMouseMove(object sender, MouseEventArgs e)
	{
		if (_hours.Count == 0 || ActualWidth <= 0) return;
		var index = (int)Math.Clamp(
			Math.Floor(e.GetPosition(this).X / ActualWidth * _hours.Count), 0, _hours.Count - 1);
		var hour = _hours[index];
		// Hours use two digits, so 7 shows as "07:00".
		_tip.Content = $"{hour.Hour:D2}:00 · {_todayLabel}: {FinanceFormat.Fmt(hour.Today)} · {_weekLabel}: {FinanceFormat.Fmt(hour.WeekAgo)}";
	}
}
