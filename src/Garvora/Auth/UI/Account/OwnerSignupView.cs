/*
 * Drives an owner's company setup through the signup flow, rebuilding the form from the flow's
 * step, error and result on every change. Creating a company or checking again only writes the
 * entered values into the flow and calls ContinueAsync. The flow's Changed event then brings the
 * next render.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Auth.Account;
using Garvora.Auth.UI.Strings;

namespace Garvora.Auth.UI.Account;

/// <summary>
/// The company setup form over an <see cref="OwnerSignupFlow"/>: the company form at the first
/// step, a note and "check again" at a waiting step. <see cref="Started"/> fires once the company
/// exists, <see cref="Closed"/> when the owner closes the form.
/// </summary>
public sealed class OwnerSignupView : UserControl
{
    /// <summary>
    /// Order matters here: the combo box items follow this array, and the selected index maps
    /// straight back to the type key. Labels are functions, so their texts are read at render time.
    /// </summary>
    private static readonly (string Type, Func<string> Label)[] Types =
    [
        ("restaurant", () => OwnerSignupStrings.TypeRestaurant),
        ("salon", () => OwnerSignupStrings.TypeSalon),
        ("shop", () => OwnerSignupStrings.TypeShop),
    ];

    private readonly OwnerSignupFlow _flow;
    private readonly string? _brand;

    public event Action? Started;
    public event Action? Closed;

    public OwnerSignupView(OwnerSignupFlow flow, string? brand)
    {
        _flow = flow;
        _brand = brand;
        // Changes are posted to the dispatcher, since the flow may raise them off the UI thread.
        flow.Changed += () => Dispatcher.BeginInvoke(Render);
        Render();
    }

    private void Render()
    {
        // Once the flow has a result, the view only raises Started and keeps its current content.
        if (_flow.Result is not null)
        {
            Started?.Invoke();
            return;
        }
        var error = Views.Error();
        Views.Show(error, _flow.Error is { } e ? OwnerSignupStrings.Failed(e) : null);
        var column = Views.Column(Views.Title(_brand ?? OwnerSignupStrings.CompanyTitle));
        if (_flow.Step is OwnerSignupStep.CreateOwner or OwnerSignupStep.NoCompany)
        {
            var name = new TextBox { Text = _flow.CompanyName };
            var type = new ComboBox { ItemsSource = Types.Select(t => t.Label()).ToList() };
            // An unknown or empty type gives FindIndex -1, which Math.Max turns into 0, so
            // "restaurant" is preselected.
            type.SelectedIndex = Math.Max(0, Array.FindIndex(Types, t => t.Type == _flow.BusinessType));
            column.Children.Add(Views.Labeled(OwnerSignupStrings.CompanyName, name));
            column.Children.Add(Views.Labeled(OwnerSignupStrings.BusinessType, type));
            column.Children.Add(error);
            column.Children.Add(Views.Button(OwnerSignupStrings.Create, () =>
            {
                _flow.CompanyName = name.Text;
                // When nothing is selected, the index is -1 and likewise falls back to the first
                // type.
                _flow.BusinessType = Types[Math.Max(0, type.SelectedIndex)].Type;
                _ = _flow.ContinueAsync();
            }));
        }
        else
        {
            column.Children.Add(Views.Text(_flow.Step switch
            {
                OwnerSignupStep.Activation => OwnerSignupStrings.StepActivation,
                OwnerSignupStep.Verification => OwnerSignupStrings.StepVerification,
                OwnerSignupStep.Billing => OwnerSignupStrings.StepBilling,
                _ => OwnerSignupStrings.StepNoCompany,
            }));
            column.Children.Add(error);
            // Waiting steps get "check again", which calls ContinueAsync again to ask for
            // progress.
            if (_flow.Step != OwnerSignupStep.NoCompany)
                column.Children.Add(Views.Button(OwnerSignupStrings.CheckAgain, () => _ = _flow.ContinueAsync()));
        }
        // Close is offered at every step; what closing does is left to the Closed handler.
        column.Children.Add(Views.Button(OwnerSignupStrings.Close, () => Closed?.Invoke()));
        Content = new ScrollViewer { Content = column, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
