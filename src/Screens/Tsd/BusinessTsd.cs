/*
 * Opens the handheld-terminal shell as a page pushed onto the business window. A lazily built
 * operation registry and a shared runtime feed a new shell controller, and a barcode receiver is
 * attached to the window. Closing the shell undoes these in reverse: activation handler, receiver,
 * controller, page. A failure while opening, other than out of memory, is logged to the session
 * and telemetry, and the partial setup is released instead of the exception propagating.
 */
using BrareTec.Session;
using Garvora.Core.Support;
using Garvora.Scan.Windows.Hid;
using Garvora.Tsd;
using Garvora.Tsd.Shell;
using Garvora.Tsd.UI.Common;
using Garvora.Tsd.UI.Shell;
using Garvora.UI.Localization;

namespace BrareTec.Screens.Tsd;

/// <summary>ТСД-оболочка кассы внутри BusinessWindow (ТСД_00_Общее_ТЗ §6).</summary>
public static class BusinessTsd
{
    /// <summary>
    /// Реестр фич склада общий синглтон приложения: список мутабелен только
    /// при регистрации и читается конкурентно (см. OperationRegistry).
    /// Декоратора прав здесь нет: граница доступа бизнес-приложения ещё не
    /// проведена: EmployeeContext-контекста нет и PosWorkerFeatures платный, это
    /// целая серия. Пока недоступные фичи скрываются меню, а не блокируются на входе.
    /// </summary>
    private static readonly Lazy<OperationRegistry> Registry = new(() =>
    {
        // Built on first access to Value and reused by every Open call; all UI modules are
        // registered before any reader gets it.
        OperationRegistry registry = new();
        TsdUiModules.RegisterAll(registry);
        return registry;
    });

    public static void Open(BusinessWindow window, BusinessSession session, string mode)
    {
        // Declared before the try so the catch block can release whatever was created before a
        // failure.
        TsdShellController? shell = null;
        // WpfHidScanReceiver подключается к окну.
        WpfHidScanReceiver? hid = null;
        try
        {
            // BuildRuntime is passed as a factory, not called here; it captures this call's
            // session.
            TsdRuntime runtime = TsdRuntime.Shared(BuildRuntime);

            shell = new TsdShellController(
                runtime,
                new TsdHost("business", mode),
                GarvoraLanguage.Current,
                Registry.Value,
                null);
            // The returned receiver is kept so that both the close callback and the catch block
            // can detach it.
            hid = shell.Hub.AttachHid(window);
            // Close callback order: drop the activation handler first, so no later activation
            // foregrounds a disposed shell. Then detach the scanner, dispose the controller and
            // pop the page.
            TsdShellView sv = new(shell, new TsdShellViewOptions(() =>
            {
                // отцепляем приёмник сканера и освобождаем оболочку
                window.Activated -= OnWindowActivated;
                if (hid is not null)
                {
                    shell.Hub.Detach(hid);
                }

                shell.Dispose();
                window.Pop();
            }));
            // Subscribed only after the shell and its view are built; if Push throws, the catch
            // removes it again.
            window.Activated += OnWindowActivated;
            window.Push(sv, "tsd");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Сбой открытия оболочки пишется в лог сессии и в телеметрию;
            // подписка на активацию окна снимается.
            session.Log.Error("tsd", "оболочка ТСД не открылась", exception);
            window.Telemetry.Capture(exception, "business.tsd-open", true, "error", null);
            // Removing a handler that was never added has no effect, so this also covers failures
            // before the subscription.
            window.Activated -= OnWindowActivated;
            // Detaches only when both exist; if the constructor threw, shell is null and nothing
            // is attached.
            if (shell is not null && hid is not null)
            {
                shell.Hub.Detach(hid);
            }

            shell?.Dispose();
        }

        // Оболочка выходит на передний план, когда окно снова активируется.
        void OnWindowActivated(object? sender, EventArgs e) => _ = shell?.ForegroundAsync();

        // Uses this session's layout and auth sessions; the language goes in as a delegate, so it
        // is read on each use rather than fixed now.
        TsdRuntime BuildRuntime() => new(
            "business",
            session.Layout,
            session.Auth.Sessions,
            () => GarvoraLanguage.Current,
            Program.Version);
    }
}
