/*
 * A sign-in form over a SignInFlow that disables itself while a call runs and shows the flow's
 * error code as text.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Auth.Screens;
using Garvora.Auth.UI.Strings;

namespace Garvora.Auth.UI;

/// <summary>E-mail and password sign-in (and social sign-in in the browser) over a <see cref="SignInFlow"/>.</summary>
public class SignInView : UserControl
{
    protected readonly SignInFlow Flow;
    protected readonly TextBox Email = new();
    protected readonly PasswordBox Password = new();
    protected readonly TextBlock ErrorText = Views.Error();
    protected readonly StackPanel Form;

    public SignInView(SignInFlow flow, string brand)
    {
        Flow = flow;
        // Subclasses find the children by position: the title at 0, then the e-mail row, the
        // password row, the error text, the sign-in button and the social button. The social
        // button always starts the "google" provider.
        Form = Views.Column(
            Views.Title(AuthStrings.SignInTitle(brand)),
            Views.Labeled(AuthStrings.Email, Email),
            Views.Labeled(AuthStrings.Password, Password),
            ErrorText,
            Views.Button(AuthStrings.SignIn, () => _ = flow.SignInAsync(Email.Text, Password.Password)),
            Views.Button(AuthStrings.Social, () => Views.OpenBrowser(flow.SocialStartUrl("google"))));
        Content = new ScrollViewer { Content = Form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Posted to the dispatcher, since Changed can fire off the UI thread. Disabling the whole
        // view blocks repeated submits while a call is busy.
        flow.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            IsEnabled = !flow.Busy;
            Views.Show(ErrorText, Views.SignInError(flow.Error));
        });
    }
}
