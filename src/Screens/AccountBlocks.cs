/*
 * Adds the company-setup prompt and the free-plan card to the account column. The setup card
 * appears only for the account owner while the window reports a missing company. The plan card is
 * always added, collapsed, so its place in the column is fixed. It is filled and shown later, only
 * when the plan counts as free and at least one limit comes back.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Garvora.Auth.UI.Account;
using Garvora.Auth.UI.Strings;
using BrareTec.Account;
using BrareTec.Session;
using BrareTec.Ui;
using Garvora.UI.Controls;

namespace BrareTec.Screens;

static class AccountBlocks
{
    public static void AddSetupAndPlan(Panel col, BusinessWindow window,
        BusinessSession session, string? currentPlan)
    {
        if (window.CompanyMissing && session.IsAccountOwner)
            col.Children.Add(ContinueSetup(window));
        var plan = FreePlan();
        col.Children.Add(plan);
        // The task is not awaited, so the screen is built without waiting for the plan data.
        if (FreePlanCard.IsFree(currentPlan)) FillFreePlanAsync(plan, window);
    }

    static UIElement ContinueSetup(BusinessWindow window)
    {
        var go = Ux.Button(OwnerSignupStrings.ContinueSetup, null, window.OpenCompanySetup,
            ButtonKind.Primary, fullWidth: true);
        // Fixed automation ID so UI automation can find the button.
        AutomationProperties.SetAutomationId(go, "owner-signup-continue");
        go.HorizontalAlignment = HorizontalAlignment.Left;
        return Card(Ux.Column(6,
            Ux.Text(OwnerSignupStrings.ContinueSetup, "Garvora.Text.Body", null, true, true),
            Ux.Caption(OwnerSignupStrings.CompanyTitle),
            go));
    }

    static Border FreePlan()
    {
        var card = Card(new StackPanel());
        card.Visibility = Visibility.Collapsed;
        // It stays collapsed and empty unless FillFreePlanAsync fills it.
        return card.TestId("account-free-plan");
    }

    static async Task FillFreePlanAsync(Border card, BusinessWindow window)
    {
        var limits = FreePlanCard.Limits(await window.FreePlanAsync());
        // With no limits, the card keeps its collapsed, empty state.
        if (limits.Count == 0) return;
        var col = Ux.Column(4,
            Ux.Text(OwnerSignupStrings.FreePlanTitle, "Garvora.Text.Body", null, true, true),
            Ux.Caption(OwnerSignupStrings.FreePlanHint));
        foreach (var (key, limit) in limits)
        {
            var line = AccountTexts.Limit(key, limit);
            // Keys with no text from AccountTexts.Limit are skipped. A shown row gets the test ID
            // "account-free-plan-" plus its key.
            if (line == null) continue;
            var row = Ux.Text("• " + line, "Garvora.Text.Body", null);
            // The accessible name is the text without the bullet prefix.
            AutomationProperties.SetName(row, line);
            col.Children.Add(row.TestId("account-free-plan-" + key));
        }
        card.Child = col;
        card.Visibility = Visibility.Visible;
    }

    static Border Card(UIElement content)
    {
        var card = new Border
        {
            Child = content,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 12),
            BorderThickness = new Thickness(1),
        };
        // Resource references rather than fixed brushes, so the card updates when these brand
        // resources change.
        card.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        card.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        return card;
    }
}
