/*
 * Hosts owner sign-in in one of two forms. One is a SignInFlow with owner-signup options plus an
 * OwnerSignupFlow, shown together in one view. The other is plain sign-in alone. Both use the same
 * backend over the given AuthServices, with the current language. Each forwards its view's
 * completion event to the host's callback, so the host goes on only after that event.
 */
using System.Threading.Tasks;
using System.Windows.Controls;
using Garvora.Auth;
using Garvora.Auth.Account;
using Garvora.Auth.Screens;
using Garvora.Auth.UI;
using Garvora.Auth.UI.Account;
using Garvora.UI;
using Garvora.UI.Localization;

namespace BrareTec.Screens;

/// <summary>
/// Вход владельца бизнеса (GUI-контракт «Вход»). Сценарий — банк Garvora Auth
/// целиком (<see cref="SignInFlow"/>: пароль → биометрия → смена/производные/
/// завершение → стоп-аккаунт); бизнес добавляет только внешнюю часть этого
/// контракта — регистрацию. Колбэк хоста вызывается, когда владелец прошёл
/// **все** шаги сервера (вход и переход устройства в бизнес — два разных шага:
/// доказать, кто ты, и доказать устройству, что оно твоё), сессия открыта.
/// </summary>
public sealed class SignInHost : UserControl
{
    /// <summary>
    /// Registration form: the callback receives the Completed reply carried by the view's Ready
    /// event.
    /// </summary>
    public SignInHost(AuthServices auth, AccountLifecycle lifecycle, string channel, Func<BootstrapReply.Completed, Task> onReady)
    {
        Flow = new SignInFlow(
            new AuthServicesSignInBackend(auth, "windows", null), SignInOptions.OwnerSignup("business"))
        { Language = GarvoraLanguage.Current };

        // Uses the same business kind as the flow options, plus the host's channel; version and
        // language are set before the view is built from it.
        Signup = lifecycle.CreateOwnerSignup("business", channel);
        // Поля регистрации: версия приложения и язык
        Signup.AppVersion = Program.Version;
        Signup.Language = GarvoraLanguage.Current;

        // OwnerSignInView строит вход и регистрацию владельца сам.
        var signIn = new OwnerSignInView(Flow, Signup, "Garvora Admin");
        signIn.Ready += async (_, company) => await onReady(company);
        Content = signIn;
    }

    /// <summary>Для машины хоста, которая не ведёт жизненный цикл устройства.</summary>
    public SignInHost(AuthServices auth, Func<Task> onSignedIn)
    {
        Flow = new SignInFlow(new AuthServicesSignInBackend(auth, "windows", null), SignInOptions.Owner)
        {
            Language = GarvoraLanguage.Current,
        };
        // Plain form: the host callback takes no argument and runs when the flow raises SignedIn.
        Flow.SignedIn += async _ => await onSignedIn();
        Content = new SignInView(Flow, "Garvora Admin");
    }

    public SignInFlow Flow { get; }

    /// <summary>
    /// Null after the plain constructor, which never assigns it.
    /// </summary>
    public OwnerSignupFlow? Signup { get; }
}
