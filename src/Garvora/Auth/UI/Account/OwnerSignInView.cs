/*
 * Extends the plain sign-in form with an optional sign-up mode. After any successful sign-in or
 * sign-up, it checks for the owner's company. A completed company is handed out through Ready.
 * Otherwise the view swaps its content for the company form, and it returns to the sign-in form
 * when that form is closed.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Auth.Account;
using Garvora.Auth.Screens;
using Garvora.Auth.UI.Strings;

namespace Garvora.Auth.UI.Account;

/// <summary>
/// Owner sign-in with sign-up: after either, the owner's company is checked; a missing one is
/// created in the company form. <see cref="Ready"/> carries the company once it exists.
/// </summary>
public sealed class OwnerSignInView : SignInView
{
    private readonly OwnerSignupFlow _signup;
    private readonly TextBox _name = new();
    private readonly UIElement _nameRow;
    private readonly TextBlock _title;
    private bool _signingUp;

    public event EventHandler<BootstrapReply.Completed>? Ready;

    public OwnerSignInView(SignInFlow flow, OwnerSignupFlow signup, string brand) : base(flow, brand)
    {
        _signup = signup;
        // Index 0 of the base form is its title.
        _title = (TextBlock)Form.Children[0];
        _nameRow = Views.Labeled(AuthStrings.Name, _name);
        _nameRow.Visibility = Visibility.Collapsed;
        Form.Children.Insert(1, _nameRow);
        var signUpButton = Views.Button(AuthStrings.SignUp, () => _ = flow.SignUpAsync(Email.Text, Password.Password, _name.Text));
        signUpButton.Visibility = Visibility.Collapsed;
        // After the name row is inserted at index 1, index 5 is the sign-in button; before the
        // insert, index 5 would be the social button.
        var signInButton = (Button)Form.Children[5];
        Form.Children.Add(signUpButton);
        var toggle = new Button { Content = AuthStrings.NoAccount, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        toggle.Click += (_, _) =>
        {
            _signingUp = !_signingUp;
            _title.Text = _signingUp ? AuthStrings.SignUpTitle : AuthStrings.SignInTitle(brand);
            toggle.Content = _signingUp ? AuthStrings.HaveAccount : AuthStrings.NoAccount;
            // One toggle switches between the two modes: sign-up shows the name row and the
            // sign-up button and hides the sign-in button.
            _nameRow.Visibility = signUpButton.Visibility = _signingUp ? Visibility.Visible : Visibility.Collapsed;
            signInButton.Visibility = _signingUp ? Visibility.Collapsed : Visibility.Visible;
        };
        // The toggle is offered only when sign-up is allowed, since the flow refuses sign-up
        // otherwise.
        if (flow.Options.AllowSignup) Form.Children.Add(toggle);
        // SignedIn fires after sign-in and sign-up alike and may come off the UI thread.
        flow.SignedIn += _ => Dispatcher.BeginInvoke(async () => await AfterSignInAsync());
    }

    private async Task AfterSignInAsync()
    {
        try
        {
            if (await _signup.CheckAfterSignInAsync() is BootstrapReply.Completed company)
            {
                Ready?.Invoke(this, company);
                return;
            }
        }
        catch (HttpRequestException e)
        {
            // A failed check leaves the sign-in form in place and shows the message.
            Views.Show(ErrorText, OwnerSignupStrings.Failed(e.Message));
            return;
        }
        var form = new OwnerSignupView(_signup, null);
        // The company form raises Started only once its flow holds a result, so Result is set by
        // the time this handler runs.
        form.Started += () => Ready?.Invoke(this, _signup.Result!);
        form.Closed += () => Content = new ScrollViewer { Content = Form };
        Content = form;
    }
}
