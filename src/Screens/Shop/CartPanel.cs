/*
 * Builds the shop cart column as a DockPanel from one ShopUi snapshot: a header, a bottom-docked
 * checkout button, total row and divider, and a fill area holding either an empty-cart hint or a
 * scrolling list of line rows. Steppers and remove buttons call ShopController directly, and
 * checkout calls the caller's onCheckout. Nothing is bound to ui, so cart changes appear only when
 * Build is called again.
 */
using System;
using BrareTec.Screens.Salon;
using BrareTec.Shop;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Shop
{
	/// <summary>Cart column: lines with +/- steppers, then the sticky total and checkout.</summary>
	internal static class CartPanel
	{
		public static System.Windows.UIElement Build(ShopUi ui, string currency, System.Globalization.CultureInfo culture, ShopController controller, System.Action onCheckout)
		{
			var dock = new System.Windows.Controls.DockPanel();
			var header = Ux.Text(VerticalStrings.ShopCart, "Garvora.Text.Section", null, true);
			header.VerticalAlignment = System.Windows.VerticalAlignment.Center;
			// The Clear button is left out for an empty cart, so top is then the bare header; the
			// cast gives both branches the UIElement type.
			var top = ui.Lines.Count > 0
				? (System.Windows.UIElement)Ux.Split(header, Ux.Button(VerticalStrings.ShopClear, null, controller.Clear))
				: header;
			// Margin is set through a FrameworkElement pattern because top is typed as UIElement,
			// which has no Margin.
			if (top is System.Windows.FrameworkElement fe) { fe.Margin = new System.Windows.Thickness(12, 4, 12, 4); }
			System.Windows.Controls.DockPanel.SetDock(top, System.Windows.Controls.Dock.Top);
			dock.Children.Add(top);

			// Checkout is enabled only with at least one line and no submission in flight, so a
			// second submit can't start while Submitting is true.
			var checkout = Ux.Button(VerticalStrings.ShopCheckout, null, onCheckout, ButtonKind.Primary, ui.Lines.Count > 0 && !ui.Submitting);
			checkout.MinHeight = 52;
			checkout.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
			checkout.Margin = new System.Windows.Thickness(12, 0, 12, 12);
			// While submitting, a spinner replaces the button's label.
			if (ui.Submitting) { checkout.Content = new Spinner { Width = 22, Height = 22 }; }
			// Bottom-docked children stack upward in add order: checkout lands at the very bottom,
			// then the total row above it, then the divider above that.
			System.Windows.Controls.DockPanel.SetDock(checkout, System.Windows.Controls.Dock.Bottom);
			dock.Children.Add(checkout);
			var total = Ux.Text(ModeChrome.Money(ui.Total, currency, culture), "Garvora.Text.Title", null, true);
			total.Margin = new System.Windows.Thickness(8, 0, 0, 0);
			var totalLabel = Ux.Text(VerticalStrings.ShopTotal, "Garvora.Text.Section", null, false);
			totalLabel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
			var totalRow = Ux.Row(new System.Windows.UIElement[]
			{
				totalLabel,
				total
			});
			totalRow.Margin = new System.Windows.Thickness(12);
			System.Windows.Controls.DockPanel.SetDock(totalRow, System.Windows.Controls.Dock.Bottom);
			dock.Children.Add(totalRow);
			var divider = Ux.Divider();
			System.Windows.Controls.DockPanel.SetDock(divider, System.Windows.Controls.Dock.Bottom);
			dock.Children.Add(divider);

			// DockPanel stretches its last added child over the remaining space, so the hint or
			// the list must be added after all docked parts.
			if (ui.Lines.Count == 0)
			{
				var hint = Ux.Muted(VerticalStrings.ShopEmptyCart);
				hint.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
				hint.VerticalAlignment = System.Windows.VerticalAlignment.Center;
				dock.Children.Add(hint);
				return dock;
			}

			var list = new System.Windows.Controls.StackPanel();
			foreach (var line in ui.Lines)
			{
				list.Children.Add(Line(line, currency, culture, controller));
				// A divider follows every line, including the last one.
				list.Children.Add(Ux.Divider());
			}
			// Only the list scrolls, keeping the header, total and checkout in view however many
			// lines there are.
			dock.Children.Add(new System.Windows.Controls.ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Content = list });
			return dock;
		}

		/// <summary>
		/// Builds one cart row; quantity and removal changes go to the controller by ItemId, and
		/// the cart's reaction to them is decided by ShopController.
		/// </summary>
		private static System.Windows.UIElement Line(CartLine line, string currency, System.Globalization.CultureInfo culture, ShopController controller)
		{
			var lineName = Ux.Text(line.Name, "Garvora.Text.Body", null, true);
			lineName.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
			var info = Ux.Column(0, lineName, Ux.Caption(ModeChrome.Money(line.UnitPrice, currency, culture)));
			info.VerticalAlignment = System.Windows.VerticalAlignment.Center;
			var minus = Ux.IconButton("\uE738", "−", null, () => controller.ChangeQty(line.ItemId, -1));
			var qty = Ux.Text(line.Qty.ToString(culture), "Garvora.Text.Section", null, false);
			qty.VerticalAlignment = System.Windows.VerticalAlignment.Center;
			qty.MinWidth = 24;
			qty.TextAlignment = System.Windows.TextAlignment.Center;
			var plus = Ux.IconButton("\uE710", "+", null, () => controller.ChangeQty(line.ItemId, 1));
			var total = Ux.Text(ModeChrome.Money(line.LineTotal, currency, culture), "Garvora.Text.Body", null, true);
			total.VerticalAlignment = System.Windows.VerticalAlignment.Center;
			total.Margin = new System.Windows.Thickness(4, 0, 0, 0);
			var remove = Ux.IconButton("\uE74D", VerticalStrings.ShopClear, null, () => controller.RemoveLine(line.ItemId));
			var controls = Ux.Row(new[] { (System.Windows.UIElement)minus, qty, plus, total, remove });
			controls.VerticalAlignment = System.Windows.VerticalAlignment.Center;
			var row = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(12, 6, 12, 6) };
			System.Windows.Controls.DockPanel.SetDock(controls, System.Windows.Controls.Dock.Right);
			// controls is added before info so that info, as the last child, takes the leftover
			// width and its name trims with an ellipsis instead of pushing the buttons out.
			row.Children.Add(controls);
			row.Children.Add(info);
			return row;
		}
	}
}
