using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using UnityEngine;
using Color = UnityEngine.Color;
using Color32 = UnityEngine.Color32;

namespace VelvoTo.Internal;

/// <summary>
/// The products a mod added: each one is made by the host the way the game
/// makes any other product, a few seconds after a save loads. Guests don't
/// make them; they wait for the host's.
/// </summary>
internal static class Products
{
    internal static readonly List<Product> List = new();
    // When the host's products may be made: a few seconds into a save that is
    // starting, so the game's own setting-up of the save comes first.
    private static float _startAt = -1;
    private static float _next;
    private static bool _hooked;
    private static HashSet<string>? _effectIds;

    /// <summary>How many made in this save, for the self-check.</summary>
    public static int Count => List.Count(p => p.Settled);

    public static void Add(Product p)
    {
        if (string.IsNullOrWhiteSpace(p.Id)) { p.Mod.Error("A product needs an id."); return; }
        // Ids clash regardless of case, and the first mod to add an id keeps it.
        if (List.FirstOrDefault(x => string.Equals(x.Id, p.Id, StringComparison.OrdinalIgnoreCase)) is { } old)
        {
            // Two mods using one id would be one product made twice.
            Core.Log?.Error($"{p.Mod.Name}: the product id '{p.Id}' is already used by {old.Mod.Name}; skipped.");
            Report.Problem("Product id clash '" + p.Id + "'");
            return;
        }
        List.Add(p);
    }

    public static void Tick()
    {
        if (!_hooked)
        {
            _hooked = true;
            // Every load resets each product's state, so products are checked and made again per
            // save, starting 6 seconds in.
            Events.SaveLoadedHook.Add(() => { _startAt = Time.unscaledTime + 6f; foreach (var p in List) { p.Requested = false; p.Settled = false; p.State = "starting"; } });
            Events.SaveExitedHook.Add(() => { _startAt = -1; foreach (var p in List) { p.Requested = false; p.Settled = false; p.State = "waiting for a save"; } });
        }
        if (List.Count == 0 || !Session.InSave || _startAt < 0f) return;
        if (Time.unscaledTime < _startAt || Time.unscaledTime < _next) return;
        // Works at most once a second.
        _next = Time.unscaledTime + 1f;

        if (!Session.IsHost)
        {
            // Guests don't make products; they wait for the host's.
            foreach (var p in List)
                if (!p.Settled) { p.Settled = p.Exists; p.State = p.Exists ? "from the host" : "waiting for the host"; }
            return;
        }

        ProductManager? pm = null;
        try
        {
            if (NetworkSingleton<ProductManager>.InstanceExists) pm = NetworkSingleton<ProductManager>.Instance;
        }
        catch { }
        // No product manager yet; tried again a second later.
        if (pm == null) return;

        foreach (var p in List)
            if (!p.Settled)
                Guard.Run(p.Mod, "product '" + p.Id + "'", () => Step(pm, p));
    }

    private static void Step(ProductManager pm, Product p)
    {
        if (p.Exists)
        {
            bool known = false;
            try
            {
                var defs = ProductManager.DiscoveredProducts;
                for (int i = 0; defs != null && i < defs.Count; i++)
                    if (defs[i]?.ID == p.Id) { known = true; break; }
            }
            catch { }

            // Discover, list and price it as asked; discovering waits for the
            // next tick to see that the game caught up.
            if (p.WantListed && !known) { pm.DiscoverProduct(p.Id); return; }
            if (p.WantListed && !p.Listed) pm.SetProductListed(p.Id, true);
            // The price is sent only for a product made in this save, so one already in the save
            // keeps its price.
            if (p.WantPrice.HasValue && p.Requested) pm.SendPrice(p.Id, p.WantPrice.Value);
            p.Settled = true; p.State = p.Requested ? "made in this save" : "in the save";
            return;
        }

        if (p.Requested)
        {
            // Asked for already; give the game time, and give up after
            // twenty seconds.
            if (Time.unscaledTime - p.RequestedAt > 20f)
            {
                p.Settled = true; p.State = "the game didn't make it (see the log)";
                Report.Problem(p.Mod.Name + ": product '" + p.Id + "' was not created");
            }
            return;
        }

        var properties = new Il2CppSystem.Collections.Generic.List<string>();
        foreach (var e in ValidEffects(p)) properties.Add(e);

        var main = (Color32)p.Main;
        var second = (Color32)p.Second;
        // With no third colour, the second one is used in its place.
        var third = (Color32)(p.Third ?? p.Second);
        switch (p.Kind)
        {
            case ProductKind.Meth:
                pm.CreateMeth_Server(p.Name, p.Id, EDrugType.Methamphetamine, properties, new MethAppearanceSettings(main, second));
                break;
            case ProductKind.Cocaine:
                pm.CreateCocaine_Server(p.Name, p.Id, EDrugType.Cocaine, properties, new CocaineAppearanceSettings(main, second));
                break;
            case ProductKind.Shrooms:
                pm.CreateShroom_Server(p.Name, p.Id, EDrugType.Shrooms, properties, new ShroomAppearanceSettings(main, second, p.Third != null, third));
                break;
            // Weed and any other kind land here, with a fixed fourth colour.
            default:
                pm.CreateWeed_Server(p.Name, p.Id, EDrugType.Marijuana, properties,
                    new WeedAppearanceSettings(main, second, third, (Color32)new Color(0.35f, 0.50f, 0.25f)));
                break;
        }
        // Marked as requested only after the create call returns.
        p.Requested = true; p.RequestedAt = Time.unscaledTime; p.State = "being made";
        p.Mod.Log("Made the product " + p.Name + " in this save.");
    }

    /// <summary>
    /// The effect ids this product asks for that the game knows, in the
    /// game's own spelling. The game's list is read once; if it was empty
    /// then, every id goes in as written.
    /// </summary>
    private static IEnumerable<string> ValidEffects(Product p)
    {
        // Read once for the whole game session, not once per save. If the list was empty then, it
        // stays empty and no id is ever rejected.
        if (_effectIds == null)
        {
            _effectIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var all = Singleton<PropertyUtility>.Instance?.AllProperties;
                for (int i = 0; all != null && i < all.Count; i++)
                    if (all[i] != null && !string.IsNullOrEmpty(all[i].ID)) _effectIds.Add(all[i].ID);
            }
            catch { }
        }
        var ok = new List<string>();
        foreach (var w in p.EffectIds)
        {
            if (_effectIds.Count == 0 || _effectIds.Contains(w))
            {
                // Use the game's own spelling of it; the comparison is case-free.
                ok.Add(_effectIds.FirstOrDefault(x => string.Equals(x, w, StringComparison.OrdinalIgnoreCase)) ?? w);
            }
            else
                p.Mod.Warn($"{p.Name}: '{w}' isn't an effect the game knows; skipped. Known effects: {string.Join(", ", _effectIds.OrderBy(x => x))}.");
        }
        return ok;
    }
}
