/*
 * Shows the guest directory. A CustomersController loads entries through a repository whose reader
 * fetches bytes from session storage. Search text is pushed into the controller, and change
 * notifications re-render the screen on the UI thread. Render chooses between a loading box, a
 * message, or a virtualized list of row models. CustomerRowHost builds each row when its
 * DataContext is set, and a row's call button dials the number or falls back to the clipboard and
 * a toast.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using BrareTec.Customers;
using BrareTec.Screens.Phone;
using BrareTec.Screens.Sections;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Core.Support;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Customers;

/// <summary>
/// Справочник «Гости» поверх SectionScreen: строка поиска, список
/// гостей с кнопкой звонка и обновление по кнопке. Нет звонилки —
/// номер уходит в буфер обмена и показывается подсказкой.
/// </summary>
public sealed class CustomersScreen : SectionScreen
{
    private readonly CustomersController _c;
    private readonly SearchBox _search;
    private readonly ContentControl _content;
    private readonly VirtualList _list;
    private readonly Button _refresh;
    private readonly CustomersLabels _labels;

    /// <summary>
    /// Load failures reach the log as warnings under "customers" through the second callback
    /// instead of propagating.
    /// </summary>
    private static CustomersController Create(BusinessSession s)
    {
        var repo = new CustomersRepository(
            s.Env, new Analytics.DbObjectReader((bucket, key, ct) =>
                s.Auth.Sessions.Storage().GetBytesAsync(bucket, key,
                    ct)), s.Layout.Root);
        return new CustomersController(ct => repo.LoadAsync(ct),
            e => s.Log.Warn("customers", "не удалось загрузить справочник гостей", e));
    }

    /// <summary>
    /// Null search text becomes an empty query.
    /// </summary>
    private void OnQuery(object? sender, EventArgs e) => _c.SetQuery(_search.Text ?? "");

    /// <summary>
    /// Notifications may arrive off the UI thread, where touching controls would throw, so
    /// rendering is posted to the Dispatcher. On the UI thread it runs immediately.
    /// </summary>
    private void OnChanged()
    {
        if (Dispatcher.CheckAccess()) { Render(); return; }
        _ = Dispatcher.BeginInvoke(new Action(Render));
    }

    private void Render()
    {
        _refresh.IsEnabled = !_c.Loading;
        var shown = _c.Shown;
        // A null Shown means no data is available: a spinner while loading, otherwise the
        // empty-directory text when Empty is set, else the no-network text.
        if (shown is null)
        {
            _content.Content = _c.Loading
                ? new LoadingBox()
                : Message(_c.Empty
                    ? BusinessStrings.CustomersEmpty : BusinessStrings.NoNetwork);
            return;
        }
        // A non-null empty list separates a search with no matches (NothingFound) from a directory
        // with no guests.
        if (shown.Count == 0)
        {
            _content.Content = Message(_c.NothingFound
                ? BusinessStrings.CustomersNothingFound
                : BusinessStrings.CustomersEmpty);
            return;
        }
        // Fresh row models are built on every render and materialized into a list for the
        // VirtualList.
        _list.ItemsSource = shown.Select(e => new CustomerRowModel(e, _labels, Call)).ToList();
        _content.Content = _list;
    }

    private static TextBlock Message(string text)
    {
        var block = Ux.Muted(text);
        block.Margin = new Thickness(16);
        return block;
    }

    private void Call(CustomerEntry e)
    {
        // Звонилки нет — номер в буфер обмена и подсказкой.
        if (PhoneHandoff.Dial(e.Phone)) return;
        // A clipboard COMException is swallowed so the toast with the number still appears.
        try { Clipboard.SetText(e.Phone); }
        catch (COMException) { }
        Toast(e.Phone);
    }

    private static readonly ConditionalWeakTable<BusinessSession, CustomersController> States = new();

    /// <summary>
    /// The refresh passes true together with the session's Life token.
    /// </summary>
    private void Reload() => _c.RefreshAsync(true, Session.Life);
}

internal sealed record CustomerRowModel(CustomerEntry Entry, CustomersLabels Labels, Action<CustomerEntry> Call);

internal sealed class CustomerRowHost : ContentControl
{
    public CustomerRowHost()
    {
        // The host itself takes no focus, so keyboard navigation lands on the call button inside
        // it.
        IsTabStop = false;
        Focusable = false;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // Content is rebuilt whenever the data item changes, and any non-model value clears it, so
        // a reused host never shows an old row.
        DataContextChanged += (_, e) => Content = e.NewValue is CustomerRowModel m ? Build(m) : null;
    }

    private static UIElement Build(CustomerRowModel m)
    {
        var e = m.Entry;
        var text = new StackPanel();
        text.Children.Add(Ux.Text(e.DisplayName ?? BusinessStrings.CustomersNoName, "Garvora.Text.Body", bold: true));
        text.Children.Add(Ux.Muted(e.Phone));
        // Manually added guests get only a caption instead of stats. The last-order line appears
        // only when LastOrder returns non-null.
        if (CustomersLogic.IsManuallyAdded(e))
            text.Children.Add(Ux.Caption(BusinessStrings.CustomersAddedManually));
        else
        {
            text.Children.Add(Ux.Caption(CustomersFormat.Stats(e, m.Labels)));
            if (CustomersFormat.LastOrder(e, m.Labels) is { } last)
                text.Children.Add(Ux.Caption(last));
        }
        var call = Ux.IconButton("\uE717", BusinessStrings.CustomersCall,
            "customer-call", () => m.Call(e));
        call.VerticalAlignment = VerticalAlignment.Center;
        var row = Ux.Split(text, call);
        var host = new Border
        {
            Padding = new Thickness(16, 10, 8, 10),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = row
        };
        // A resource reference keeps the border brush following the theme resource instead of a
        // one-time copy.
        host.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        return host;
    }
}
