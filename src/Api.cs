/*
 * Offers a static API that other mods call: Session, Clock, Npcs, Customers, Phone, Shops and
 * SelfCheck read game state or forward to the Internal namespace. Most getters wrap game calls in
 * try/catch and return a neutral value (empty string, zero, false or null) instead of throwing.
 * Handle classes such as NpcRef, PlacedItem and Product hold only an id or an internal record.
 * They look the live object up again on each access, so a read reflects the current game state and
 * falls back when the lookup fails. Products, shop offers and phone apps are added to Internal
 * lists as soon as they are registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace VelvoTo
{
    // ============================================================
    //  The bit every mod touches first: is there a game loaded, and
    //  who are you playing with?
    // ============================================================
    public static class Session
    {
        public static bool InSave => Internal.Lifecycle.InSave;
        public static bool InMenu => Internal.Lifecycle.SceneName == "Menu";

        public static NetRole Role => Internal.Lifecycle.Role();
        /// <summary>
        /// Single player counts as host, so host-only logic also runs when playing alone; IsCoop is
        /// true only for Host or Guest.
        /// </summary>
        public static bool IsHost => Role == NetRole.Host || Role == NetRole.SinglePlayer;
        public static bool IsGuest => Role == NetRole.Guest;
        public static bool IsCoop => Role == NetRole.Host || Role == NetRole.Guest;

        public static string SaveFolder => Internal.Lifecycle.Folder;
        public static int SaveSlot => Internal.Lifecycle.Slot;
        public static string SaveName => Internal.Lifecycle.OrgName;

        public static string LocalPlayerId => Internal.Players.Id(Il2CppScheduleOne.PlayerScripts.Player.Local);
        /// <summary>
        /// Any exception while reading the local player gives null rather than propagating.
        /// </summary>
        public static string LocalPlayerName { get { try { return Il2CppScheduleOne.PlayerScripts.Player.Local?.PlayerName; } catch { return null; } } }

        public static IReadOnlyList<string> PlayerIds => Internal.Players.AllIds();
    }

    // ============================================================
    //  Time. The game stores it as 0530, 1230, 2345...
    // ============================================================
    public static class Clock
    {
        /// <summary>0530 for half past five. -1 if no save is loaded.</summary>
        public static int Time => Internal.Lifecycle.LastTime;
        /// <summary>
        /// Hour and Minute split the packed HHMM value: 1230 gives Hour 12, Minute 30 and
        /// MinuteOfDay 12*60+30 = 750. All three stay -1 while Time is negative.
        /// </summary>
        public static int Hour => Time >= 0 ? Time / 100 : -1;
        public static int Minute => Time >= 0 ? Time % 100 : -1;
        public static int MinuteOfDay => Time >= 0 ? Hour * 60 + Minute : -1;
        public static int Day => Internal.Lifecycle.LastDay;
        /// <summary>
        /// Uses the name of the time manager's current day, or an empty string when the manager is
        /// absent or throws.
        /// </summary>
        public static string Weekday { get { try { return Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance.CurrentDay.ToString(); } catch { return ""; } } }
        public static bool IsNight => Internal.Lifecycle.LastNight;

        /// <summary>
        /// When the game's formatter throws, falls back to the raw value padded to four digits, so
        /// 530 becomes "0530".
        /// </summary>
        public static string Text { get { try { return Il2CppScheduleOne.GameTime.TimeManager.Get12HourTime(Time, true); } catch { return Time.ToString("0000"); } } }

        /// <summary>True if the time is inside [from, to), and knows about midnight (2300-0600 works).</summary>
        public static bool Between(int from, int to)
        {
            // Time is read once, so every comparison below sees the same value.
            int t = Time;
            if (t < 0) return false;
            // When from > to the window wraps midnight. Between(2300, 600) at 0130 gives 130 >=
            // 2300 false and 130 < 600 true, so it returns true. The end bound is always excluded,
            // so equal bounds give an empty window.
            return from <= to ? t >= from && t < to : t >= from || t < to;
        }
    }

    // ============================================================
    //  NPCs.
    // ============================================================
    public sealed class NpcRef
    {
        /// <summary>
        /// Stores only the id; every other member looks the NPC up again through Native and falls
        /// back when that returns null.
        /// </summary>
        internal NpcRef(string id) => Id = id;
        public string Id { get; }

        internal Il2CppScheduleOne.NPCs.NPC Native => Internal.Npcs.Find(Id);
        public bool Exists => Native != null;
        /// <summary>
        /// Falls back to the id when the NPC isn't found or the read throws; Trim removes the
        /// joining space when one name part is empty.
        /// </summary>
        public string Name { get { var n = Native; if (n == null) return Id; try { return (n.FirstName + " " + n.LastName).Trim(); } catch { return Id; } } }
        public string FirstName { get { try { return Native?.FirstName ?? ""; } catch { return ""; } } }
        public Vector3 Position { get { try { var n = Native; return n != null ? n.transform.position : Vector3.zero; } catch { return Vector3.zero; } } }
        public string Region { get { try { return Native?.Region.ToString() ?? ""; } catch { return ""; } } }
        /// <summary>
        /// True only if a Customer component sits on the NPC's object.
        /// </summary>
        public bool IsCustomer { get { try { return Native?.GetComponent<Il2CppScheduleOne.Economy.Customer>() != null; } catch { return false; } } }
        public bool IsUnlocked { get { try { return Native?.RelationData?.Unlocked == true; } catch { return false; } } }
        public float Relationship { get { try { return Native?.RelationData?.RelationDelta ?? 0f; } catch { return 0f; } } }

        /// <summary>Sends a text message from this NPC, exactly like the game does back to the player.</summary>
        public bool Text(string message) => Phone.Text(this, message);
        public override string ToString() => Name + " (" + Id + ")";
    }

    public static class Npcs
    {
        /// <summary>
        /// Doesn't check that the id exists; use Exists on the result.
        /// </summary>
        public static NpcRef Get(string id) => new NpcRef(id);

        /// <summary>
        /// Builds a fresh list of new handles on each access.
        /// </summary>
        public static IReadOnlyList<NpcRef> All => Internal.Npcs.AllNative().Select(n => new NpcRef(n.ID)).ToList();

        /// <summary>Everyone within radius metres of a point, nearest first.</summary>
        public static IReadOnlyList<NpcRef> Near(Vector3 point, float radius)
        {
            // Compares squared distances, so no square root is taken. A radius of 10 keeps NPCs
            // with sqrMagnitude up to 100, then sorts them by that same value, nearest first.
            return Internal.Npcs.AllNative()
                .Select(n => (n, n.transform.position - point))
                .Where(x => x.Item2.sqrMagnitude <= radius * radius)
                .OrderBy(x => x.Item2.sqrMagnitude)
                .Select(x => new NpcRef(x.n.ID)).ToList();
        }

        public static void KeepCustomersVisible(Mod mod, params string[] ids)
        {
            // A null array counts as empty, and null or empty ids are skipped.
            foreach (string id in ids ?? Array.Empty<string>())
                if (!string.IsNullOrEmpty(id)) Internal.Npcs.Visible.Add(id);
        }
    }

    // ============================================================
    //  Money comes through NPCs, so this is most of the trading story.
    // ============================================================
    public sealed class DealInfo
    {
        public NpcRef Customer { get; internal set; }
        /// <summary>
        /// Defaults to an empty array, so ToString and callers can enumerate it without a null
        /// check.
        /// </summary>
        public IReadOnlyList<(string ItemId, int Quantity)> Products { get; internal set; } = Array.Empty<(string,int)>();
        public float Payment { get; internal set; }
        /// <summary>
        /// Formats like "Name: 2x itemA, 1x itemB for $150", with the payment rounded to a whole
        /// number.
        /// </summary>
        public override string ToString() => $"{Customer?.Name}: {string.Join(", ", Products.Select(p => p.Quantity + "x " + p.ItemId))} for ${Payment:0}";
    }

    public static class Customers
    {
        /// <summary>
        /// The events below only forward add and remove to these named hooks, so the hooks hold the
        /// subscribers, not a field here.
        /// </summary>
        internal static readonly Internal.Hook OfferHook = new Internal.Hook("customer offer");
        internal static readonly Internal.Hook AcceptHook = new Internal.Hook("deal accepted");
        internal static readonly Internal.Hook DoneHook = new Internal.Hook("deal completed");

        public static event Action<DealInfo> OfferMade { add => OfferHook.Add(value); remove => OfferHook.Remove(value); }
        public static event Action<DealInfo> DealAccepted { add => AcceptHook.Add(value); remove => AcceptHook.Remove(value); }
        public static event Action<DealInfo> DealCompleted { add => DoneHook.Add(value); remove => DoneHook.Remove(value); }

        public static IReadOnlyList<NpcRef> Unlocked
        {
            get
            {
                // Built fresh on each read, skipping entries without an NPC; if the game throws
                // partway, the NPCs gathered so far are still returned.
                var list = new List<NpcRef>();
                try
                {
                    var all = Il2CppScheduleOne.Economy.Customer.UnlockedCustomers;
                    if (all != null) for (int i = 0; i < all.Count; i++)
                        { var n = all[i]?.NPC; if (n != null) list.Add(new NpcRef(n.ID)); }
                }
                catch { }
                return list;
            }
        }
    }

    // ============================================================
    //  The in-game phone.
    // ============================================================
    public static class Phone
    {
        /// <summary>Shows a notification on the phone screen.</summary>
        public static void Notify(Mod mod, string title, string text, Sprite icon = null)
        {
            Internal.Guard.Run(mod, "phone notification", () =>
            {
                // With no notifications manager present, the title and text go to the mod's log
                // instead.
                if (!Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.NotificationsManager>.InstanceExists) { mod?.Log(title + ": " + text); return; }
                // Null title and text become empty strings, and a missing icon is replaced by the
                // mod's default app icon.
                Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.NotificationsManager>.Instance
                    .SendNotification(title ?? "", text ?? "", icon ?? Internal.PhoneApps.DefaultIcon(mod), 5f, true);
            });
        }

        /// <summary>This NPC sends you a text message, exactly as the game does, with the messages app badge.</summary>
        public static bool Text(NpcRef from, string message)
        {
            // Returns false without sending when there is no sender, the message is null or empty,
            // the NPC isn't found or has no conversation, or the game throws. Exceptions are
            // logged as warnings.
            if (from == null || string.IsNullOrEmpty(message)) return false;
            try
            {
                var conv = from.Native?.MSGConversation;
                if (conv == null) return false;
                // ESenderType.Other marks the message as coming from the NPC rather than the
                // player.
                conv.SendMessage(new Il2CppScheduleOne.Messaging.Message(message,
                    Il2CppScheduleOne.Messaging.Message.ESenderType.Other, true, -1), true, true);
                return true;
            }
            catch (Exception e) { Internal.Core.Log?.Warning("Text from " + from.Id + ": " + e.Message); return false; }
        }

        /// <summary>Adds an app to the phone.</summary>
        public static PhoneApp AddApp(Mod mod, string title, Color color, Action<AppPage> build)
        {
            // The app is registered at once; the build callback is only stored on it here.
            var app = new PhoneApp(mod, title, color, build);
            Internal.PhoneApps.Apps.Add(app);
            return app;
        }
        public static IReadOnlyList<PhoneApp> Apps => Internal.PhoneApps.Apps;
        public static bool IsOpen { get { try { return Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.UI.Phone.Phone>.InstanceExists && Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.UI.Phone.Phone>.Instance.IsOpen; } catch { return false; } } }
    }

    public sealed class PhoneApp
    {
        /// <summary>
        /// The title falls back to the owner's name, then to "App".
        /// </summary>
        internal PhoneApp(Mod owner, string title, Color color, Action<AppPage> build)
        { Owner = owner; Title = title ?? owner?.Name ?? "App"; Color = color; Build = build; }
        public Mod Owner { get; }
        public string Title { get; }
        public Color Color { get; }

        internal Action<AppPage> Build;
        internal GameObject Icon, Panel;
        internal RectTransform Content;
        internal Il2CppSystem.Action CloseAction;
        internal Il2CppScheduleOne.GameInput.ExitDelegate ExitDelegate;

        /// <summary>
        /// True only once both Icon and Panel are set; Content and the delegates are not checked.
        /// </summary>
        public bool Built => Icon != null && Panel != null;
        /// <summary>Whether this app is the one on screen right now.</summary>
        public bool IsOpen => Panel != null && Panel.activeSelf
            && Il2CppScheduleOne.UI.Phone.Phone.ActiveApp == Panel;

        /// <summary>
        /// Refresh, Open and Close all hand this app to Internal.PhoneApps.
        /// </summary>
        public void Refresh() => Internal.PhoneApps.Fill(this);
        public void Open() => Internal.PhoneApps.Open(this);
        public void Close() => Internal.PhoneApps.Close(this);
    }

    /// <summary>What a phone app draws itself onto.</summary>
    public sealed class AppPage
    {
        internal AppPage(PhoneApp app) => App = app;
        internal PhoneApp App;
        /// <summary>
        /// Running layout offset; Space only increases it, and the PhoneApps label and button
        /// helpers receive this page along with it.
        /// </summary>
        internal float Y;

        public void Title(string text) { Internal.PhoneApps.Label(this, text, 30, Color.white, FontStyle.Bold); }
        /// <summary>
        /// Body text defaults to light grey at size 20, while Title uses white, bold and size 30.
        /// </summary>
        public void Text(string text, Color? color = null, int size = 20) => Internal.PhoneApps.Label(this, text, size, color ?? new Color(0.88f, 0.88f, 0.88f), FontStyle.Normal);
        /// <summary>
        /// Button and Row share one helper: Button passes null row text and a button colour, and
        /// Row passes the row text and a text colour instead.
        /// </summary>
        public void Button(string label, Action onClick, Color? color = null) => Internal.PhoneApps.Button(this, null, label, onClick, color, null);
        /// <summary>A row of text with a button on it, for lists.</summary>
        public void Row(string text, string buttonLabel, Action onClick, Color? textColor = null) => Internal.PhoneApps.Button(this, text, buttonLabel, onClick, null, textColor);
        /// <summary>Leaves some space before the next thing.</summary>
        public void Space(float height = 12f) => Y += height;
    }

    // ============================================================
    //  Things placed in the world.
    // ============================================================
    public sealed class PlacedItem
    {
        internal PlacedItem(Item item, Internal.PlacedRecord rec, GameObject go) { Item = item; Rec = rec; GameObject = go; }
        /// <summary>
        /// Uid, position, yaw and data are all read through this record, so changes to it show up
        /// here.
        /// </summary>
        internal Internal.PlacedRecord Rec;

        public Item Item { get; }
        public string Uid => Rec.Uid;
        public GameObject GameObject { get; internal set; }
        public Vector3 Position => new Vector3(Rec.X, Rec.Y, Rec.Z);
        public float Yaw => Rec.Yaw;
        /// <summary>
        /// Creates the dictionary on the record the first time it is read, so entries added through
        /// it stay with the record.
        /// </summary>
        public Dictionary<string, string> Data => Rec.Data ?? (Rec.Data = new Dictionary<string, string>());

        /// <summary>
        /// Remove and ReturnToPlayer call the same helper with a different flag; only
        /// ReturnToPlayer passes its result back.
        /// </summary>
        public void Remove() => Internal.Placement.Remove(this, false);
        public bool ReturnToPlayer() => Internal.Placement.Remove(this, true);
    }

    // ============================================================
    //  Products.
    // ============================================================
    public sealed class ProductBuilder
    {
        /// <summary>
        /// The builder edits this one Product in place. Register returns the same instance, so
        /// later builder calls still change it.
        /// </summary>
        internal readonly Product P;
        internal ProductBuilder(Mod mod, string id) => P = new Product(mod, id);

        public ProductBuilder Name(string name) { P.Name = name; return this; }
        public ProductBuilder Kind(ProductKind kind) { P.Kind = kind; return this; }
        /// <summary>At most eight, blanks and repeats dropped.</summary>
        public ProductBuilder Effects(params string[] effectIds)
        {
            // Trims before Distinct, so " a", "a", "" and "b" give ["a", "b"]; after that, only
            // the first eight are kept.
            P.EffectIds = (effectIds ?? Array.Empty<string>())
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Select(e => e.Trim())
                .Distinct().Take(8).ToList();
            return this;
        }
        public ProductBuilder Colors(Color main, Color second, Color? third = null) { P.Main = main; P.Second = second; P.Third = third; return this; }
        /// <summary>
        /// Clamped to at least 1, so Price(0.5) stores 1.
        /// </summary>
        public ProductBuilder Price(float price) { P.WantPrice = Mathf.Max(1f, price); return this; }
        public ProductBuilder Listed(bool listed = true) { P.WantListed = listed; return this; }
        public Product Register() { Internal.Products.Add(P); return P; }
    }

    public sealed class Product
    {
        /// <summary>
        /// A null id becomes an empty string, and the display name starts out equal to the trimmed
        /// id.
        /// </summary>
        internal Product(Mod mod, string id) { Mod = mod; Id = (id ?? "").Trim(); Name = Id; }

        internal List<string> EffectIds = new List<string>();
        internal Color Main = new Color(0.4f, 0.7f, 0.3f);
        internal Color Second = new Color(0.3f, 0.5f, 0.2f);
        internal Color? Third;
        /// <summary>
        /// Stays null unless Price is called.
        /// </summary>
        internal float? WantPrice;
        internal bool WantListed = true;
        internal bool Requested, Settled;
        internal float RequestedAt;

        public Mod Mod { get; }
        public string Id { get; }
        public string Name { get; internal set; }
        public ProductKind Kind { get; internal set; }
        public IReadOnlyList<string> Effects => EffectIds;
        public string State { get; internal set; } = "waiting for a save";

        /// <summary>
        /// Asks the game's registry on each read; false when the lookup throws.
        /// </summary>
        public bool Exists { get { try { return Il2CppScheduleOne.Registry.ItemExists(Id); } catch { return false; } } }
        public bool Listed
        {
            get
            {
                try
                {
                    // Linear scan of the game's listed products, matching on ID; false if none
                    // match or the read throws.
                    var listed = Il2CppScheduleOne.Product.ProductManager.ListedProducts;
                    if (listed != null) for (int i = 0; i < listed.Count; i++)
                        if (listed[i]?.ID == Id) return true;
                }
                catch { }
                return false;
            }
        }

        public bool Give(int quantity = 1) => Internal.Items.Give(Id, quantity);
        public override string ToString() => Name + " (" + Id + ")";
    }

    public static class SelfCheck
    {
        public static string Text => Internal.Report.Last ?? "";
        public static IReadOnlyList<string> Problems => Internal.Report.Problems;
        /// <summary>
        /// Run builds a new report; Text returns the last one, or an empty string before any
        /// exists.
        /// </summary>
        public static string Run() => Internal.Report.Build();
    }

    // ============================================================
    //  Shops.
    // ============================================================
    public sealed class ShopOffer
    {
        internal bool Withdrawn;
        /// <summary>
        /// Backing list for InShops, which exposes it read-only.
        /// </summary>
        internal readonly List<string> _in = new List<string>();

        public Mod Mod { get; internal set; }
        public string ItemId { get; internal set; }
        public string Shop { get; internal set; }
        public float? Price { get; internal set; }
        public int Stock { get; internal set; } = -1;
        public Restock Restock { get; internal set; }
        public bool Deliverable { get; internal set; } = true;
        public IReadOnlyList<string> InShops => _in;

        /// <summary>
        /// Withdrawn is set before Pull runs, so Pull already sees the offer as withdrawn.
        /// </summary>
        public void Withdraw() { Withdrawn = true; Internal.Shops.Pull(this); }
    }

    public static class Shops
    {
        public const string GasMarts = "gas-mart";
        public const string Hardware = "hardware";
        public const string Oscar = "oscar";
        public const string Suppliers = "suppliers";
        public const string Everywhere = "all";

        public static ShopOffer Sell(Mod mod, string itemId, string shop, float? price = null, int stock = -1, Restock restock = Restock.Daily, bool deliverable = true)
        {
            // A null shop becomes Hardware; every other argument is stored as given, including a
            // null price.
            var offer = new ShopOffer { Mod = mod, ItemId = itemId, Shop = shop ?? Hardware, Price = price, Stock = stock, Restock = restock, Deliverable = deliverable };
            Internal.Shops.Offers.Add(offer);
            // Dirty marks the offer list as changed after the add.
            Internal.Shops.Dirty = true;
            return offer;
        }

        /// <summary>
        /// Takes the name of every shop the game reports, skipping empty names and duplicates.
        /// </summary>
        public static IReadOnlyList<string> Names => Internal.Shops.AllShops()
            .Select(s => s.ShopName)
            .Where(n => !string.IsNullOrEmpty(n))
            .Distinct().ToList();
    }
}
