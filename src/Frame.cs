using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using VelvoTo.Internal;

namespace VelvoTo;

/// <summary>
/// The shared layer that other mods run on. It owns nothing of their game mechanics: it is the things every one
/// of them was writing for itself, held together in one place.
/// </summary>
public static class Frame
{
    /// <summary>A version number, not a flag.</summary>
    public const string Version = "1.0.0";
    /// <summary>
    /// A const is copied into each mod when that mod is compiled, so a mod reading ApiLevel sees
    /// the level it was built against.
    /// </summary>
    public const int ApiLevel = 1;

    /// <summary>
    /// A property is read from this assembly at run time, so it gives the level actually installed.
    /// Comparing it with ApiLevel tells a mod whether it was built for a newer layer.
    /// </summary>
    public static int InstalledApiLevel => ApiLevel;

    /// <summary>
    /// Puts a mod under the layer's care. Call once, in OnInitializeMelon.
    /// </summary>
    public static Mod Register(MelonBase melon, string id = null)
    {
        if (melon == null) throw new ArgumentNullException(nameof(melon));
        // The layer is started before the registry receives any mod.
        Internal.Core.EnsureStarted();
        return Internal.Registry.Add(melon, id);
    }

    public static Mod Find(string id) => Internal.Registry.ById(id);
    public static IReadOnlyList<Mod> Mods => Internal.Registry.All;

    /// <summary>Whether the dev keys answer.</summary>
    public static bool DevKeys => Internal.Compat.DevKeys;

    /// <summary>The key that answers in front of an NPC or another player: "Use".</summary>
    public static KeyCode UseKey => Internal.Compat.UseKey;
}

/// <summary>
/// One mod's place in the layer.
/// </summary>
public sealed class Mod
{
    internal Mod(MelonBase melon, string id)
    {
        Melon = melon;
        Id = id;
        // Without MelonInfo, the name falls back to the id and the version to "0".
        Name = melon.Info?.Name ?? id;
        Version = melon.Info?.Version ?? "0";
        Author = melon.Info?.Author ?? "";
        // Reading MelonAssembly may throw. The assembly of the mod's own type is the fallback
        // either way, so Assembly is never null.
        try { Assembly = melon.MelonAssembly?.Assembly; } catch { }
        Assembly = Assembly ?? melon.GetType().Assembly;
    }

    public string Id { get; }
    public string Name { get; }
    public string Version { get; }
    public string Author { get; }
    public MelonBase Melon { get; }
    public Assembly Assembly { get; }

    public int Faults { get; internal set; }

    /// <summary>Say something for this mod. It carries the mod's name, so a line is never mistaken for game text.</summary>
    public void Log(string message) { try { Melon.LoggerInstance.Msg(message); } catch { } }

    /// <summary>
    /// Log, Warn and Error all swallow logging failures, so a broken logger never throws into the
    /// mod that called it.
    /// </summary>
    public void Warn(string message) { try { Melon.LoggerInstance.Warning(message); } catch { } }

    public void Error(string message) { try { Melon.LoggerInstance.Error(message); } catch { } }

    public bool Safely(string what, Action action) => Internal.Guard.Run(this, what, action);

    private MelonPreferences_Category _settings;

    /// <summary>
    /// One category per mod, created to the name the player sees.
    /// </summary>
    public MelonPreferences_Category Settings
    {
        get
        {
            // Cached, so the lookup or creation happens once per mod.
            if (_settings != null) return _settings;
            // Category ids keep letters and digits only, so "My Mod!" becomes "MyMod". A name that
            // reduces to fewer than 3 characters, such as "A.I." to "AI", uses the id instead.
            var cat = new string(Name.Where(char.IsLetterOrDigit).ToArray());
            if (cat.Length < 3) cat = new string(Id.Where(char.IsLetterOrDigit).ToArray());
            // An existing category of that id is reused, so settings saved earlier are picked up.
            // The display name is the full Name.
            return _settings = MelonPreferences.GetCategory(cat) ?? MelonPreferences.CreateCategory(cat, Name);
        }
    }

    /// <summary>A preference, created with its default the first time it is asked for.</summary>
    public MelonPreferences_Entry<T> Setting<T>(string key, T defaultValue, string label = null,
        string description = null, bool hidden = false)
    {
        var c = Settings;
        var e = c.GetEntry<T>(key);
        // An existing entry is returned as it is. defaultValue, label, description and hidden take
        // effect only when the entry is first created.
        if (e != null) return e;
        return c.CreateEntry(key, defaultValue, label ?? key, description, hidden);
    }

    /// <summary>
    /// State that belongs to the save being played.
    /// </summary>
    public SaveData<T> SaveData<T>(string key, int version = 1) where T : class, new()
        => Internal.Store.Open<T>(this, key, version);

    /// <summary>Per-player state.</summary>
    public PlayerData<T> PlayerData<T>(string key, int version = 1) where T : class, new()
        => Internal.Store.OpenPlayers<T>(this, key, version);

    /// <summary>
    /// A key the player can rebind. A dev key is for testing and hidden unless the player turned them on.
    /// </summary>
    public Keybind Key(string id, string label, KeyCode key, KeyMods mods = KeyMods.None, bool devOnly = false)
        => Internal.Keys.Register(this, id, label, key, mods, devOnly);

    // ---- the rest of the shared layer, one entry for each thing every mod does itself ----

    /// <summary>
    /// An item with a model, an icon and a place in the world.
    /// </summary>
    public ItemBuilder Item(string id) => new(this, id);

    public ProductBuilder Product(string id) => new(this, id);

    /// <summary>
    /// An app on the player's phone, in its own home screen slot.
    /// </summary>
    public PhoneApp PhoneApp(string title, Color color, Action<AppPage> build)
        => Phone.AddApp(this, title, color, build);

    public ClaimResult ClaimPlace(string what, Vector3 centre, float radius)
        => Claims.Place(this, what, centre, radius);

    /// <summary>
    /// A stash belonging to this mod. Which stash you get is decided per save. <paramref name="preferred"/> is
    /// what you would rather have and is given back when it comes free.
    /// </summary>
    public DeadDropClaim ClaimDeadDrop(string purpose, string preferred = null)
        => DeadDrops.Claim(this, purpose, preferred);

    public override string ToString() => Name + " (" + Id + ")";
}

/// <summary>
/// An item, described rather than built on the spot.
/// </summary>
public sealed class ItemBuilder
{
    internal readonly Item I;

    internal ItemBuilder(Mod mod, string id) => I = new Item(mod, id);

    public ItemBuilder Name(string name) { I.Name = name; return this; }
    public ItemBuilder Description(string text) { I.Description = text; return this; }
    public ItemBuilder Category(ItemCategory c) { I.Category = c; return this; }

    /// <summary>What a player pays a vendor for it.</summary>
    public ItemBuilder Price(float price, float resellShare = 0.5f)
    { I.Price = Mathf.Max(0f, price); I.Resell = Mathf.Clamp01(resellShare); return this; }

    /// <summary>
    /// Clamped, so 0 becomes 1 and 5000 becomes 999.
    /// </summary>
    public ItemBuilder StackLimit(int n) { I.Stack = Mathf.Clamp(n, 1, 999); return this; }
    /// <summary>Illegal, so the pickup, the marker and the lost and found all read it the same way.</summary>
    public ItemBuilder Illegal(bool illegal = true) { I.Illegal = illegal; return this; }

    public ItemBuilder ShopTab(string tab) { I.ShopTab = tab; return this; }

    public ItemBuilder Model(string glbResource) { I.GlbResource = glbResource; return this; }
    /// <summary>A model this mod has built itself, cloned for every copy. For anything procedural.</summary>
    public ItemBuilder Model(Func<GameObject> build) { I.ModelFactory = build; return this; }
    /// <summary>
    /// Negative sizes become 0.
    /// </summary>
    public ItemBuilder ModelSize(float metres) { I.Size = Mathf.Max(0f, metres); return this; }

    /// <summary>Where a model sits in the hand.</summary>
    public ItemBuilder Held(Vector3 offset, Vector3 euler, float size = 0.25f)
    { I.HeldOffset = offset; I.HeldEuler = euler; I.HeldSize = size; return this; }
    public ItemBuilder Icon(string pngResource) { I.IconResource = pngResource; return this; }
    public ItemBuilder Icon(Sprite sprite) { I.IconSprite = sprite; return this; }

    /// <summary>The colour of the tile an icon gets when one is asked for and none was given.</summary>
    public ItemBuilder IconColor(Color c) { I.TileColor = c; return this; }

    /// <summary>
    /// This only turns placement on. A later call with onWalls false clears wall placement, but the
    /// item stays placeable.
    /// </summary>
    public ItemBuilder Placeable(bool onWalls = false) { I.Placeable = true; I.OnWalls = onWalls; return this; }

    /// <summary>Builds the definition and registers it with the game. Returns the item, which knows whether it made it.</summary>
    public Item Register() { Internal.Items.Add(I); return I; }
}

/// <summary>
/// One item this mod makes. Its identity, its definition and its events all live here, so a mod holds one
/// object rather than three parallel id lists.
/// </summary>
public sealed class Item
{
    /// <summary>
    /// Defaults until the builder sets them: a stack of 10, a resell share of 0.5 and a held size
    /// of 0.25.
    /// </summary>
    internal float Size;
    internal bool Illegal, OnWalls;
    internal string ShopTab, GlbResource, IconResource;
    internal Func<GameObject> ModelFactory;
    internal Sprite IconSprite;
    internal float Resell = 0.5f, HeldSize = 0.25f;
    internal int Stack = 10;
    internal Color TileColor = new(0.55f, 0.4f, 0.25f);
    internal Vector3 HeldOffset = Vector3.zero, HeldEuler = Vector3.zero;
    /// <summary>
    /// Each item owns its hooks, so a subscriber to one item never hears another item's events.
    /// </summary>
    internal readonly Hook PlacedHook = new("item placed"), PickedHook = new("item picked up"), UsedHook = new("item used");
    public string Id { get; }
    public Mod Mod { get; }

    internal Il2CppScheduleOne.ItemFramework.StorableItemDefinition Def;
    internal GameObject Template;

    public string Name { get; internal set; }
    public string Description { get; internal set; } = "";
    public float Price { get; internal set; } = 10f;
    public ItemCategory Category { get; internal set; }

    public bool Placeable { get; internal set; }

    public bool Registered { get; internal set; }

    public string Problem { get; internal set; }

    public event Action<PlacedItem> Placed { add => PlacedHook.Add(value); remove => PlacedHook.Remove(value); }
    public event Action<PlacedItem> PickedUp { add => PickedHook.Add(value); remove => PickedHook.Remove(value); }
    public event Action Used { add => UsedHook.Add(value); remove => UsedHook.Remove(value); }

    internal Item(Mod mod, string id)
    {
        Mod = mod;
        // A null id becomes empty and surrounding spaces are trimmed. The name starts as the id
        // until Name is called.
        Id = (id ?? "").Trim();
        Name = Id;
    }

    public bool Give(int quantity = 1) => Internal.Items.Give(Id, quantity);

    public int Carried => Internal.Items.Carried(Id);
    public bool Take(int quantity = 1) => Internal.Items.Take(Id, quantity);
    /// <summary>
    /// Ordinal comparison with the trimmed Id.
    /// </summary>
    public bool InHand => Internal.Items.HeldId() == Id;

    /// <summary>
    /// A visual copy of this item's model.
    /// </summary>
    public GameObject NewModel() => Internal.Models.Make(this, null);

    /// <summary>Copies of this one in the world.</summary>
    public IReadOnlyList<PlacedItem> PlacedCopies => Internal.Placement.Of(this);

    public override string ToString() => Name + " (" + Id + ")";
}

/// <summary>
/// A key the player can rebind.
/// </summary>
public sealed class Keybind
{
    internal Keybind(Mod owner, string id, string label, KeyCode key, KeyMods mods, bool devOnly)
    {
        Owner = owner; Id = id; Label = label ?? id;
        // Key and Mods start at the defaults. Default and DefaultMods never change afterwards, so
        // ResetToDefault always returns to what the mod registered.
        Default = key; DefaultMods = mods; Key = key; Mods = mods; DevOnly = devOnly;
    }

    public Mod Owner { get; }

    public string Id { get; }
    public string Label { get; }
    public KeyCode Default { get; }
    public KeyMods DefaultMods { get; }
    public KeyCode Key { get; private set; }
    public KeyMods Mods { get; private set; }

    public bool DevOnly { get; }

    public event Action Pressed { add => PressedHook.Add(value); remove => PressedHook.Remove(value); }
    internal readonly Hook PressedHook = new("key press");

    /// <summary>
    /// Down needs exactly the bound modifiers, while Held needs at least them. With a binding of
    /// Ctrl+K, pressing Ctrl+Shift+K fires Held but not Down.
    /// </summary>
    public bool Down  => Active && KeyInput.Down(Key) && KeyInput.ModsHeld() == Mods;

    public bool Held  => Active && KeyInput.Held(Key) && (KeyInput.ModsHeld() & Mods) == Mods;
    /// <summary>
    /// Up ignores modifiers, so letting go of the key ends the press even if a modifier was
    /// released first.
    /// </summary>
    public bool Up    => Active && KeyInput.Up(Key);

    /// <summary>
    /// KeyCode.None leaves the key unbound. Dev-only keys stay silent unless DevKeys is on.
    /// </summary>
    private bool Active => Key != KeyCode.None && !KeyInput.Quiet && (!DevOnly || Frame.DevKeys);

    public string Text => Keys.Describe(Key, Mods);

    public IReadOnlyList<string> Conflicts => Keys.ConflictsOf(this);

    /// <summary>
    /// A rebinding is saved at once through Keys.Saved. ResetToDefault goes through here, so a
    /// reset is saved too.
    /// </summary>
    public void Rebind(KeyCode key, KeyMods mods) { Key = key; Mods = mods; Keys.Saved(this); }
    public void ResetToDefault() => Rebind(Default, DefaultMods);

    /// <summary>
    /// Changes the binding without calling Keys.Saved.
    /// </summary>
    internal void SetQuiet(KeyCode key, KeyMods mods) { Key = key; Mods = mods; }

    public override string ToString() => Owner?.Name + ": " + Label + " [" + Text + "]";
}

/// <summary>
/// The moments of a session and of the game's clock, as events a mod can subscribe to.
/// </summary>
public static class Events
{
    internal static readonly Hook MainMenuHook = new("main menu");
    internal static readonly Hook SaveLoadingHook = new("save loading");
    internal static readonly Hook SaveLoadedHook = new("save loaded");
    internal static readonly Hook SavingHook = new("saving");
    internal static readonly Hook SavedHook = new("saved");
    internal static readonly Hook SaveExitedHook = new("leaving the save");
    internal static readonly Hook QuittingHook = new("quitting");
    internal static readonly Hook MinuteHook = new("minute passed");
    internal static readonly Hook HourHook = new("hour passed");
    internal static readonly Hook DayHook = new("new day");
    internal static readonly Hook NightHook = new("night fell");
    internal static readonly Hook MorningHook = new("morning came");

    public static event Action MainMenu { add => MainMenuHook.Add(value); remove => MainMenuHook.Remove(value); }

    public static event Action SaveLoading { add => SaveLoadingHook.Add(value); remove => SaveLoadingHook.Remove(value); }
    public static event Action SaveLoaded { add => SaveLoadedHook.Add(value); remove => SaveLoadedHook.Remove(value); }

    public static event Action Saving { add => SavingHook.Add(value); remove => SavingHook.Remove(value); }
    public static event Action Saved { add => SavedHook.Add(value); remove => SavedHook.Remove(value); }
    public static event Action SaveExited { add => SaveExitedHook.Add(value); remove => SaveExitedHook.Remove(value); }
    public static event Action Quitting { add => QuittingHook.Add(value); remove => QuittingHook.Remove(value); }

    public static event Action<int> MinutePassed { add => MinuteHook.Add(value); remove => MinuteHook.Remove(value); }
    public static event Action<int> HourPassed { add => HourHook.Add(value); remove => HourHook.Remove(value); }

    public static event Action<int> NewDay { add => DayHook.Add(value); remove => DayHook.Remove(value); }

    public static event Action NightFell { add => NightHook.Add(value); remove => NightHook.Remove(value); }
    public static event Action MorningCame { add => MorningHook.Add(value); remove => MorningHook.Remove(value); }
}
