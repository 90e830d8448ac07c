/*
 * Shows the customer directory for the signed-in organisation, filters it as staff type, and
 * starts a call from each row. Each session gets one CustomersController, which holds the loaded
 * list, the query and the loading state. Every screen opened for that session shares it. The
 * screen subscribes to the controller and to search text changes only while it is loaded. Render
 * runs on the UI thread and picks a spinner, a message or the virtual list from the controller's
 * state. A call goes through the phone dialer. If no dialer is available, the number is copied to
 * the clipboard and shown in a toast.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using BrareTec.Strings;
using BrareTec.Analytics;
using BrareTec.Customers;
using BrareTec.Screens.Phone;
using BrareTec.Screens.Sections;
using BrareTec.Session;
using BrareTec.Ui;
using Garvora.Core.Storage;
using Garvora.Core.Support;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Customers;

/// <summary>
/// Гости — живой список из организации-источника, фильтр и вызов.
/// </summary>
public sealed class CustomersScreen : SectionScreen
{
    /// <summary>
    /// The controller is keyed weakly by session, so it lives as long as that session object does.
    /// Reopening the screen reuses its list and query, and another organisation's session gets a
    /// separate controller.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        BusinessSession, CustomersController> States = new();

    /// <summary>
    /// Runs once per session through GetValue. It builds a repository that reads bytes through the
    /// session's storage and layout root, and a controller that loads through it and logs load
    /// failures as warnings.
    /// </summary>
    private static CustomersController Create(BusinessSession s)
    {
        var repo = new CustomersRepository(
            s.Env,
            new DbObjectReader((bucket, key, ct) => s.Auth.Sessions.Storage().GetBytesAsync(bucket, key, ct)),
            s.Layout.Root);
        return new CustomersController(
            (ct) => repo.LoadAsync(ct),
            e => s.Log.Warn("customers", "не удалось загрузить справочник гостей", e));
    }

    readonly CustomersController _c;
    readonly SearchBox _search = new(BusinessStrings.CustomersSearch);
    readonly ContentControl _content = new();
    readonly VirtualList _list = new() { Factory = () => new CustomerRowHost() };
    readonly Button _refresh = Ux.IconButton(Ux.Icon.Refresh, BrareTec.Strings.BusinessStrings.TasksRefresh);
    readonly CustomersLabels _labels = new(BusinessStrings.CustomersOrders, BusinessStrings.CustomersSpent,
        BusinessStrings.CustomersLastOrder);

    private void RefreshNow()
    {
        // This refresh passes true, unlike the one on load. Both are tied to Session.Life, so
        // ending the session cancels the load.
        _c.RefreshAsync(true, Session.Life);
    }

    public CustomersScreen(BusinessSession session) : base(session)
    {
        _c = States.GetValue(session, Create);
        Scaffold.Title = BusinessStrings.CustomersTitle;
        var layout = new DockPanel();
        DockPanel.SetDock(_search, Dock.Top);
        layout.Children.Add(_search);
        layout.Children.Add(_content);
        Body = layout;
        Actions.Children.Add(_refresh);
        _refresh.Click += (_, _) => RefreshNow();
        // Search text is observed through the property descriptor. The registration keeps this
        // screen reachable from the box until it is removed in Unloaded.
        DependencyPropertyDescriptor text = DependencyPropertyDescriptor.FromProperty(
            SearchBox.TextProperty, typeof(SearchBox));
        Loaded += (a, b) =>
            {
                _c.Changed += OnChanged;
                text.AddValueChanged(_search, OnQuery);
                // Rendering right away shows a reused controller's cached list before the refresh
                // completes.
                OnChanged();
                _c.RefreshAsync(false, Session.Life);  // 8.1: на открытии бесшумное
            };
        // 5.3: свёрнутый экран не держит подписку — иначе его View жив, когда другая
        // организация авторизуется поверх.
        Unloaded += (a, b) =>
            {
                _c.Changed -= OnChanged;
                text.RemoveValueChanged(_search, OnQuery);
            };
    }

    /// <summary>
    /// A null text is passed on as an empty query.
    /// </summary>
    void OnQuery(object? sender, EventArgs e) => _c.SetQuery(_search.Text ?? "");

    void OnChanged()
    {
        // Changed may be raised off the UI thread once a load completes, so rendering is posted to
        // the dispatcher.
        if(!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(Render);
            return;
        }
        Render();
    }

    void Render()
    {
        _refresh.IsEnabled = !_c.Loading;
        IReadOnlyList<CustomerEntry>? shown = _c.Shown;
        // A null Shown means there is no list yet. The screen shows a spinner while loading, the
        // empty-directory text if the controller reports Empty, and the no-network text otherwise.
        if(shown is null)
        {
            _content.Content = _c.Loading
                ? new LoadingBox()
                : Message(_c.Empty
                    ? BusinessStrings.CustomersEmpty
                    : BusinessStrings.NoNetwork);
            return;
        }
        if(shown.Count == 0)
        {
            // NothingFound separates a search with no matches from a directory that really is
            // empty.
            _content.Content = Message(_c.NothingFound
                ? BusinessStrings.CustomersNothingFound
                : BusinessStrings.CustomersEmpty);
            return;
        }
        // Row models are rebuilt on every render. Each one carries the labels and this screen's
        // Call.
        _list.ItemsSource = shown
            .Select(e => new CustomerRowModel(e, _labels, Call))
            .ToList();
        _content.Content = _list;
    }

    static TextBlock Message(string text)
    {
        TextBlock block = Ux.Muted(text);
        block.Margin = new Thickness(16);
        return block;
    }

    /// <summary>
    /// Звонок гостю через звонилку; без неё — номер в буфер и подсказка с номером.
    /// </summary>
    void Call(CustomerEntry e)
    {
        // Dial returning true means the call was handed off and nothing else is needed.
        if(PhoneHandoff.Dial(e.Phone)) return;
        try { Clipboard.SetText(e.Phone); }
        catch(COMException) { }
        Toast(e.Phone);
    }
}
