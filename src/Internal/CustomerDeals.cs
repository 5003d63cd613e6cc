using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using UnityEngine;
using UnityEngine.Events;

namespace VelvoTo.Internal;

/// <summary>
/// The customer deal events. Offers, deals, and completions all run through
/// <see cref="Customer"/> components on NPCs, and this walks the live customer
/// list to hook each one once and turn its quest into a plain record.
/// </summary>
internal static class CustomerDeals
{
    /// <summary>
    /// Instance ids of customers that already have listeners. It is cleared by Reset, so the next
    /// save's customers get hooked again.
    /// </summary>
    private static readonly HashSet<int> Hooked = new();
    /// <summary>
    /// Last polled offered state per customer id. OfferHook fires only when this goes from false to
    /// true.
    /// </summary>
    private static readonly Dictionary<int, bool> Offered = new();
    private static float _next;

    public static void Tick()
    {
        // Polls at most once a second of unscaled time, so a paused or slowed game still polls.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 1f;
        // Nothing is hooked until some hook has a handler. Customers seen after that are hooked on
        // the next poll.
        if (Customers.OfferHook.Count + Customers.AcceptHook.Count + Customers.DoneHook.Count == 0)
            return;

        // the customers in the world are the unlocked and locked lists.
        var all = new List<Il2CppScheduleOne.Economy.Customer>();
        try
        {
            var un = Customer.UnlockedCustomers;
            for (int i = 0; un != null && i < un.Count; i++) if (un[i] != null) all.Add(un[i]);
            var lc = Customer.LockedCustomers;
            for (int i = 0; lc != null && i < lc.Count; i++) if (lc[i] != null) all.Add(lc[i]);
        }
        catch { }

        foreach (var c in all)
        {
            int id;
            try { id = c.GetInstanceID(); }
            catch { continue; }

            // onContractAssigned and onDealCompleted are things scripts listen
            // to, added once per customer.
            if (Hooked.Add(id))
            {
                try { c.onDealCompleted.AddListener((UnityAction)new Action(() =>
                    Customers.DoneHook.Raise(Info(c, c.CurrentContract?.ProductList,
                        c.CurrentContract != null ? c.CurrentContract.Payment : 0f)))); }
                catch { }
                // The contract passed to the event is used here, not CurrentContract, which may
                // not be set yet.
                try { c.onContractAssigned.AddListener((UnityAction<Il2CppScheduleOne.Quests.Contract>)new Action<Il2CppScheduleOne.Quests.Contract>(ct =>
                    Customers.AcceptHook.Raise(Info(c, ct?.ProductList, ct != null ? ct.Payment : 0f)))); }
                catch { }
            }

            // an offer is a quest that's OFFERED — there's no event for it, so
            // it's polled, and only fires on the offer itself.
            bool isOffered = false;
            try { isOffered = c.OfferedContractInfo != null; } catch { }
            Offered.TryGetValue(id, out var was);
            Offered[id] = isOffered;

            // An offer that stays open fires once. If it is withdrawn and offered again, it fires
            // again.
            if (isOffered && !was)
            {
                try
                {
                    var oi = c.OfferedContractInfo;
                    Customers.OfferHook.Raise(Info(c, oi?.Products, oi?.Payment ?? 0f));
                }
                catch { }
            }
        }
    }

    private static DealInfo Info(Il2CppScheduleOne.Economy.Customer c, ProductList list, float pay)
    {
        var d = new DealInfo { Payment = pay };
        // If reading the NPC throws, Customer is left unset. The payment and products are still
        // filled in.
        try { d.Customer = new NpcRef(c.NPC?.ID); } catch { }
        var ps = new List<(string, int)>();
        try
        {
            var entries = list?.entries;
            for (int i = 0; entries != null && i < entries.Count; i++)
                if (entries[i] != null)
                    ps.Add((entries[i].ProductID, entries[i].Quantity));
        }
        catch { }
        // Products is never null. A missing or unreadable list gives an empty one.
        d.Products = ps;
        return d;
    }

    public static void Reset()
    {
        Hooked.Clear();
        Offered.Clear();
    }
}
