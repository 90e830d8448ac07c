/*
 * Builds a modal dialog that collects a payment provider's credential fields plus a test/live
 * mode, and returns them, or null when the dialog is dismissed without confirming. One shared
 * values dictionary, seeded from the prefill, backs every editor. Each edit writes into it and
 * re-checks whether the primary button may be enabled. Blank entries are dropped and the rest
 * trimmed only when the result is built.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Locations;

/// <summary>
/// Подключение эквайринга — поля учётки выбранного провайдера и режим
/// тест/боевой. Пустые поля не отправляются.
/// </summary>
public static class PaymentConnectDialog
{
    /// <summary>Введённое; <paramref name="Mode"/> — <c>test</c> | <c>live</c>.</summary>
    public sealed record Input(IReadOnlyDictionary<string, string> Values, string Mode);

    public static Task<Input?> AskAsync(FrameworkElement anchor, PaymentProvider provider,
        Input? prefill = null)
    {
        // Copies the prefill entries so that edits made in the dialog never change the caller's
        // dictionary.
        var values = new Dictionary<string, string>(prefill?.Values ?? new Dictionary<string, string>());
        var mode = prefill?.Mode ?? "test";

        // Only required fields count. A required field filled with spaces alone still fails,
        // because the check uses IsNullOrWhiteSpace.
        bool Valid() => provider.Fields.Where(f => !f.Optional)
            .All(f => !string.IsNullOrWhiteSpace(values.GetValueOrDefault(f.Key)));

        var dialog = new GarvoraDialog
        {
            Title = provider.Name,
            PrimaryText = BusinessStrings.LocConnect,
            SecondaryText = BusinessStrings.Cancel,
            CloseOnBackdrop = false,
        };
        // Declared after the dialog because it assigns to the dialog's primary-button state.
        void Revalidate() => dialog.IsPrimaryEnabled = Valid();

        var modes = Ux.Wrap([]);
        // Rebuilds both chips on every click so that exactly one chip shows as selected, matching
        // the current mode.
        void FillModes()
        {
            modes.Children.Clear();
            modes.Children.Add(Ux.Chip(
                BusinessStrings.LocModeTest, mode == "test", null, () => { mode = "test"; FillModes(); }));
            modes.Children.Add(Ux.Chip(
                BusinessStrings.LocModeLive, mode == "live", null, () => { mode = "live"; FillModes(); }));
        }
        FillModes();

        var body = new StackPanel { MinWidth = 480 };
        body.Children.Add(modes);

        foreach (var field in provider.Fields)
        {
            var caption = field.Label
                          + (field.Optional ? " (" + BusinessStrings.LocOptional + ")" : string.Empty);
            Control editor;
            if (field.Secret)
            {
                var pb = new PasswordBox
                {
                    Password = values.GetValueOrDefault(field.Key, string.Empty),
                    Padding = new Thickness(6), MinHeight = 36,
                };
                // Every change is stored at once and revalidated, so the primary button tracks the
                // input live.
                pb.PasswordChanged += (_, _) => { values[field.Key] = pb.Password; Revalidate(); };
                editor = pb;
            }
            else
            {
                var tb = new TextBox
                {
                    Text = values.GetValueOrDefault(field.Key, string.Empty),
                    Padding = new Thickness(6), MinHeight = 36,
                };
                tb.TextChanged += (_, _) => { values[field.Key] = tb.Text; Revalidate(); };
                editor = tb;
            }
            AutomationProperties.SetName(editor, caption);

            var row = Ux.Column(2, Ux.Caption(caption), editor);
            row.Margin = new Thickness(0, 3, 0, 3);
            body.Children.Add(row);
        }
        // Warns when the provider has no live flag set.
        if (!provider.Live)
            body.Children.Add(Ux.Text(BusinessStrings.LocNotTested, "Garvora.Text.Caption",
                Ux.Rgb(0xd9_77_06)));

        dialog.Content = body;
        // Sets the starting button state, so a prefill missing a required field opens with Connect
        // disabled.
        Revalidate();

        return Run();

        async Task<Input?> Run()
        {
            // On confirm, a value of "  " is omitted and " abc " becomes "abc". Mode is passed
            // through unchanged.
            return await GarvoraDialogs.ShowAsync(anchor, dialog)
                ? new Input(values.Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
                    .ToDictionary(kv => kv.Key, kv => kv.Value.Trim()), mode)
                : null;
        }
    }
}
