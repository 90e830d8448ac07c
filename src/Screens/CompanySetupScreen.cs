/*
 * Hosts the owner sign-up view for a flow, forwards its started and closed events to the caller,
 * and advances the flow on load while it is still at owner creation.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Garvora.Auth.Account;
using Garvora.Auth.UI.Account;

namespace BrareTec.Screens;

/// <summary>First-run company setup: wraps <see cref="OwnerSignupView"/>. Takes the prepared
/// <see cref="OwnerSignupFlow"/>, shows the owner-create form, then invokes <paramref name="onStarted"/>
/// with the flow's result once the view reports that the session has started.</summary>
public sealed class CompanySetupScreen : UserControl
{
    public CompanySetupScreen(OwnerSignupFlow flow, Action<BootstrapReply.Completed> onStarted, Action onClosed)
    {
        Flow = flow;

        OwnerSignupView view = new OwnerSignupView(flow, null);
        // Reads the flow's result only when Started fires, relying on it being set by then.
        view.Started  += () => onStarted(flow.Result!);
        view.Closed   += onClosed;
        Content       = view;

        if (flow.Step == OwnerSignupStep.CreateOwner)
        {
            // Begin the flow on load so the first status isn't an empty panel.
            Loaded += async (_, _) =>
            {
                // Checked again because Loaded can fire more than once and the step may have moved
                // on.
                if (flow.Step == OwnerSignupStep.CreateOwner)
                    await flow.ContinueAsync();
            };
        }
    }

    public OwnerSignupFlow Flow { get; }
}
