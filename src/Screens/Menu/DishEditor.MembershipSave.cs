/*
 * Saves whether a dish is offered at a location and brings the editor in line with the result. It
 * also rereads the dish after a queued change to take up its location prices.
 * PersistMembershipAsync clears the busy and optimistic flags, then applies confirmed prices,
 * keeps a queued change, or records an error. Both methods stop once the editor is closed and
 * redraw the tab.
 */
using BrareTec.Menu;
using Garvora.Core.Support;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrareTec.Screens.Menu;

internal sealed partial class DishEditor
{
    private enum Tab { Basics, Photo, Availability, Options, Recipe, Media, Pricing, Stock }

    /// <summary>
    /// Сохраняет членство блюда в локации. При включении возвращает прежнюю
    /// собственную цену локации, если она была запомнена.
    /// </summary>
    private async Task PersistMembershipAsync(string dishId, string? categoryId, string lid, bool to,
        string locName, bool offerUndo, string memberNotSaved)
    {
        // A restore price is sent only when enabling and only if a remembered price above zero
        // exists; a stored 0 sends null.
        var (online, prices, reason, queued) =
            await _menu.SetDishMembershipAsync(dishId, categoryId, lid, to,
                !to ? null
                : _memberRestore.TryGetValue(lid, out var rest) && rest > 0 ? rest : null,
                text =>
                {
                    // The later-failure callback sets the error and redraws through the UI
                    // dispatcher.
                    _host.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _memberError = CardAvailabilityText.Fill(
                            memberNotSaved, ("loc", locName), ("reason", text));
                        RenderTab();
                    }));
                });
        // After the await the editor may be closed, so no state is touched then.
        if (_closed) return;
        _memberBusy = false;
        _memberOptimistic = null;
        if (online != null)
        {
            MemberSynced(online, prices);
            // Once confirmed, the remembered price is dropped so it is not restored again.
            if (to) _memberRestore.Remove(lid);
            if (offerUndo) OfferMemberUndo(to);
        }
        else if (queued)
        {
            if (offerUndo) OfferMemberUndo(to);
        }
        else
        {
            // A null reason fills the placeholder with empty text.
            _memberError = CardAvailabilityText.Fill(
                memberNotSaved, ("loc", locName), ("reason", reason ?? ""));
        }
        RenderTab();
    }

    /// <summary>
    /// После очереди членства перечитывает канон блюда и принимает цены локации.
    /// </summary>
    private async Task ReloadMemberCanonAsync(string itemId, string locId)
    {
        try
        {
            var canon = await S.Menu.LoadDishAsync(itemId, null, S.Life);
            if (_closed || canon.CanonUnknown) return;
            var memberPrices = new Dictionary<string, double?>();
            // Only this location's price is passed, or null when the reread dish has none.
            memberPrices[locId] = canon.LocationPrices.TryGetValue(locId, out var price) ? price : null;
            MemberSynced(canon.LocationPrices, memberPrices);
            RenderTab();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates; other failures are only logged and the current state stays.
            S.Log.Warn("menu", "карточка: канон после очереди членства не прочитан " + itemId, ex);
        }
    }
}
