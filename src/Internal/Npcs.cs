using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.UI.Relations;
using UnityEngine;
using NPC = Il2CppScheduleOne.NPCs.NPC;

namespace VelvoTo.Internal;

/// <summary>
/// NPC lookup. NPCs aren't building-owned, so they aren't in the placed-
/// building list — they're found through the NPC manager's registry
/// (with a <see cref="UnityEngine.Object.FindObjectsOfType"/> fallback)
/// and re-checked periodically for ones that joined late.
/// </summary>
internal static class Npcs
{
    /// <summary>
    /// NPC ids a mod wants kept visible. On a timer the host re-shows these
    /// NPCs' relation circles (their name and offer button) and refreshes
    /// their quest availability.
    /// </summary>
    internal static readonly HashSet<string> Visible =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private static readonly Dictionary<string, NPC> Cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starting at -100 makes the first Refresh read at once, because the 5-second gap has already
    /// passed.
    /// </summary>
    private static float _cacheAt = -100f;

    /// <summary>Every NPC currently in the world, from a cache that's
    /// re-read every few seconds.</summary>
    public static List<NPC> AllNative()
    {
        Refresh();
        return Cache.Values.Where(n => n != null).ToList();
    }

    /// <summary>Find an NPC by its id, or null.</summary>
    internal static NPC Find(string id)
    {
        if (string.IsNullOrEmpty(id) || !Session.InSave) return null;
        if (Cache.TryGetValue(id, out var hit) && hit != null) return hit;
        // A miss bypasses the 5-second throttle. Every lookup of an id that isn't loaded yet
        // rebuilds the whole cache.
        _cacheAt = -100f; // not there — maybe it just loaded
        Refresh();
        return Cache.TryGetValue(id, out var again) ? again : null;
    }

    private static void Refresh()
    {
        if (Time.unscaledTime - _cacheAt < 5f) return;
        _cacheAt = Time.unscaledTime;
        // The cache is cleared before reading, so NPCs that have gone drop out. If both reads
        // fail, the cache stays empty until the next refresh.
        Cache.Clear();
        try
        {
            var reg = NPCManager.NPCRegistry;
            for (int i = 0; reg != null && i < reg.Count; i++)
            {
                var n = reg[i];
                if (n != null && !string.IsNullOrEmpty(n.ID)) Cache[n.ID] = n;
            }
        }
        catch { }
        // The scene search runs only when the registry yielded nothing, not to add to it.
        if (Cache.Count == 0)
        {
            try
            {
                foreach (var n in UnityEngine.Object.FindObjectsOfType<NPC>())
                    if (n != null && !string.IsNullOrEmpty(n.ID)) Cache[n.ID] = n;
            }
            catch { }
        }
    }

    /// <summary>
    /// Per-frame NPC upkeep. Polls the customer events, then re-shows the
    /// declared NPCs' name+offer circles on a timer and refreshes their quest
    /// availability. The visibility pass only does work once something has
    /// declared an NPC id.
    /// </summary>
    public static void Tick()
    {
        if (!Session.InSave)
        {
            // Customer hooks are reset only on the first tick after leaving a save, while the
            // caches still hold entries.
            if (Cache.Count > 0 || Circles.Count > 0) CustomerDeals.Reset();
            Cache.Clear();
            Circles.Clear();
            return;
        }
        CustomerDeals.Tick();

        // The visibility pass runs every 4 seconds, and only while some NPC id is declared.
        if (Visible.Count == 0 || Time.unscaledTime < _visAt) return;
        _visAt = Time.unscaledTime + 4f;
        // Circles are rescanned at most every 30 seconds. The search includes inactive circles, so
        // hidden ones are found too.
        if (Time.unscaledTime - _circlesAt > 30f)
        {
            _circlesAt = Time.unscaledTime;
            Circles.Clear();
            try
            {
                foreach (var circle in UnityEngine.Object.FindObjectsOfType<RelationCircle>(true))
                {
                    var asg = circle?.AssignedNPC?.ID;
                    if (asg != null) Circles[asg] = circle;
                }
            }
            catch { }
        }

        foreach (var id in Visible)
        {
            var npc = Find(id);
            if (npc == null) continue;
            try
            {
                // Quest availability: keep the declared NPC's potential-customer
                // PoI live, and refresh its circle's blackout below.
                var cust = npc.GetComponent<Customer>();
                if (cust != null)
                {
                    // The PoI is created first if it is missing, so the update has something to
                    // act on.
                    if (cust.potentialCustomerPoI == null) cust.SetupPoI();
                    cust.UpdatePotentialCustomerPoI();
                }
                // The NPC's connections keep their Customer PoIs live as well.
                var conns = npc.RelationData?.Connections;
                for (int i = 0; conns != null && i < conns.Count; i++)
                {
                    var cc = conns[i]?.GetComponent<Customer>();
                    if (cc != null) cc.UpdatePotentialCustomerPoI();
                }
                if (Circles.TryGetValue(id, out var c) && c != null) c.UpdateBlackout();
            }
            catch { }
        }
    }

    private static float _visAt;
    /// <summary>
    /// Starting at -100 makes the first visibility pass scan the circles.
    /// </summary>
    private static float _circlesAt = -100f;
    private static readonly Dictionary<string, RelationCircle> Circles =
        new(StringComparer.OrdinalIgnoreCase);
}
