using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;

namespace VelvoTo.Internal;

/// <summary>
/// The offers mods made to sell their items in the game's shops. Once a save is in and the game's
/// shops exist, each offer whose item is in the registry gets one listing in every shop it names.
/// The shops come anew with each save, so the listings are put in again for every save.
/// </summary>
internal static class Shops
{
    internal static readonly List<ShopOffer> Offers = new();
    /// <summary>Set by Sell, so the next tick places what waits.</summary>
    internal static bool Dirty;

    /// <summary>The listings made for each offer in this save, with the shop each went into.</summary>
    private static readonly Dictionary<ShopOffer, List<(ShopInterface Shop, ShopListing Listing)>> Made = new();
    private static bool _inSave;
    private static float _next;

    public static int Placed => Made.Values.Sum(l => l.Count);
    public static int Waiting => Offers.Count(o => !o.Withdrawn && o._in.Count == 0);

    /// <summary>The game's shops in this save.</summary>
    public static List<ShopInterface> AllShops()
    {
        var list = new List<ShopInterface>();
        try
        {
            var all = ShopInterface.AllShops;
            for (int i = 0; all != null && i < all.Count; i++) if (all[i] != null) list.Add(all[i]);
        }
        catch { }
        return list;
    }

    public static void Tick()
    {
        if (!Session.InSave)
        {
            // The shops went with the save; nothing of this save's is in them any more.
            if (_inSave) { _inSave = false; Made.Clear(); foreach (var o in Offers) o._in.Clear(); }
            return;
        }
        if (!_inSave) { _inSave = true; Dirty = true; }
        // Something new to place now, else a look every two seconds at what still waits.
        if (!Dirty && (Waiting == 0 || Time.unscaledTime < _next)) return;
        Dirty = false;
        _next = Time.unscaledTime + 2f;
        var shops = AllShops();
        foreach (var o in Offers.ToArray())
            if (!o.Withdrawn) Guard.Run(o.Mod, "selling '" + o.ItemId + "'", () => Place(o, shops));
    }

    /// <summary>"all" names every shop; any other key the shops whose name holds it, letters and digits only, case ignored.</summary>
    private static bool Names(string key, string shopName) =>
        key == VelvoTo.Shops.Everywhere || (DeadDrops.Key(key).Length > 0 && DeadDrops.Key(shopName).Contains(DeadDrops.Key(key)));

    private static void Place(ShopOffer o, List<ShopInterface> shops)
    {
        var def = Il2CppScheduleOne.Registry.GetItem<StorableItemDefinition>(o.ItemId);
        if (def == null) return;
        if (!Made.TryGetValue(o, out var made)) Made[o] = made = new();
        foreach (var shop in shops)
        {
            if (!Names(o.Shop, shop.ShopName) || made.Any(m => m.Shop == shop)) continue;
            var listing = new ShopListing
            {
                name = def.Name,
                Item = def,
                // A null price keeps the item's own.
                OverridePrice = o.Price.HasValue,
                OverriddenPrice = o.Price ?? def.BasePurchasePrice,
                DefaultStock = o.Stock,
                RestockRate = Items.ParseEnum(o.Restock.ToString(), ShopListing.ERestockRate.Daily),
                CanBeDelivered = o.Deliverable,
            };
            shop.Listings.Add(listing);
            shop.CreateListingUI(listing);
            made.Add((shop, listing));
            o._in.Add(shop.ShopName);
        }
    }

    /// <summary>Takes the offer's listings out of the shops they went into.</summary>
    public static void Pull(ShopOffer o)
    {
        if (Made.TryGetValue(o, out var made))
            foreach (var (shop, listing) in made)
                try
                {
                    if (shop == null) continue;
                    shop.Listings.Remove(listing);
                    for (int i = shop.listingUI.Count - 1; i >= 0; i--)
                        if (shop.listingUI[i]?.Listing == listing) { UnityEngine.Object.Destroy(shop.listingUI[i].gameObject); shop.listingUI.RemoveAt(i); }
                }
                catch { }
        Made.Remove(o);
        o._in.Clear();
    }

    /// <summary>One line per offer for the self-check: the item, the mod, and where it is or why it waits.</summary>
    public static IEnumerable<string> Lines() => Offers.Select(o => $"{o.ItemId} ({o.Mod?.Name}): " +
        (o.Withdrawn ? "withdrawn"
        : o._in.Count > 0 ? "in " + string.Join(", ", o._in)
        : !Session.InSave ? "waiting for a save"
        : !Il2CppScheduleOne.Registry.ItemExists(o.ItemId) ? "waiting for the item"
        : "no shop is called '" + o.Shop + "'"));

    /// <summary>Puts an item's newly rendered icon on its listings already shown.</summary>
    public static void RefreshIcons(string itemId)
    {
        foreach (var (shop, listing) in Made.Values.SelectMany(l => l))
        {
            if (shop == null || listing.Item?.ID != itemId) continue;
            foreach (var ui in shop.listingUI)
                if (ui != null && ui.Listing == listing && ui.Icon != null) ui.Icon.sprite = listing.Item.Icon;
        }
    }
}
