/*
 * Keeps every item a mod adds and registers the valid ones with the game's item registry once that
 * registry is up. Add checks the id and indexes accepted items case-insensitively in ById; items
 * that fail a check stay in List with a Problem text. Tick polls every half second until the
 * registry singleton exists and knows a stock item, then registers everything pending; later Adds
 * register at once. Each registration builds a StorableItemDefinition with a fallback icon, a
 * borrowed storage shape, a shop tab and a held prefab under a hidden holder. Tick also starts
 * icon rendering once per save session and raises an item's use hook on a left click.
 */
using UnityEngine;

namespace VelvoTo.Internal;

/// <summary>Item registration.</summary>
internal static class Items
{
    /// <summary>
    /// Items still waiting for the registry count in neither figure: they are not registered and
    /// have no Problem yet.
    /// </summary>
    public static int Count => List.Count(i => i.Registered);
    public static int Failed => List.Count(i => !i.Registered && i.Problem != null);

    /// <summary>
    /// A null id or an unknown id gives null, so game items that are not in ById come back as null
    /// too.
    /// </summary>
    public static Item? Get(string? id) => id != null && ById.TryGetValue(id, out var i) ? i : null;

    /// <summary>
    /// List also holds rejected items, so Failed can report them. ById holds only accepted ones.
    /// </summary>
    internal static readonly List<Item> List = new();
    /// <summary>
    /// Ids that differ only by case count as the same id and clash.
    /// </summary>
    private static readonly Dictionary<string, Item> ById = new(StringComparer.OrdinalIgnoreCase);

    private static Transform? _holder;

    internal static Transform Holder
    {
        get
        {
            // Unity's overloaded equality treats a destroyed Transform as null, so a destroyed
            // holder is created again.
            if (_holder == null)
            {
                var go = new GameObject("VelvoTo_Prefabs");
                // Because the holder is inactive, every prefab and template parented under it
                // stays inactive in the scene.
                go.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(go);
                // HideAndDontSave keeps the holder out of the hierarchy view and out of saving and
                // unloading, and DontDestroyOnLoad keeps it across scene loads.
                go.hideFlags = HideFlags.HideAndDontSave;
                _holder = go.transform;
            }
            return _holder;
        }
    }

    // Polling for the game's item registry
    private static float _next;
    /// <summary>
    /// _ready is only ever set to true, so after the first successful poll Add registers directly.
    /// </summary>
    private static bool _ready;
    /// <summary>
    /// _iconsQueued is cleared whenever no save is loaded, so each new session renders icons again.
    /// </summary>
    private static bool _iconsQueued;

    // ----------------------------------------------------------------      add

    public static void Add(Item i)
    {
        // An item without an id is kept as failed but not indexed, so Get can never find it.
        if (string.IsNullOrWhiteSpace(i.Id))
        {
            i.Problem = "no id";
            i.Mod.Error("An item needs an id.");
            List.Add(i);
            return;
        }
        // The first item to claim an id keeps it, and every later one is skipped.
        if (ById.TryGetValue(i.Id, out var clash))
        {
            i.Problem = $"id already used by {clash.Mod.Name}";
            Core.Log?.Error($"{i.Mod.Name}: the item id '{i.Id}' is already used by {clash.Mod.Name}; this one is skipped. Start your ids with your mod id.");
            Report.Problem($"Item id clash '{i.Id}': {clash.Mod.Name} and {i.Mod.Name}");
            List.Add(i);
            return;
        }
        // This only warns; the item is still accepted. For example, "lamp" warns, while
        // "mymod:lamp" or "my_lamp" does not.
        if (!i.Id.Contains(':') && !i.Id.Contains('.') && !i.Id.Contains('_'))
            i.Mod.Warn($"Item id '{i.Id}' has no prefix; use '{i.Mod.Id}:{i.Id}' so it can't clash with the game or other mods.");

        List.Add(i);
        ById[i.Id] = i;
        // Before the registry is ready, the item just waits in List for Tick.
        if (_ready) Register(i);
    }

    // ----------------------------------------------------------------     tick

    public static void Tick()
    {
        if (!_ready)
        {
            // Polling is throttled by unscaled time, so pausing the game does not stop it.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;
            try
            {
                // The registry only counts as ready once its instance exists and it already knows
                // the stock "baggie" item. An exception during this check counts as not ready.
                if (!Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Registry>.InstanceExists) return;
                if (!Il2CppScheduleOne.Registry.ItemExists("baggie")) return;
            }
            catch { return; }
            _ready = true;
            // The loop runs over a snapshot, so changes to List during registration cannot break
            // it. Items that already have a Problem are skipped.
            foreach (var i in List.ToArray())
                if (!i.Registered && i.Problem == null) Register(i);
        }

        // Icons: once per session.
        if (Session.InSave && !_iconsQueued && List.Count > 0)
        {
            // The flag is set before the coroutine starts, so it starts only once while the save
            // stays loaded.
            _iconsQueued = true;
            MelonLoader.MelonCoroutines.Start(Icons.RenderAll());
        }
        if (!Session.InSave) _iconsQueued = false;

        // UseTick runs on every tick, even before the registry is ready, and returns early by
        // itself.
        UseTick();
    }

    private static void Register(Item i)
    {
        Guard.Run(i.Mod, $"registering item '{i.Id}'", () =>
        {
            // An id the game already knows is dropped from ById so Get ignores it. The item stays
            // in List as failed.
            if (Il2CppScheduleOne.Registry.ItemExists(i.Id))
            {
                i.Problem = "the game (or another mod) already has an item with this id";
                Core.Log?.Error($"{i.Mod.Name}: an item '{i.Id}' already exists (from the game or a mod not on VelvoTo); skipped.");
                Report.Problem($"Item id '{i.Id}' already in the game");
                ById.Remove(i.Id);
                return;
            }

            var def = ScriptableObject.CreateInstance<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>();
            def.name = i.Id;
            def.ID = i.Id;
            // With no display name, the id doubles as the name.
            def.Name = i.Name ?? i.Id;
            def.Description = i.Description ?? "";
            def.StackLimit = i.Stack;
            def.BasePurchasePrice = i.Price;
            def.ResellMultiplier = i.Resell;
            def.RequiresLevelToPurchase = false;

            // ItemCategory.Other maps to "Tools". Any other category is matched by enum name
            // ignoring case, and a name that does not parse keeps the definition's default.
            try { def.Category = ParseEnum(i.Category == ItemCategory.Other ? "Tools" : i.Category.ToString(), def.Category); }
            catch { /* keep the default */ }
            try { def.legalStatus = i.Illegal ? ParseEnum("ControlledSubstance", def.legalStatus) : ParseEnum("Legal", def.legalStatus); }
            catch { /* keep the default */ }

            // Icon order: an explicit sprite, then an embedded image, then a coloured tile.
            // Icons.Render may later replace the tile through i.Def.
            def.Icon = i.IconSprite ?? Icons.FromResource(i) ?? Icons.Tile(i.TileColor, i.Name);

            // Borrow a stock item's stored shape.
            def.StoredItem = StoredFallback();
            // If this throws, ShopCategories stays unset and registration goes on.
            try { def.ShopCategories = ShopCategories(i); }
            catch { /* no place in the shop is not so bad */ }
            def.Equippable = HeldPrefab(i);
            // This keeps the definition from being destroyed by unused-asset cleanup.
            def.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Def is set before the registry call so that Icons.Render can swap the icon later.
            i.Def = def;
            Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Registry>.Instance.AddToRegistry(def);
            // Success is judged by looking the id up again, not by anything AddToRegistry returns.
            i.Registered = Il2CppScheduleOne.Registry.ItemExists(i.Id);
            if (!i.Registered)
            {
                i.Problem = "the game didn't take it";
                Report.Problem($"Item '{i.Id}' not accepted by the game registry");
            }
        });
        // If the callback threw before Registered was set and left no Problem, a generic problem
        // is recorded so Failed counts the item.
        if (!i.Registered && i.Problem == null) i.Problem = "error while registering (see the log)";
    }

    internal static T ParseEnum<T>(string name, T fallback) where T : struct
        => Enum.TryParse<T>(name, true, out var r) ? r : fallback;

    private static Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.UI.Shop.ShopListing.CategoryInstance> ShopCategories(Item i)
    {
        // An explicit ShopTab wins; otherwise the category picks a tab, for example Decoration
        // gives "Furniture". A tab name that does not parse falls back to EShopCategory.Tools.
        string tab = i.ShopTab ?? i.Category switch
        {
            ItemCategory.Furniture or ItemCategory.Decoration => "Furniture",
            ItemCategory.Lighting => "Lights",
            ItemCategory.Growing => "Agriculture",
            ItemCategory.Ingredient => "Ingredients",
            ItemCategory.Packaging => "Packaging",
            _ => "Tools",
        };
        var list = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.UI.Shop.ShopListing.CategoryInstance>();
        list.Add(new Il2CppScheduleOne.UI.Shop.ShopListing.CategoryInstance
        {
            Category = ParseEnum(tab, Il2CppScheduleOne.UI.Shop.EShopCategory.Tools),
        });
        return list;
    }

    // The shape every physical item comes with: its footprint in tiles. We reuse that
    // of a stock item so ours can be stored with no further work.
    private static Il2CppScheduleOne.Storage.StoredItem? StoredFallback()
    {
        // The first usable shape is cached. If no stock item has one, _stored stays null and the
        // search repeats on the next registration.
        if (_stored != null) return _stored;
        // Stock items are tried in order, and the first with a non-empty footprint list wins. An
        // exception on one item just moves on to the next.
        foreach (var vanilla in new[] { "paracetamol", "cuke", "energydrink", "flumedicine", "baggie" })
            try
            {
                var s = Il2CppScheduleOne.Registry.GetItem<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>(vanilla)?.StoredItem;
                if (s != null && s._coordinateFootprintTilePairs != null && s._coordinateFootprintTilePairs.Count > 0)
                { _stored = s; break; }
            }
            catch { }
        return _stored;
    }

    private static Il2CppScheduleOne.Storage.StoredItem? _stored;

    private static Il2CppScheduleOne.Equipping.Equippable HeldPrefab(Item i)
    {
        // The held object sits under the inactive Holder. The Equippable is added before the
        // model, so a model failure still returns a bare equippable.
        var go = new GameObject(i.Id + "_Held");
        go.transform.SetParent(Holder, false);
        var eq = go.AddComponent<Il2CppScheduleOne.Equipping.Equippable>();
        try
        {
            var model = Models.Make(i, go.transform);
            if (model != null)
            {
                model.name = "Model";
                // The model is scaled so its largest side is HeldSize metres, then moved and
                // turned in the hand.
                Models.FitTo(model, i.HeldSize);
                model.transform.localPosition = i.HeldOffset;
                model.transform.localEulerAngles = i.HeldEuler;
                foreach (var c in model.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            }
        }
        catch (Exception e)
        {
            i.Mod.Warn($"{i.Name}: no model in the hand ({e.Message}).");
        }
        return eq;
    }

    // ------------------------------------------------------- give / take

    public static bool Give(string id, int qty)
    {
        try
        {
            // Returns false for an unknown id, no inventory, a non-positive qty, no room or any
            // exception. Checking the fit first makes the add all or nothing.
            var def = Il2CppScheduleOne.Registry.GetItem(id);
            var inv = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
            if (def == null || inv == null || qty <= 0) return false;
            var inst = def.GetDefaultInstance(qty);
            if (!inv.CanItemFitInInventory(inst, qty)) return false;
            inv.AddItemToInventory(inst);
            return true;
        }
        catch { return false; }
    }

    public static int Carried(string id)
    {
        try
        {
            var inv = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
            // Returns 0 when there is no inventory or the lookup throws.
            return inv != null ? (int)inv.GetAmountOfItem(id) : 0;
        }
        catch { return 0; }
    }

    public static bool Take(string id, int qty)
    {
        try
        {
            var inv = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
            // Never removes part of an amount: holding less than qty returns false. The uint cast
            // is only reached when qty is positive.
            if (inv == null || qty <= 0 || inv.GetAmountOfItem(id) < qty) return false;
            inv.RemoveAmountOfItem(id, (uint)qty);
            return true;
        }
        catch { return false; }
    }

    public static string? HeldId()
    {
        // Returns null when no slot is equipped, the slot is empty or the lookup throws.
        try { return Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance?.equippedSlot?.ItemInstance?.ID; }
        catch { return null; }
    }

    // ----------------------------------------------------------------      use

    private static void UseTick()
    {
        // A use fires on left mouse down while in a save and free to act. Only held items found in
        // ById that are not Placeable raise UsedHook.
        if (!Session.InSave || List.Count == 0) return;
        if (!KeyInput.MouseDown(0) || !Placement.FreeToAct()) return;
        var i = Get(HeldId());
        if (i == null || i.Placeable) return;
        i.UsedHook.Raise();
    }
}
