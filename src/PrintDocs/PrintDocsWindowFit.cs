/*
 * Sizes the parent window to the monitor's work area using plain arithmetic. For takes the
 * work-area width and height and returns a Fit with a size, lower bounds and a maximize flag,
 * which the caller applies to the window.
 */
using System;

namespace BrareTec.PrintDocs;

/// <summary>Поправка размера окна «Бланки печати» к рабочей области монитора: дом
/// рисуется с запасом и от узкого окна разъезжается, поэтому просторы берёт на себя
/// родительское окно — оно сужается до монитора и тянется.
/// Чистая математика без UI.</summary>
public static class PrintDocsWindowFit {
	/// <summary>Просторный размер в рабочей области.</summary>
	public const double PreferredWidth = 1366;
	public const double PreferredHeight = 860;

	/// <summary>Нижние границы окна; на меньшей рабочей области они ужимаются до
	/// размера окна (<see cref="For"/>).</summary>
	public const double MinWidth = 640;
	public const double MinHeight = 520;

	/// <summary>Воздух между окном и краями монитора.</summary>
	private const double Gap = 16;

	/// <summary>Размер и рамки родительского окна под рабочую область монитора.
	/// Узкий монитор (ширина меньше 1100 или высота меньше <see cref="MinWidth"/>) — окно
	/// максимизируется: дом всё равно сожмётся до своего минимума, а так «Печатать» остаётся
	/// в границах экрана.
	/// Нет размеров (<paramref name="workWidth"/> или <paramref name="workHeight"/> <= 0) —
	/// просторы: окно растягивает WPF, границы — от <see cref="MinWidth"/>/<see cref="MinHeight"/>.</summary>
	public static Fit For(double workWidth, double workHeight) {
		// An unknown work area gets the preferred size and fixed minimums, and is never maximized.
		if (workWidth <= 0 || workHeight <= 0)
			return new Fit(PreferredWidth, PreferredHeight, MinWidth, MinHeight, Maximize: false);
		// Example: a 1024 by 700 work area gives 1008 by 684, keeps the 640 by 520 minimums and
		// maximizes, because 1024 is under 1100.
		double width = Math.Min(PreferredWidth, Math.Max(320, workWidth - Gap));
		double height = Math.Min(PreferredHeight, Math.Max(240, workHeight - Gap));
		// Minimums are clamped to the chosen size, so they never exceed it.
		return new Fit(width, height,
			MinWidth: Math.Min(MinWidth, width), MinHeight: Math.Min(MinHeight, height),
			Maximize: workWidth < 1100 || workHeight < MinWidth);
	}

	public readonly record struct Fit(double Width, double Height, double MinWidth, double MinHeight, bool Maximize);
}
