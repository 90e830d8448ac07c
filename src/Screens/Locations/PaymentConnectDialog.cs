/*
 * Builds a modal credential form from the provider's field list and returns what was entered, or
 * null if the user cancels. Every editor writes into one shared `values` dictionary on each
 * change, and each write re-checks whether the confirm button may be enabled. The mode chips
 * rebuild themselves on every click so their selected state follows `mode`. When the user
 * confirms, blank entries are dropped and the rest are trimmed before being returned together with
 * the chosen mode.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;
namespace BrareTec.Screens.Locations
{
    /// <summary>
    /// The credential form for one payment provider. It generates itself from the provider's
    /// own field list, so adding a provider never means writing another connect dialog - and
    /// the secrets live in boxes that never echo them back.
    /// </summary>
    public static class PaymentConnectDialog
    {
        /// <summary>
        /// Values are keyed by each field's Key, and Mode holds whichever chip was last picked:
        /// "test" or "live".
        /// </summary>
        public sealed record Input(IReadOnlyDictionary<string, string> Values, string Mode);

        public static async Task<Input?> AskAsync(FrameworkElement anchor, PaymentProvider provider,
            Input? prefill = null)
        {
            // The prefill is copied into a fresh dictionary, so typing in the dialog never changes
            // the caller's Input, even when the dialog ends in a cancel.
            Dictionary<string, string> values = new(prefill?.Values
                                                    ?? new Dictionary<string, string>());
            // Without a prefill the dialog opens in test mode.
            string mode = prefill?.Mode ?? "test";

            GarvoraDialog dialog = new()
            {
                Title = provider.Name,
                PrimaryText = BusinessStrings.LocConnect,
                SecondaryText = BusinessStrings.Cancel,
                // A lost card form is worse than an inconvenient backdrop tap.
                CloseOnBackdrop = false,
            };

            WrapPanel                  modes    = Ux.Wrap();
            // A key that was never typed counts as missing, and so does whitespace-only text. For
            // example, with two required fields and only one filled, this returns false.
            bool AllRequiredFilled()
                => provider.Fields.Where(f => !f.Optional)
                           .All(f => !string.IsNullOrWhiteSpace(values.GetValueOrDefault(f.Key)));

            void RefreshChrome()
                => dialog.IsPrimaryEnabled = AllRequiredFilled();

            // The panel is cleared before the chips are re-added, so only two chips ever exist,
            // each marked selected by comparing against the current `mode`.
            void RefreshModes()
            {
                modes.Children.Clear();
                modes.Children.Add(Ux.Chip(BusinessStrings.LocModeTest, mode == "test",
                    null, () => { mode = "test"; RefreshModes(); }));
                modes.Children.Add(Ux.Chip(BusinessStrings.LocModeLive, mode == "live",
                    null, () => { mode = "live"; RefreshModes(); }));
            }
            RefreshModes();

            StackPanel panel = new() { MinWidth = 480 };
            panel.Children.Add(modes);

            foreach (PaymentCredField field in provider.Fields)
            {
                // This title serves as both the visible caption and the accessible name, so screen
                // readers also announce the optional marker.
                string   title    = field.Label + (field.Optional ? " (" + BusinessStrings.LocOptional + ")" : "");
                Control  editor;

                if (field.Secret)
                {
                    PasswordBox pb = new()
                    {
                        Password = values.GetValueOrDefault(field.Key, ""),
                        Padding  = new Thickness(6), MinHeight = 36,
                    };
                    // Never a label that repeats the secret back - just the typed bullets.
                    pb.PasswordChanged += (_, _) => { values[field.Key] = pb.Password; RefreshChrome(); };
                    editor = pb;
                }
                else
                {
                    TextBox tb = new()
                    {
                        Text = values.GetValueOrDefault(field.Key, ""),
                        Padding = new Thickness(6), MinHeight = 36,
                    };
                    // Raw text is stored on every keystroke; trimming happens only when the result
                    // is returned.
                    tb.TextChanged += (_, _) => { values[field.Key] = tb.Text; RefreshChrome(); };
                    editor = tb;
                }

                AutomationProperties.SetName(editor, title);

                StackPanel column = Ux.Column(2);
                column.Children.Add(Ux.Caption(title));
                column.Children.Add(editor);
                column.Margin = new Thickness(0, 3, 0, 3);
                panel.Children.Add(column);
            }

            // A provider that is not live yet can still hold the settings, but must not look
            // as if a charge will actually work.
            if (!provider.Live)
            {
                panel.Children.Add(Ux.Text(BusinessStrings.LocNotTested,
                    "Garvora.Text.Caption", Ux.Rgb(0xD97706), italic: true));
            }

            dialog.Content = panel;
            // This call is needed because the prefilled Password and Text are set before their
            // handlers are attached, so no change event has fired yet to set the initial button
            // state.
            RefreshChrome();

            // A false result means the dialog was dismissed, and everything typed is discarded.
            if (!await GarvoraDialogs.ShowAsync(anchor, dialog))
                return null;

            // Blank entries are omitted rather than stored empty. For example, {a:" x ", b:""}
            // becomes {a:"x"}. Prefill keys that are not in the provider's fields still pass
            // through.
            return new Input(values.Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
                                   .ToDictionary(kv => kv.Key, kv => kv.Value.Trim()), mode);
        }
    }
}
