using BrareTec.Session;
using BrareTec.Ui;
using Garvora.UI.Controls;
using System.Windows;
using System.Windows.Controls;

namespace BrareTec.Screens.Sections;

/// <summary>
/// Базовый экран раздела ресторана: общий каркас (заголовок, кнопка «Назад», область действий,
/// стойка плашек над контентом).
/// </summary>
public abstract class SectionScreen : UserControl
{
    private readonly HomeScreen? _home;

    /// <summary>Открыт с главного экрана — доступен <see cref="Home"/>.</summary>
    protected SectionScreen(HomeScreen home, string title) : this(home.Window, home.Session, title) => _home = home;

    /// <summary>Открыт без главного экрана: окно — главное окно приложения, заголовок задаёт наследник.</summary>
    protected SectionScreen(BusinessSession session)
        : this((BusinessWindow)Application.Current.MainWindow, session, "") { }

    protected SectionScreen(BusinessWindow window, BusinessSession session, string title)
    {
        Window = window;
        Session = session;
        Scaffold = new ScreenScaffold
        {
            Title = title,
            Actions = Actions,
            Banners = Banners,
            BackCommand = new RelayCommand(Close)
        };
        Content = Scaffold;
    }

    /// <summary>Главная ресторана, над которой открыт раздел.</summary>
    public HomeScreen Home => _home ?? throw new InvalidOperationException("раздел открыт не с главного экрана ресторана");

    public BusinessSession Session { get; }
    public BusinessWindow Window { get; }
    public ScreenScaffold Scaffold { get; }

    protected UIElement? Body
    {
        get => Scaffold.Content as UIElement;
        set => Scaffold.Content = value;
    }

    protected StackPanel Actions { get; } = new() { Orientation = Orientation.Horizontal };
    protected StackPanel Banners { get; } = new();

    public void Toast(string text, string? action = null, Action? onAction = null) =>
        GarvoraToasts.Show(Scaffold, text, action, onAction);

    /// <summary>Механизм «назад» — прилагается к Scaffold как BackCommand.</summary>
    public virtual void Close() => Window.Pop();
}
