/*
 * Renders one order's detail as a WPF control that is rebuilt from scratch on every render. The
 * data comes from the session's orders monitor: the live summary, the loaded order file and the
 * delivery lifecycle entry. Monitor events for detail, orders and lifecycle, plus a 30-second
 * clock, all go through Queue, which posts at most one pending Render to the dispatcher. Render
 * clears the root and rebuilds the header, waiter call, guests, lines by course, totals,
 * dispatcher blocks, order actions, flash notice and undo bar. Button callbacks start monitor
 * commands without awaiting them. A single undo slot holds the latest reversible action for five
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using BrareTec.Screens.Phone;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Core.Models;
using Garvora.Core.Orders;
using Garvora.Orders.Courier;
using Garvora.Orders.Logic;
using Garvora.Orders.State;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace BrareTec.Screens;

/// <summary>The order detail: status header, waiter call, guests, confirmed customer, handoff
/// notes, the lines with their workflow steps, the order actions, and for dispatchers the
/// courier assignment and the delivery custody block. Itself a <see cref="UserControl"/> the
/// host places in a side panel or pushes as a full-screen page; the host supplies the
/// close/accept/reject/add-items chrome.</summary>
public sealed class OrderDetailView : UserControl
{
    /// <summary>
    /// Supplies the orders monitor, the signed-in identity and manager flag, and the currency
    /// lookup per location.
    /// </summary>
    private readonly BusinessSession _session;
    /// <summary>
    /// The summary handed in at construction; Live falls back to it when the monitor's list has no
    /// entry with this id.
    /// </summary>
    private readonly OrderSummary _summary;
    /// <summary>
    /// Host options shape the view: ServeFlow switches the line workflow, a non-null Couriers marks
    /// a dispatcher and enables the courier and custody blocks, and the On* callbacks decide which
    /// order actions appear.
    /// </summary>
    private readonly OrderDetailHost _host;
    /// <summary>
    /// The only content of the control; each Render replaces all of its children.
    /// </summary>
    private readonly DockPanel _root = new();
    /// <summary>
    /// Undo window. Its tick clears the slot and re-renders so the undo bar disappears; StartUndo
    /// restarts it.
    /// </summary>
    private readonly DispatcherTimer _undoTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Started when a detail event carries a flash notice; after 2.5 s its tick asks the monitor to
    /// clear that flash.
    /// </summary>
    private readonly DispatcherTimer _flashTimer = new() { Interval = TimeSpan.FromMilliseconds(2500) };

    // Re-renders the custody block's time-dependent state without waiting for a status push.
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// The one pending undo: the text shown in the bar and the action that reverts. Null when no
    /// undo is offered. Each StartUndo overwrites it without running the earlier revert.
    /// </summary>
    private (string Message, Action Revert)? _undo;
    /// <summary>
    /// True while a Render is posted but has not run yet, so further Queue calls within that window
    /// add nothing.
    /// </summary>
    private bool _queued;
    /// <summary>
    /// Written by Render before it builds any line row and read by ItemRow to decide on the
    /// prep-ahead button. It is true only when the order has course groups and the current user may
    /// fire a course in serve mode. ItemRow must therefore run after Render has set it.
    /// </summary>
    private bool _prepAllowed;

    /// <summary>The order id this detail renders (the navigation key).</summary>
    public string OrderId => _summary.OrderId;

    /// <summary>Builds the detail for one order the host already selected.</summary>
    public OrderDetailView(BusinessSession session, OrderSummary summary, OrderDetailHost host)
    {
        // The constructor only stores state and wires handlers; nothing is rendered until Loaded.
        _session = session;
        _summary = summary;
        _host = host;
        // The DockPanel stays as Content for the control's lifetime, which lets Render swap its
        // children without replacing Content.
        Content = _root;
        MinWidth = 380;
        // Expiry drops the undo and renders once so the bar goes away.
        _undoTimer.Tick += (_, _) => { _undoTimer.Stop(); _undo = null; Render(); };
        // The flash is cleared on the monitor, not locally; this handler does not call Render
        // itself.
        _flashTimer.Tick += (_, _) => { _flashTimer.Stop(); M.ClearFlash(); };
        // A tick only queues, so it merges with any render already pending.
        _clock.Tick += (_, _) => Queue();
        // Subscribing on Loaded and unsubscribing on Unloaded lets the same instance re-attach
        // when the host shows it again.
        Loaded += (_, _) =>
        {
            // Each handler ends in Queue, so any mix of these events in one dispatcher turn yields
            // one render.
            M.DetailChanged += OnDetail;
            M.OrdersChanged += OnOrders;
            M.Lifecycle.Changed += OnLifecycle;
            // The clock is needed only where the custody block can appear, and that block is built
            // only when the host supplies Couriers. Held-course wait lines therefore refresh on
            // the clock only for dispatcher hosts.
            if (_host.Couriers is not null) _clock.Start();
            // First render happens here, after the subscriptions, so state the monitor already
            // holds is shown at once.
            Render();
        };
        // Detaching keeps the monitor's event lists from holding on to a view that is no longer
        // shown.
        Unloaded += (_, _) =>
        {
            M.DetailChanged -= OnDetail;
            M.OrdersChanged -= OnOrders;
            M.Lifecycle.Changed -= OnLifecycle;
            // The timers are stopped, but _undo itself is left as it is.
            _undoTimer.Stop();
            _flashTimer.Stop();
            _clock.Stop();
        };
    }

    /// <summary>
    /// Shorthand for the session's orders monitor, used for both reads and commands.
    /// </summary>
    private OrdersMonitorController M => _session.Monitor;

    /// <summary>
    /// Looks the order up by id in the monitor's current list on every call. This means commands
    /// issued from callbacks use the latest summary rather than the constructor's copy.
    /// </summary>
    private OrderSummary Live =>
        M.Orders.Orders.FirstOrDefault(o => o.OrderId == _summary.OrderId) ?? _summary;

    /// <summary>
    /// Any change to the orders list queues a render, even when the change concerns another order.
    /// </summary>
    private void OnOrders(OrdersUi _) => Queue();

    // Events arrive on background threads; rendering crosses to the dispatcher.
    private void OnLifecycle(IReadOnlyDictionary<string, VenueLifecycleCommands.Entry> _)
        => Dispatcher.BeginInvoke(Queue);

    /// <summary>Re-render from the current monitor state.</summary>
    public void Refresh() => Queue();

    /// <summary>A detail event may close this surface; a relevant one re-renders.</summary>
    private void OnDetail(DetailUi d)
        => Dispatcher.BeginInvoke(() =>
        {
            // A close request hands control to the host and skips the render, since the surface is
            // going away.
            if (d.CloseRequested) { _host.OnClose(); return; }
            // Starting the flash timer here ties the notice's lifetime to the event that brought
            // it.
            if (d.Flash is not null) _flashTimer.Start();
            Queue();
        });

    /// <summary>Coalesce bursts of events into one render.</summary>
    private void Queue()
    {
        // Coalescing guard. For example, three events raised in one dispatcher turn post one
        // render, not three.
        if (_queued) return;
        _queued = true;
        // The flag is reset before Render runs, so an event raised during rendering schedules a
        // fresh pass instead of being lost.
        Dispatcher.BeginInvoke(() => { _queued = false; Render(); });
    }

    /// <summary>
    /// Builds the whole body from the current monitor state. The loaded order file (f) may still be
    /// null, in which case the summary's fields are used.
    /// </summary>
    private void Render()
    {
        var order = Live;
        var detail = M.Detail;
        // f is the loaded order file; it stays null until the monitor has loaded the detail.
        var f = detail.Order;
        // Prices are formatted in the currency of the order's location, not a session-wide one.
        var currency = _session.CurrencyOf(order.LocationId);
        var names = M.Orders.MenuNames;
        // The loaded file's status wins over the summary's, so the header follows the freshest
        // data.
        var status = f?.Status ?? order.Status;
        // True when the waiter call for this order has been acknowledged; this switches the call
        // banner between its two states.
        var calling = M.Orders.AcknowledgedWaiterCalls.Contains(order.OrderId);

        // Everything is recreated, including the ScrollViewer, so each render starts with a new
        // scroll viewer.
        _root.Children.Clear();
        var body = new StackPanel { Margin = new Thickness(16) };

        // Status header: pill + close.
        var closeBtn = Ux.IconButton("\uE711", BusinessStrings.Cancel, null, _host.OnClose);
        // Blank maps a null or blank status to "new" for both the label and the colour.
        var pill = Ux.Pill(OrderDisplay.StatusLabel(M.Strings, Blank(status), order.OrderType),
            OrderDisplay.StatusColor(Blank(status)));
        var head = Ux.Row(pill, closeBtn);
        var title = Ux.Row(Ux.Text($"{OrdersStrings.OrderNumber}{order.OrderNumber}", "Garvora.Text.Headline",
            null, true, false));
        if (!string.IsNullOrWhiteSpace(order.QrCodeName))
            title.Children.Add(Ux.Muted($"  ({order.QrCodeName})"));
        // The order id is shown as a caption under the number; the status pill and close button
        // sit opposite.
        body.Children.Add(Ux.Split(Ux.Column(0, title, Ux.Caption(order.OrderId)), head));
        // An optional line of text from the host, shown just under the title.
        if (_host.Note is { } hostNote) body.Children.Add(Ux.Muted(hostNote));

        // Waiter call (active calls only).
        if (order.WaiterCallActive)
        {
            // Green once the call is acknowledged, red while it is still open; the same colour
            // tints the background and the text.
            var orange = calling ? 0xFF22C55Eu : 0xFFEF4444u;
            // Acknowledged text wins. In serve mode, with an active call in the loaded file, the
            // call's reason label is shown. In every other case the generic calling text is used.
            var callWord = calling ? OrdersStrings.WaiterAcknowledged
                : _host.ServeFlow && f?.WaiterCall is { Active: true } call
                    ? WaiterCalls.ReasonLabel(call.Reason, M.Strings)
                    : OrdersStrings.WaiterCalling;
            // The dismiss button exists only while the call is unacknowledged; an empty TextBlock
            // fills the slot otherwise.
            body.Children.Add(new Border
            {
                Background = Ux.Argb(orange, 0.10), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10), Margin = new Thickness(0, 8, 0, 0),
                Child = Ux.Split(Ux.Text("🔔 " + callWord, "Garvora.Text.Body", Ux.Argb(orange), true),
                    calling
                        ? new TextBlock()
                        : Ux.Button(OrdersStrings.DismissWaiter, null,
                            () => _ = M.DismissWaiterAsync(order)))
            });
        }

        // Takes the guest count from the file, falling back to the summary; a null or zero count
        // hides the row.
        if ((f?.Guests ?? order.Guests) is { } guests and > 0)
        {
            var guestsText = Ux.Muted(OrdersStrings.GuestsLabel(guests));
            body.Children.Add(Ux.Group("order-guests", guestsText, guestsText.Text));
        }

        // Waiter ownership + take order (serve mode).
        var isMine = _host.ServeFlow && ServeFlow.CanTakeOrder(
            _session.Me?.Sub, f?.Waiter?.Sub ?? order.WaiterSub, _session.IsManager);
        // isMine, computed just above, requires serve mode. The waiter name comes from the loaded
        // file when it is not blank, otherwise from the summary.
        var waiterName = !string.IsNullOrWhiteSpace(f?.Waiter?.Name) ? f!.Waiter!.Name : order.WaiterName;
        // Since isMine already implies serve mode, the row appears only in serve mode and only
        // when there is a name or the take button.
        if ((_host.ServeFlow || isMine) && (!string.IsNullOrWhiteSpace(waiterName) || isMine))
        {
            // The take button needs a signed-in identity to pass its sub and name. It is disabled
            // while any order-level action is pending.
            var waiterRow = Ux.Split(
                string.IsNullOrWhiteSpace(waiterName)
                    ? new TextBlock()
                    : Ux.Muted(OrdersStrings.OrderWaiterLabel(waiterName)),
                isMine && _session.Me is { } me
                    ? Ux.Button(OrdersStrings.TakeOrderAction, "order-take",
                        () => _ = M.TakeOrderAsync(order, me.Sub, me.Name),
                        enabled: !detail.PendingOrderAction)
                    : new TextBlock());
            waiterRow.Margin = new Thickness(0, 8, 0, 0);
            body.Children.Add(waiterRow);
        }

        body.Children.Add(Ux.Divider());

        // Three cases. While loading with no file, a spinner is shown. After an error with no
        // file, the error is shown. Once a file exists, its content is shown even if a reload is
        // running or has failed.
        if (detail.Loading && f is null)
        {
            body.Children.Add(new LoadingBox());
        }
        else if (detail.Error is not null && f is null)
        {
            body.Children.Add(Ux.Text($"{OrdersStrings.ErrorPrefix}: {detail.Error}", "Garvora.Text.Body",
                Ux.Rgb(0xDC2626), explicitForeground: true));
        }
        else if (f is not null)
        {
            // Ready-to-serve callout (serve mode).
            if (_host.ServeFlow
                && ServeFlow.ReadyToServe(f.Items) is { Count: > 0 } ready)
                body.Children.Add(ToServe(ready, names, detail));

            // Confirmed customer.
            if (f.Customer is { } customer && (!string.IsNullOrWhiteSpace(customer.Name)
                                               || !string.IsNullOrWhiteSpace(customer.Phone)))
                body.Children.Add(CustomerLine(customer));

            // Order-level notes, in the same violet used for line notes.
            if (!string.IsNullOrWhiteSpace(f.Notes))
                body.Children.Add(Ux.Text($"✎ {f.Notes}", "Garvora.Text.Body",
                    Ux.Rgb(0x6D28D9), explicitForeground: true));

            // Handoff notes: curbside first (green once the customer arrived), the pickup shelf
            // last, cutlery in between.
            var handoff = OrderHandoff.Of(f);
            // The loop below relies on PrintLines placing curbside first and the pickup shelf
            // last.
            var handoffLines = OrderHandoff.PrintLines(
                handoff, HandoffLabels.ForLanguage(GarvoraLanguage.Current));
            // Example: curbside, cutlery and shelf produce three lines, shown with car, cutlery
            // and box prefixes. With only curbside and shelf present, index 0 is the car and index
            // 1 is the box.
            for (var i = 0; i < handoffLines.Count; i++)
            {
                // When only one line exists and both curbside and shelf are set, the curbside
                // check comes first and wins.
                var curbLine = i == 0 && handoff.Curbside is not null;
                // The shelf is taken from the last index, whatever the number of lines.
                var shelfLine = handoff.PickupShelf is not null && i == handoffLines.Count - 1;
                var prefix = curbLine ? "🚗 " : shelfLine ? "📦 " : "🍴 ";
                // Green only on the curbside line, and only once the customer has arrived.
                var color = curbLine && handoff.Curbside!.Arrived
                    ? Ux.Rgb(0x059669)
                    : null;
                var note = Ux.Text(prefix + handoffLines[i], "Garvora.Text.Body", color, bold: true);
                body.Children.Add(Ux.Group(
                    curbLine ? "order-detail-curbside" : shelfLine
                        ? "order-detail-shelf" : "order-detail-cutlery",
                    note, note.Text));
            }

            // The lines heading comes before either layout, flat or grouped by course.
            body.Children.Add(Ux.Section(OrdersStrings.OrderItems));
            // No course groups means a flat list in the file's order; otherwise lines are listed
            // under their course headers.
            var courses = Coursing.CourseGroups(f.Items);
            // Reset on each render so a flat-list order never shows prep-ahead buttons left over
            // from an earlier render.
            _prepAllowed = false;
            if (courses.Count == 0)
            {
                foreach (var item in f.Items)
                    body.Children.Add(ItemRow(order, item, currency, names, detail));
            }
            else
            {
                // Only in serve mode, and only for who may fire a held course.
                var canFire = _host.ServeFlow && Coursing.CanFireCourse(
                    f.Waiter?.Sub ?? order.WaiterSub, _session.Me?.Sub, _session.IsManager);
                // Set before the loop below, because ItemRow reads it for each line it builds.
                _prepAllowed = canFire;
                foreach (var group in courses)
                {
                    // A course's fire button counts as pending when any of its held lines has an
                    // item action in flight.
                    body.Children.Add(CourseHeader(
                        order, group, canFire,
                        group.HeldLineIds.Any(detail.PendingItemActions.Contains), f.Items));
                    foreach (var item in group.Items)
                        body.Children.Add(ItemRow(order, item, currency, names, detail));
                }
            }

            body.Children.Add(Ux.Divider());
            // The total leaves out lines whose effective status is cancelled or rejected. For
            // example, 12.00 plus an 8.00 cancelled line gives 12.00.
            var total = f.Items
                .Where(i => OrderAcceptance.EffectiveWorkflowStatus(i) is not ("cancelled" or "rejected"))
                .Sum(i => i.TotalPrice);
            body.Children.Add(Ux.Split(Ux.Title(OrdersStrings.Total),
                Ux.Text(OrderDisplay.FormatPrice(total, currency), "Garvora.Text.Title", bold: true)));
            // The unconfirmed amount is shown as a separate "+" line and is not added to the total
            // above.
            if (f.UnconfirmedAmount > 0)
                body.Children.Add(Ux.Split(
                    Ux.Text(OrdersStrings.Unconfirmed, "Garvora.Text.Body", Ux.Rgb(0xDC2626), explicitForeground: true),
                    Ux.Text($"+{OrderDisplay.FormatPrice(f.UnconfirmedAmount, currency)}", "Garvora.Text.Body",
                        Ux.Rgb(0xDC2626), explicitForeground: true)));
        }

        // Courier assignment (dispatcher-only block): the roster is offered only while the
        // handoff is allowed.
        var couriers = _host.Couriers;
        // Couriers is a function that returns the roster; it is called only when the handoff is
        // allowed.
        if (couriers is not null)
        {
            // Without a loaded file the dispatch state passed is null, and the decision rests on
            // the status, source and type alone.
            if (CourierAssignment.CanAssignCourier(
                    status, order.Source, order.OrderType, f is null ? null : OwnerLifecycle.DeliveryDispatch(f)))
            {
                // Decides whether the roster and the unassign button are offered; when it is
                // false, an empty roster is passed.
                var handoff = CourierClaim.HandoffAllowed(f);
                body.Children.Add(CourierAssign(
                    order,
                    CourierAssignment.AssignedCourierSub(status, f?.Courier?.Sub),
                    f?.Courier?.Name,
                    handoff ? couriers() : [],
                    detail.PendingOrderAction,
                    handoff));
            }

            // Custody — the delivery's state and its return actions.
            if (f is not null && Custody(order, f) is { } custody) body.Children.Add(custody);
        }

        // Accept / reject / cancel (the commanded order actions).
        body.Children.Add(Actions(order, status, detail));

        // The non-failure action notice.
        if (detail.Flash is { } flash)
            body.Children.Add(new Border
            {
                Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(10),
                CornerRadius = new CornerRadius(8), Background = Ux.Rgb(0x2563EB, 0.12),
                Child = Ux.Text(flash, "Garvora.Text.Body")
            });

        // The undo bar, when an undo is armed, is docked to the bottom.
        if (_undo is { } u)
        {
            // The bar shows the stored message next to a button that runs the revert.
            var undoBar = Ux.Group("order-undo-bar", new Border
            {
                Background = Ux.Rgb(0x1F2937), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16, 4, 4, 4), Margin = new Thickness(12),
                Child = Ux.Split(Ux.Text(u.Message, "Garvora.Text.Body", Brushes.White),
                    Ux.Button(OrdersStrings.UndoAction, "order-undo", () =>
                    {
                        // Stopping the timer and clearing the slot before the revert means the
                        // following Render no longer shows the bar, and no late tick renders
                        // again.
                        _undoTimer.Stop();
                        _undo = null;
                        u.Revert();
                        Render();
                    }, ButtonKind.Normal))
            }, u.Message);
            // Added before the ScrollViewer because the DockPanel's last child fills what is left;
            // the bar keeps the bottom edge and the body scrolls above it.
            DockPanel.SetDock(undoBar, Dock.Bottom);
            _root.Children.Add(undoBar);
        }

        // Added last so it takes the remaining space inside the root DockPanel.
        _root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }

    /// <summary>Ready-to-serve callout: ready lines grouped by guest, one tap marks a line served.</summary>
    private UIElement ToServe(IReadOnlyList<OrderItem> items, MenuNames names, DetailUi detail)
    {
        // Ready lines are grouped by guest, each with a Served button, plus a serve-all button
        // when there is more than one line.
        var col = new StackPanel();
        col.Children.Add(Ux.Text(OrdersStrings.ToServeTitle(items.Count), "Garvora.Text.Title", Ux.Argb(0xFFB45309),
            bold: true));
        // A negative guest key gets no header. Zero gets the whole-table header, and a positive
        // key gets that guest's badge.
        foreach (var (guest, g) in Coursing.GroupReadyByGuest(items))
        {
            if (guest >= 0)
            {
                var head = Ux.Text(
                    guest > 0 ? OrdersStrings.GuestBadge(guest) : OrdersStrings.GuestWholeTable,
                    "Garvora.Text.Caption", Ux.Rgb(0x0369A1), bold: true);
                col.Children.Add(Ux.Group($"to-serve-guest-{guest}", head, head.Text));
            }

            foreach (var it in g)
            {
                var label = Ux.Column(0,
                    Ux.Text(QtyFormat.FormatLineQtySuffixed(it.Quantity, it.SoldByWeight == true) + " " + NameOf(it, names),
                        "Garvora.Text.Body", bold: true));
                if (!string.IsNullOrWhiteSpace(it.Note))
                    label.Children.Add(Ux.Text("✎ " + it.Note, "Garvora.Text.Caption", Ux.Rgb(0x6D28D9),
                        explicitForeground: true));
                // Each Served button stores the line's current effective status, so the undo
                // returns the line exactly there.
                var row = Ux.Split(label,
                    Ux.Button(OrdersStrings.ServedAction, "serve-line-" + it.LineId, () =>
                        ServeLines(new Dictionary<string, string>
                        {
                            [it.LineId] = OrderAcceptance.EffectiveWorkflowStatus(it),
                        }),
                        ButtonKind.Primary, enabled: !detail.PendingItemActions.Contains(it.LineId)));
                // The Served button is disabled while that line already has an action pending.
                row.Margin = new Thickness(0, 6, 0, 0);
                col.Children.Add(row);
            }
        }

        // Serve every ready line in one commit.
        if (items.Count > 1)
        {
            // Shown only for two or more lines, and disabled if any of them is pending.
            // ToDictionary requires the line ids to be distinct.
            var serveAll = Ux.Button(OrdersStrings.ServeAllReady(items.Count), "serve-all-ready",
                () => ServeLines(items.ToDictionary(i => i.LineId,
                    OrderAcceptance.EffectiveWorkflowStatus)),
                ButtonKind.Normal, items.All(i => !detail.PendingItemActions.Contains(i.LineId)));
            serveAll.Margin = new Thickness(0, 8, 0, 0);
            serveAll.HorizontalAlignment = HorizontalAlignment.Stretch;
            col.Children.Add(serveAll);
        }

        var wrap = new Border
        {
            Background = Ux.Rgb(0xEAB308, 0.12), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 12), Child = col
        };
        // The group carries the count title as its text, matching the visible heading.
        return Ux.Group("order-to-serve", wrap, OrdersStrings.ToServeTitle(items.Count));
    }

    /// <summary>Mark lines served; the undo restores each line to its prior status.</summary>
    private void ServeLines(IReadOnlyDictionary<string, string> previous)
    {
        // Live is read once, so the commit and its later revert both target the same summary.
        var o = Live;
        // The command is not awaited; the undo is armed immediately after it is sent.
        _ = Batch(o, previous.Keys.ToList(), "served");
        // Revert groups lines by their prior status so each status needs one batch. For example,
        // {a: ready, b: ready, c: preparing} becomes two batches: ready for [a, b] and preparing
        // for [c].
        StartUndo(OrdersStrings.ServedUndoMsg(previous.Count), () =>
        {
            foreach (var byStatus in previous.GroupBy(kv => kv.Value, kv => kv.Key))
                _ = Batch(o, byStatus.ToList(), byStatus.Key);
        });
    }

    // The batched status command in serve mode, otherwise each line's own status change.
    private Task Batch(OrderSummary o, IReadOnlyList<string> lineIds, string status)
    {
        // Outside serve mode each line gets its own status command, run together through
        // Task.WhenAll; serve mode sends one batched command.
        if (!_host.ServeFlow)
            return Task.WhenAll(lineIds.Select(
                id => M.ChangeItemStatusAsync(o, id, status)));
        return M.ChangeItemsStatusAsync(o, lineIds, status);
    }

    /// <summary>Arm the single-depth undo window (5 s, latest only).</summary>
    private void StartUndo(string message, Action revert)
    {
        // Overwrites any earlier undo, whose revert is then no longer reachable.
        _undo = (message, revert);
        // Stop before Start gives the new undo a full five seconds.
        _undoTimer.Stop();
        _undoTimer.Start();
        // Renders at once so the bar appears without waiting for a monitor event.
        Render();
    }

    /// <summary>Wait line under a held course: the minutes it has been held, red from 30
    /// minutes on. <c>items</c> are the order's lines; null uses the course's own lines.</summary>
    private UIElement? WaitLine(CourseGroup g, IReadOnlyList<OrderItem>? items)
    {
        // The order's full line list is preferred when given; otherwise the course's own lines are
        // used. A null result from HeldCourseWaitMin means no wait line.
        var basis = items ?? g.Items;
        if (CourseHold.HeldCourseWaitMin(basis, g.Course, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) is not { } m)
            return null;
        const string report = "order-course-wait";
        // The wait is red and bold from 30 minutes: 29 stays amber and regular, 30 turns red and
        // bold.
        var late = m >= 30;
        var tb = Ux.Text(OrdersStrings.CourseFireWaiting(m), "Garvora.Text.Caption",
            Ux.Rgb(late ? 0xDC2626u : 0xB45309u), bold: late);
        return Ux.Group($"{report}-{g.Course}", tb, tb.Text);
    }

    private UIElement CourseHeader(OrderSummary live, CourseGroup g, bool canFire, bool pending,
        IReadOnlyList<OrderItem>? items = null)
    {
        // A course counts as held when it has at least one held line id.
        var held = g.HeldLineIds.Count > 0;
        var label = Ux.Text(held ? OrdersStrings.CourseHeld(g.Course)
            : OrdersStrings.CourseLabel(g.Course), "Garvora.Text.Title", held ? Ux.Rgb(0xB45309) : null,
            bold: true);
        // A held course's head also carries its wait line.
        UIElement? wait = held ? WaitLine(g, items) : null;
        UIElement titleBlock = wait is null ? label : Ux.Column(0, label, wait);
        // The fire button appears only for a held course and a user allowed to fire; it sends
        // exactly the held line ids.
        var action = (held && canFire)
            ? Ux.Button("🔥 " + OrdersStrings.FireCourse(g.Course), $"order-fire-course-{g.Course}",
                () => _ = M.FireCourseAsync(live, g.HeldLineIds), ButtonKind.Primary, enabled: !pending)
            : (UIElement)new TextBlock();
        var row = Ux.Split(titleBlock, action);
        row.Margin = new Thickness(0, 6, 0, 6);
        // The group takes the label's text, whether it reads as held or as a plain course.
        return Ux.Group($"order-course-{g.Course}", row, label.Text);
    }

    private UIElement ItemRow(OrderSummary live, OrderItem item, string currency, MenuNames names,
        DetailUi detail)
    {
        // The step is -1 for cancelled lines; 1, 2 and 3 are the forward steps. The step drives
        // both the tint and the workflow buttons.
        var status = OrderAcceptance.EffectiveWorkflowStatus(item);
        var step = ServeFlow.WorkflowStep(status);
        var cancelled = step == -1;
        // The tint is red when cancelled, green at step 3, amber at 2 and blue at 1. Step 0 and
        // any other value get no tint.
        var color = cancelled ? (uint?)0xFFEF4444 : step switch
        {
            3 => 0xFF22C55Eu,
            2 => 0xFFF59E0Bu, // preparing
            1 => 0xFF3B82F6u, // accepted
            _ => null
        };
        // Disables this line's buttons and shows a spinner while a command for it is in flight.
        var pending = detail.PendingItemActions.Contains(item.LineId);

        var nameText = Ux.Text(NameOf(item, names), "Garvora.Text.Body",
            cancelled ? Ux.Rgb(0xEF4444) : null);
        // Cancelled lines strike through both the name and the price while keeping them visible.
        if (cancelled) nameText.TextDecorations = TextDecorations.Strikethrough;
        var price = Ux.Text(OrderDisplay.FormatPrice(item.TotalPrice, currency), "Garvora.Text.Body", bold: true);
        if (cancelled) price.TextDecorations = TextDecorations.Strikethrough;

        // Shared main column — both variants read from the same content.
        var main = Ux.Column(2,
            Ux.Split(
                Ux.Row(Ux.Text(QtyFormat.FormatLineQtySuffixed(item.Quantity, item.SoldByWeight == true) + "  ", "Garvora.Text.Body", bold: true), nameText),
                price));
        // Collects variant values, then addons, then each modifier as "name: values". Ids missing
        // from the option names are shown raw. Example: one variant and one addon give "Large ·
        // Cheese".
        var picked = new List<string>();
        if (item.Variants is { Count: > 0 })
            picked.Add(string.Join(", ", item.Variants.Values.Select(id =>
                names.Options.TryGetValue(id, out var n) ? n : id)));
        if (item.Addons is { Count: > 0 })
            picked.Add(string.Join(", ", item.Addons.Select(id =>
                names.Options.TryGetValue(id, out var n) ? n : id)));
        if (item.Modifiers is { } mods)
            foreach (var (key, vals) in mods)
                picked.Add((names.Options.TryGetValue(key, out var mn) ? mn : key)
                    + ": " + string.Join(", ",
                        vals.Select(id => names.Options.TryGetValue(id, out var vn) ? vn : id)));
        if (picked.Count > 0)
            main.Children.Add(Ux.Caption(string.Join(" · ", picked)));
        // The note's group uses the note text, so the grouped element reads the same as what is
        // shown.
        if (!string.IsNullOrWhiteSpace(item.Note))
        {
            // Coloured and italic so the note reads as a note, not data.
            var note = Ux.Text(item.Note, "Garvora.Text.Caption", Ux.Rgb(0x6D28D9),
                explicitForeground: true);
            note.FontStyle = FontStyles.Italic;
            main.Children.Add(Ux.Group($"item-note-{item.LineId}", note, item.Note));
        }
        var badges = new WrapPanel();
        // The guest badge appears only for a positive guest number; null and zero are skipped.
        if (item.GuestNo is > 0)
            badges.Children.Add(Ux.Pill(OrdersStrings.GuestBadge(item.GuestNo), 0xFF0369A1,
                $"item-guest-{item.LineId}"));
        // A held line always gets the held label. Otherwise only courses above 1 are labelled, so
        // course 1 shows no badge.
        var course = Coursing.EffectiveCourse(item);
        var courseLabel = Coursing.IsHeldLine(item) ? OrdersStrings.CourseHeld(course)
            : course > 1 ? OrdersStrings.CourseLabel(course) : null;
        if (courseLabel is not null)
            badges.Children.Add(Ux.Pill(courseLabel,
                Coursing.IsHeldLine(item) ? 0xFFB45309u : 0xFF6B7280u,
                $"item-course-{item.LineId}"));
        // Lines already sent ahead get a prep badge.
        if (CourseHold.IsPrepAheadLine(item))
            badges.Children.Add(Ux.Pill(OrdersStrings.PrepBadge, 0xFF7C3AEDu,
                $"item-prep-ahead-badge-{item.LineId}"));
        if (badges.Children.Count > 0)
            main.Children.Add(badges);
        // _prepAllowed comes from the current Render, so the button appears only for held lines in
        // coursed orders the user may fire.
        if (_prepAllowed && Coursing.IsHeldLine(item))
        {
            // Prep-ahead: send this held item straight to the kitchen now.
            var pa = Ux.Button(OrdersStrings.PrepAhead, "item-prep-ahead-" + item.LineId,
                () => _ = M.PrepAheadAsync(live, [item.LineId]),
                enabled: !pending);
            pa.Margin = new Thickness(0, 4, 0, 0);
            pa.HorizontalAlignment = HorizontalAlignment.Left;
            main.Children.Add(pa);
        }
        // Customer input answers: the typed value, or the uploaded file's name.
        foreach (var iv in item.InputValues ?? [])
        {
            // The typed value is preferred; otherwise the last path segment of the file key is
            // used. For example, "uploads/x/photo.jpg" gives "photo.jpg". When both are empty the
            // answer is skipped.
            var answer = !string.IsNullOrEmpty(iv.Value)
                ? iv.Value
                : (iv.FileKey ?? "").Split('/').Last();
            if (string.IsNullOrEmpty(answer)) continue;
            main.Children.Add(Ux.Text($"✎ {iv.Label ?? iv.FieldId}: {answer}", "Garvora.Text.Caption",
                Ux.Rgb(0x6D28D9), explicitForeground: true));
        }
        // The status pill, with a spinner next to it while this line is pending.
        var stateRow = Ux.Row(ItemStatusBadge(status));
        if (pending)
            stateRow.Children.Add(new Spinner
            {
                Width = 16, Height = 16, Margin = new Thickness(8, 0, 0, 0)
            });
        main.Children.Add(stateRow);
        // Serve mode uses the guarded workflow; otherwise each step button works as a direct
        // toggle.
        main.Children.Add(_host.ServeFlow
            ? ServeWorkflowRow(live, item, status, !pending)
            : WorkflowIconsRow(live, item, step, cancelled, !pending));

        var row = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 8),
            Child = main
        };
        // The surface brush is set as a resource reference; setting Background below replaces it
        // with the status tint.
        row.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        if (color is { } c) row.Background = Ux.Argb(c, 0.08);
        return row;
    }

    private UIElement ItemStatusBadge(string status)
    {
        // Any status not listed here, including "new" and blank, falls back to the grey new label.
        var (text, color) = status switch
        {
            "accepted" => (OrdersStrings.StateAccepted, 0xFF3B82F6u),
            "preparing" => (OrdersStrings.StatePreparing, 0xFFF97316u),
            "ready" => (OrdersStrings.StateReady, 0xFFEAB308u),
            "served" => (OrdersStrings.StateServed, 0xFF22C55Eu),
            "paid" => (OrdersStrings.StatePaid, 0xFF059669u),
            "rejected" => (OrdersStrings.StateRejected, 0xFFEF4444u),
            "cancelled" => (OrdersStrings.StateCancelled, 0xFFEF4444u),
            _ => (OrdersStrings.StateNew, 0xFF6B7280u),
        };
        return Ux.Pill(text, color);
    }

    /// <summary>
    /// Each forward button toggles its step. If the line has reached the step it moves back one;
    /// otherwise it jumps straight there. For example, at accepted, tapping prepare gives
    /// preparing, tapping accept gives "new" and tapping serve gives served.
    /// </summary>
    private UIElement WorkflowIconsRow(OrderSummary live, OrderItem item, int step, bool cancelled, bool enabled)
    {
        var row = new DockPanel();

        // The cancel toggle is docked right, set apart from the forward steps.
        var cancel = StepButton(cancelled, 0xFFEF4444, "\uE711", OrdersStrings.CancelItemAction, enabled,
            null, () => _ = M.ChangeItemStatusAsync(live, item.LineId,
                cancelled ? "new" : "cancelled"));
        // A cancelled line has step -1, so every forward button shows inactive, and tapping accept
        // moves it straight to accepted.
        cancel.TestId("item-cancel");
        // Added first and docked right so it holds the right edge before the step row fills the
        // rest.
        DockPanel.SetDock(cancel, Dock.Right);
        row.Children.Add(cancel);

        row.Children.Add(Ux.Row(
            StepButton(step >= 1, 0xFF3B82F6, "\uE72E", OrdersStrings.StateAccepted, enabled,
                "item-accept",
                () => _ = M.ChangeItemStatusAsync(live, item.LineId, step >= 1 ? "new" : "accepted")),
            StepButton(step >= 2, 0xFFF59E0B, "\uE7E7", OrdersStrings.StatePreparing, enabled,
                "item-prepare",
                () => _ = M.ChangeItemStatusAsync(live, item.LineId, step >= 2 ? "accepted" : "preparing")),
            StepButton(step >= 3, 0xFF22C55E, "\uE73E", OrdersStrings.StateServed, enabled,
                "item-serve",
                () => _ = M.ChangeItemStatusAsync(live, item.LineId, step >= 3 ? "preparing" : "served"))));
        return row;
    }

    private UIElement ServeWorkflowRow(OrderSummary live, OrderItem item, string status, bool enabled)
    {
        // Recomputed from the status passed in; ItemRow passes the same effective status, so it
        // matches ItemRow's step.
        var step = ServeFlow.WorkflowStep(status);
        var row = new DockPanel();
        // Cancel and the single guarded step back sit at the right; the step back lives in
        // the more-actions menu.
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // A cancel button appears only for the Immediate and RequestDeletion modes; other modes
        // show no cancel button.
        var cancel = ServeFlow.WaiterItemCancelMode(status);
        if (cancel is Garvora.Orders.Logic.ItemCancelMode.Immediate or Garvora.Orders.Logic.ItemCancelMode.RequestDeletion)
        {
            var cancelBtn = Ux.IconButton("\uE711", OrdersStrings.CancelItemAction, "item-cancel",
                () => _ = CancelLineAsync(live, item, status));
            cancelBtn.Foreground = Ux.Rgb(0xEF4444u);
            cancelBtn.IsEnabled = enabled;
            actions.Children.Add(cancelBtn);
        }

        // A null previous status means no step back, and so no more-actions button.
        var back = ServeFlow.PreviousWorkflowStatus(status);
        if (back is not null)
        {
            // The click handler given here does nothing; the Click handler added below opens the
            // menu under the button.
            var more = Ux.IconButton("\uE712", OrdersStrings.MoreActions, "item-more", () => { });
            more.IsEnabled = enabled;
            var menu = new ContextMenu();
            var unclear = new MenuItem { Header = OrdersStrings.StepBackAction, MinHeight = Ux.Touch };
            unclear.TestId("item-step-back");
            unclear.Click += (_, _) => _ = M.ChangeItemStatusAsync(live, item.LineId, back);
            menu.Items.Add(unclear);
            more.ContextMenu = menu;
            more.Click += (_, _) =>
            {
                menu.PlacementTarget = more;
                menu.IsOpen = true;
            };
            actions.Children.Add(more);
        }

        DockPanel.SetDock(actions, Dock.Right);
        row.Children.Add(actions);

        // Guarded mapping: a tap goes to the target the guard allows, and the control is
        // enabled only while there is one. Reaching "served" goes through the undoable serve.
        Button StepRow(int icon, uint color, string glyph, string name, string id)
        {
            // The target is computed once per render. A null target disables the button, and the
            // callback checks again.
            var target = ServeFlow.WorkflowTapTarget(step, icon, false);
            return StepButton(step >= icon, color, glyph, name, enabled && target is not null, id, () =>
            {
                if (target is null) return;
                // Reaching served goes through ServeLines so it can be undone, with the line's
                // current status as the revert target.
                if (target == "served")
                {
                    ServeLines(new Dictionary<string, string> { [item.LineId] = status });
                    return;
                }
                _ = M.ChangeItemStatusAsync(live, item.LineId, target);
            });
        }
        row.Children.Add(Ux.Row(
            StepRow(1, 0xFF3B82F6, "\uE72E", OrdersStrings.StateAccepted, "item-accept"),
            StepRow(2, 0xFFF59E0B, "\uE7E7", OrdersStrings.StatePreparing, "item-prepare"),
            StepRow(3, 0xFF22C55E, "\uE73E", OrdersStrings.StateServed, "item-serve")));
        return row;
    }

    /// <summary>
    /// The cancel mode is evaluated again from the status captured at render time.
    /// </summary>
    private async Task CancelLineAsync(OrderSummary live, OrderItem item, string prev)
    {
        switch (ServeFlow.WaiterItemCancelMode(prev))
        {
            // An immediate cancel is sent at once and can be undone back to the prior status.
            case Garvora.Orders.Logic.ItemCancelMode.Immediate:
                _ = M.ChangeItemStatusAsync(live, item.LineId, "cancelled");
                StartUndo(OrdersStrings.ItemCancelledMsg, () => _ = M.ChangeItemStatusAsync(live, item.LineId, prev));
                break;
            // A cancel that needs confirmation sends nothing unless the dialog returns true, and
            // it offers no undo.
            case Garvora.Orders.Logic.ItemCancelMode.RequestDeletion:
                var dlg = new GarvoraDialog
                {
                    Title = OrdersStrings.CancelItemAction,
                    Content = Ux.Group("item-cancel-confirm-dialog",
                        new TextBlock { Text = OrdersStrings.ConfirmCancelCookingItem, TextWrapping = TextWrapping.Wrap },
                        null),
                    PrimaryText = OrdersStrings.CancelItemAction,
                    SecondaryText = OrdersStrings.DialogKeep,
                    IsDestructive = true,
                    PrimaryTestId = "item-cancel-confirm",
                };
                if (await GarvoraDialogs.ShowAsync(this, dlg))
                    _ = M.ChangeItemStatusAsync(live, item.LineId, "cancelled");
                break;
        }
    }

    /// <summary>Step icon button (cancel + the forward steps). Hookup handlers stay with the
    /// caller so the item-status commands keep their exact call sites.</summary>
    private static Button StepButton(bool active, uint color, string glyph, string name,
        bool enabled, string? id, Action onClick)
    {
        // The button is 48 by 48 for touch. Inactive steps use a faint grey, active steps the
        // step's colour.
        var btn = new Button
        {
            Content = new GarvoraIcon { Glyph = glyph },
            Width = 48,
            Height = 48,
            Margin = new Thickness(0, 0, 6, 0),
            IsEnabled = enabled,
            Background = active ? Ux.Argb(color, 0.2) : Ux.Rgb(0x6B7280, 0.08),
            Foreground = active ? Ux.Argb(color) : Ux.Rgb(0x6B7280, 0.6),
            ToolTip = name
        };
        // The automation name repeats the tooltip; the automation id is set only when an id is
        // given.
        AutomationProperties.SetName(btn, name);
        if (id is not null) AutomationProperties.SetAutomationId(btn, id);
        btn.Click += (_, _) => onClick();
        return btn;
    }

    private UIElement Actions(OrderSummary live, string status, DetailUi detail)
    {
        var pending = detail.PendingOrderAction;
        // Paid and cancelled orders hide both the add-items and awaiting-pickup actions.
        var disabled = status is "paid" or "cancelled";
        var p = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        void AddAction(FrameworkElement e)
        {
            e.HorizontalAlignment = HorizontalAlignment.Stretch;
            e.Margin = new Thickness(0, 0, 0, 8);
            p.Children.Add(e);
        }

        // Accept and reject appear only while acceptance is pending, and each only when the host
        // supplies its callback.
        if (OrderAcceptance.IsPendingAcceptance(status) && (_host.OnAccept is not null || _host.OnReject is not null))
        {
            var panel = new UniformGrid2();
            if (_host.OnReject is not null)
                panel.Add(Ux.Button(OrdersStrings.RejectOrder, "order-reject",
                    () => _host.OnReject!(live), ButtonKind.Danger, enabled: !pending));
            if (_host.OnAccept is not null)
                panel.Add(Ux.Button(OrdersStrings.AcceptOrder, "order-accept",
                    () => _host.OnAccept!(live), ButtonKind.Primary, enabled: !pending));
            AddAction(panel.Panel);
        }

        // Adding items is offered unless the order is paid or cancelled.
        if (!disabled)
            if (_host.OnAddItems is not null)
                AddAction(Ux.Button(OrdersStrings.AddItems, "order-add-items",
                    () => _host.OnAddItems!(live), enabled: !pending));

        // Awaiting pickup: offered only when the loaded order allows it.
        if (status != "awaiting_pickup" && !disabled
            && OrdersMonitorController.AwaitingPickupAllowed(detail.Order))
            AddAction(Ux.Button(OrdersStrings.StatusAwaitingPickup, "order-awaiting-pickup",
                () => _ = M.MarkAwaitingPickupAsync(live),
                ButtonKind.Primary,
                enabled: !pending));

        // Order cancel is left out while acceptance is pending; it also needs the host callback
        // and a status that allows cancelling.
        if (_host.OnCancel is not null && OrderAcceptance.CanCancelOrder(status)
                                       && !OrderAcceptance.IsPendingAcceptance(status))
        {
            var cancel = Ux.Button(OrdersStrings.CancelOrderAction, "order-cancel",
                () => _host.OnCancel!(live), enabled: !pending);
            // Lowered opacity makes cancel stand out less than the forward actions.
            cancel.Opacity = 0.75;
            AddAction(cancel);
        }

        return p;
    }

    // ---------- confirmed-customer block ----------

    private static UIElement CustomerLine(OrderCustomer c)
    {
        // The name and phone are each shown only when not blank.
        var line = new WrapPanel();
        if (!string.IsNullOrWhiteSpace(c.Name))
            line.Children.Add(Ux.Text(c.Name + "  ", "Garvora.Text.Body", null, true, false));
        if (!string.IsNullOrWhiteSpace(c.Phone))
        {
            var dial = c.Phone!;
            var link = new Hyperlink(new Run("📞 " + dial));
            // Tapping the number passes it unchanged to PhoneHandoff.Dial.
            link.Click += (_, _) => PhoneHandoff.Dial(dial);
            line.Children.Add(new TextBlock(link) { VerticalAlignment = VerticalAlignment.Center });
        }

        return line;
    }

    // ---------- courier assignment block (dispatcher-only) ----------

    private UIElement CourierAssign(OrderSummary live, string? assignedSub, string? assignedName,
        IReadOnlyList<CourierOption> roster, bool pending, bool handoff)
    {
        // The header shows the assigned courier's name, or a dash when there is none.
        var col = Ux.Column(8, Ux.Text($"🛵 {OrdersStrings.CourierLabel}: " +
                                       (string.IsNullOrWhiteSpace(assignedName) ? "—" : assignedName),
            "Garvora.Text.Body", bold: true));
        var row = new UniformGrid2();
        // With an empty roster, which is always the case when handoff is not allowed, there is no
        // assign button.
        if (roster.Count > 0)
        {
            // One button opens the courier roster as a menu.
            var assign = Ux.Button(
                assignedSub is null ? $"🛵 {OrdersStrings.AssignToCourier}"
                    : $"↪ {OrdersStrings.ReassignCourier}",
                "order-courier-assign", () => { }, enabled: !pending);
            var menu = new ContextMenu();
            foreach (var opt in roster)
            {
                // The courier already assigned stays in the list but cannot be picked again.
                var item = new MenuItem { Header = opt.Name, MinHeight = Ux.Touch, IsEnabled = opt.Sub != assignedSub };
                item.TestId($"order-courier-option-{opt.Sub}");
                // The last argument tells the monitor whether this is a reassignment.
                item.Click += (_, _) => _ = M.AssignCourierAsync(live, opt.Sub, opt.Name,
                    assignedSub is not null);
                menu.Items.Add(item);
            }

            assign.ContextMenu = menu;
            assign.Click += (_, _) =>
            {
                menu.PlacementTarget = assign;
                menu.IsOpen = true;
            };

            row.Add(assign);
        }

        // Unassign needs both an allowed handoff and a current assignment.
        if (handoff && assignedSub is not null)
            row.Add(Ux.Button("↩\uFE0E " + OrdersStrings.UnassignCourier, "order-courier-unassign",
                () => _ = M.UnassignCourierAsync(live), enabled: !pending));

        // The button row is added only when it has at least one button.
        if (row.Panel.Children.Count > 0) col.Children.Add(row.Panel);

        var block = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(12),
            Margin = new Thickness(0, 16, 0, 0), Child = col
        };
        block.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        return block;
    }

    // ---------- custody block (the delivery's state) ----------

    private static string ClockOf(string? iso) =>
        OwnerLifecycle.ParseMs(iso) is { } ms
            ? DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture)
            : "—";

    /// <summary>The delivery's custody block: an unavailable or returning delivery, the retry
    /// banner, the retry / return / receive actions, and the in-flight action line. Null when
    /// there is nothing to show.</summary>
    private UIElement? Custody(OrderSummary live, OrderFile order)
    {
        // The venue view is computed for the current time, which is why the 30-second clock
        // re-renders this block.
        var canonical = OwnerLifecycle.CanonOf(order);
        var v = OwnerLifecycle.ToVenueView(canonical, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var retry = OwnerRetry.ViewOf(order, live.Source);
        var entry = M.Lifecycle.EntryFor(live.OrderId)?.State;
        // Returns null when there is no venue mode, no lifecycle entry and no retry view, so
        // Render adds nothing.
        if (v.Mode == OwnerLifecycle.VenueMode.None && entry is null && retry == OwnerRetry.View.None)
            return null;

        // The acting staff member's sub decides which retry, return and receive actions are
        // offered.
        var me = M.ActingStaff?.Sub;
        // A failed entry does not count as in flight, so the actions become available again after
        // a failure.
        var inFlight = entry is not null && entry.Phase != OwnerLifecycle.ActionPhase.Failed;

        var p = new StackPanel();

        // Adds one line of text wrapped in a group with the given id, with a small gap beneath it.
        void Block(string id, string text, Brush? color = null,
            bool bold = false, string style = "Garvora.Text.Body")
        {
            var t = Ux.Text(text, style, color, bold);
            t.Margin = new Thickness(0, 0, 0, 6);
            p.Children.Add(Ux.Group(id, t, text));
        }

        var holder = v.HolderName ?? v.HolderSub;
        switch (v.Mode)
        {
            case OwnerLifecycle.VenueMode.Unavailable:
                // The open attempt supplies the reason shown for the unavailable state; a missing
                // attempt passes a null reason.
                var attempt = OwnerLifecycle.OpenAttempt(canonical);
                Block("order-custody-unavailable",
                    "📵 " + OrdersStrings.LifecycleDispUnavailable(
                        OwnerLifecycleText.Reason(M.Strings, attempt?.Reason), ClockOf(v.WaitUntil)),
                    bold: true);
                // The overdue line repeats the wait-until time in red.
                if (v.Overdue)
                    Block("order-custody-overdue", "⏰ " + OrdersStrings.LifecycleDispOverdue(ClockOf(v.WaitUntil)),
                        Ux.Rgb(0xDC2626), style: "Garvora.Text.Body");
                break;
            case OwnerLifecycle.VenueMode.Returning:
                Block("order-custody-returning",
                    "↩\uFE0E " + OrdersStrings.LifecycleReturningWith(holder), bold: true);
                if (v.Cancelled)
                    Block("order-custody-cancelled", OrdersStrings.LifecycleCancelledReturn,
                        Ux.Rgb(0xDC2626), style: "Garvora.Text.Body");
                if (v.ReturnReason is { } rr)
                    p.Children.Add(Ux.Caption(
                        $"{OrdersStrings.LifecycleReasonLabel}: " + OwnerLifecycleText.Reason(M.Strings, rr)));
                // A note shown when the acting staff member is the one who can receive the return
                // themselves.
                if (v.SelfReceive(me))
                    Block("order-custody-self-receive", OrdersStrings.LifecycleSelfReceive,
                        style: "Garvora.Text.Caption");
                break;
        }

        // Retry banner: pending stays a caption until the outcome is known; anything else
        // needs attention.
        if (OrdersStrings.RetryBanner(
                retry, OwnerRetry.Parse(OwnerLifecycle.AutoDispatchRetryRaw(order)), ClockOf) is { } banner)
        {
            // An awaiting retry is shown as a plain caption; every other banner uses the red
            // attention style.
            if (retry == OwnerRetry.View.Awaiting)
                Block("order-retry-pending", "🔁 " + banner, style: "Garvora.Text.Caption");
            else
                Block("order-retry-attention", "⚠\uFE0F " + banner,
                    Ux.Rgb(0xDC2626), style: "Garvora.Text.Body");
        }

        // Actions, disabled while an action is in flight.
        var actions = new UniformGrid2();
        // Each action also depends on the acting staff member, and all of them are disabled while
        // an action is in flight.
        if (v.CanRetry(me))
            actions.Add(Ux.Button("🔁 " + OrdersStrings.LifecycleBtnRetryDelivery, "order-retry-delivery",
                () => _ = M.RetryDeliveryAsync(live, order), ButtonKind.Primary, enabled: !inFlight));
        if (v.CanReturnToVenue(me))
            actions.Add(Ux.Button("↩\uFE0E " + OrdersStrings.LifecycleBtnReturnToVenue,
                "order-return-venue",
                () => _ = ReturnToVenueAsync(live, order), enabled: !inFlight));
        // Receive also requires a return id on the view.
        if (v.CanReceive(me) && v.ReturnId is not null)
            actions.Add(Ux.Button("📦 " + OrdersStrings.LifecycleBtnReceiveReturn, "order-receive-return",
                () => _ = ReceiveReturnAsync(live, order, v), ButtonKind.Primary, enabled: !inFlight));
        if (actions.Panel.Children.Count > 0) p.Children.Add(actions.Panel);

        // The current lifecycle entry, failed or not, adds its own state line.
        if (entry is not null) p.Children.Add(LifecycleLine(live, entry));

        var block = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(12),
            Margin = new Thickness(0, 12, 0, 0), Child = p
        };
        // Overdue takes precedence with red, then any venue mode with violet; otherwise the
        // default surface brush is used.
        if (v.Overdue)
            block.Background = Ux.Rgb(0xDC2626, 0.12);
        else if (v.Mode != OwnerLifecycle.VenueMode.None)
            block.Background = Ux.Rgb(0x7C3AED, 0.10);
        else
            block.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        return Ux.Group("order-detail-custody", block);
    }

    /// <summary>State line + actions for one delivery action, driven by its own phase.</summary>
    private UIElement LifecycleLine(OrderSummary live, OwnerLifecycle.ActionState a)
    {
        // The state text comes with a failure flag that turns it red.
        var (text, failed) = OwnerLifecycleText.StateLine(M.Strings, a);
        var line = Ux.Text(text, "Garvora.Text.Caption",
            failed ? Ux.Rgb(0xDC2626u) : null);
        // The group id ends in the phase name in lower case, so each phase has its own id.
        var col = Ux.Column(4, Ux.Group($"order-lifecycle-{a.Phase.ToString().ToLowerInvariant()}",
            line, text));
        var row = new WrapPanel();
        // Recheck is offered only in the submitting and committed phases.
        if (a.Phase is OwnerLifecycle.ActionPhase.Submitting or OwnerLifecycle.ActionPhase.Committed)
            row.Children.Add(Ux.Button(OrdersStrings.LifecycleRecheck, "order-lifecycle-recheck",
                () => _ = M.RecheckLifecycleAsync(live)));
        // Dismiss is offered in every phase except pending and sending.
        if (a.Phase is not (OwnerLifecycle.ActionPhase.Pending or OwnerLifecycle.ActionPhase.Sending))
            row.Children.Add(Ux.Button(OrdersStrings.NoticeDismiss, "order-lifecycle-dismiss",
                () => M.DismissLifecycle(live)));
        if (row.Children.Count > 0) col.Children.Add(row);
        return Ux.Group("order-lifecycle-state", col, text);
    }

    /// <summary>Asks for a reason and an optional short note, then returns the order to the venue.</summary>
    private async Task ReturnToVenueAsync(OrderSummary live, OrderFile snapshot)
    {
        // Defaults to the first reason; the list must not be empty.
        var reason = OwnerLifecycle.DispatcherReturnReasons[0];
        var reasons = new StackPanel();
        foreach (var r in OwnerLifecycle.DispatcherReturnReasons)
        {
            var rb = new RadioButton
            {
                Content = OwnerLifecycleText.Reason(M.Strings, r),
                GroupName = "order-return-reason",
                IsChecked = r == reason,
                MinHeight = Ux.Touch, VerticalContentAlignment = VerticalAlignment.Center,
            };
            rb.TestId($"order-return-reason-{r}");
            // Copied into a local so each radio button's handler sets its own reason.
            var captured = r;
            rb.Checked += (_, _) => reason = captured;
            reasons.Children.Add(rb);
        }

        // The note is limited to 280 characters.
        var note = new TextBox { MinWidth = 380, MaxLength = 280, Padding = new Thickness(6) };
        note.TestId("order-return-note");
        var dlg = new GarvoraDialog
        {
            Title = OrdersStrings.LifecycleModalReturnTitle,
            Content = Ux.Column(6,
                Ux.Muted(OrdersStrings.LifecycleModalReturnHint),
                Ux.Caption(OrdersStrings.LifecycleReasonLabel),
                reasons,
                Ux.Caption(OrdersStrings.LifecycleNoteLabel),
                note),
            PrimaryText = OrdersStrings.LifecycleBtnReturnToVenue,
            SecondaryText = OrdersStrings.NoticeDismiss,
            CloseOnBackdrop = false,
            PrimaryTestId = "order-return-submit",
            SecondaryTestId = "order-return-cancel",
        };
        // The return is sent only when the dialog returns true, with the chosen reason and the
        // note text.
        if (await GarvoraDialogs.ShowAsync(this, dlg))
            await M.ReturnToVenueAsync(live, snapshot, reason, note.Text);
    }

    /// <summary>Confirms receipt of the returned order.</summary>
    private async Task ReceiveReturnAsync(OrderSummary live, OrderFile snapshot, OwnerLifecycle.VenueView v)
    {
        // Prefers "#" plus the order number, then the order id, then an empty string.
        var who = snapshot.OrderNumber is { } number ? $"#{number}" : snapshot.OrderId ?? "";
        var holder = v.HolderName ?? v.HolderSub;
        // A cancelled return uses its own wording.
        var msg = v.Cancelled
            ? OrdersStrings.LifecycleReceiveMessageCancelled(who, holder)
            : OrdersStrings.LifecycleReceiveMessage(who, holder);
        var dlg = new GarvoraDialog
        {
            Title = OrdersStrings.LifecycleReceiveTitle,
            Content = new TextBlock { Text = msg, TextWrapping = TextWrapping.Wrap, MaxWidth = 460 },
            PrimaryText = OrdersStrings.LifecycleBtnReceiveReturn,
            SecondaryText = OrdersStrings.NoticeDismiss,
            PrimaryTestId = "order-receive-confirm"
        };
        // Receipt is sent only after the dialog returns true.
        if (await GarvoraDialogs.ShowAsync(this, dlg))
            await M.ReceiveReturnAsync(live, snapshot);
    }

    /// <summary>
    /// Uses the line's own name when not blank; otherwise the menu name for its item id, or the raw
    /// id when that is missing.
    /// </summary>
    private static string NameOf(OrderItem item, MenuNames names)
        => string.IsNullOrWhiteSpace(item.ItemName)
            ? (names.Items.TryGetValue(item.ItemId, out var n) ? n : item.ItemId)
            : item.ItemName;

    /// <summary>
    /// Treats a null or blank status as "new".
    /// </summary>
    private static string Blank(string? s) => string.IsNullOrWhiteSpace(s) ? "new" : s;
}
