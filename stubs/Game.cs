// Stand-in for the game (Schedule I, its IL2CPP namespaces as the interop layer names them): plain
// objects with just what the framework reads and calls. The item registry and definitions, the local
// player with an inventory and a camera, the load and save managers, the clock, NPCs with their
// conversations, customers and contracts, notifications, the phone (home screen, app icon prefab, apps
// canvas), the product manager, dead drops with storage, shops and their listings, and an icon generator
// whose "photo" is only the model's material colour. StandIn.Host builds them and plays the game.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.DevUtilities
{
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }
        public static bool InstanceExists => Instance != null;
        /// <summary>
        /// Unity finds Awake by name and has no Awake to override, whereas this stub's
        /// MonoBehaviour declares it virtual; in both, the first AddComponent on an active object
        /// runs it, which is how Instance gets set before the host next reads it.
        /// </summary>
        protected internal override void Awake() => Instance = (T)this;
    }

    public abstract class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; private set; }
        public static bool InstanceExists => Instance != null;
        protected internal override void Awake() => Instance = (T)this;
    }

    public abstract class NetworkSingleton<T> : MonoBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; private set; }
        public static bool InstanceExists => Instance != null;
        protected internal override void Awake() => Instance = (T)this;
    }

    /// <summary>Takes an item's picture: here, the colour of the first material its camera's layer sees.</summary>
    public class IconGenerator : Singleton<IconGenerator>
    {
        public Transform ItemContainer;
        public Camera CameraPosition;
        public bool ModifyLighting;

        public Texture2D GetTexture(Transform model, int size)
        {
            var tex = new Texture2D(size, size);
            var seen = model.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r => r.gameObject.layer == LayerMask.NameToLayer("IconGeneration"));
            if (seen?.sharedMaterial == null) return tex;
            for (int y = size / 8; y < size * 7 / 8; y++)
                for (int x = size / 8; x < size * 7 / 8; x++) tex.SetPixel(x, y, seen.sharedMaterial.color);
            return tex;
        }
    }
}

namespace Il2CppScheduleOne
{
    public class Registry : Singleton<Registry>
    {
        private readonly Dictionary<string, ItemDefinition> _items = new(StringComparer.OrdinalIgnoreCase);
        public static bool ItemExists(string id) => id != null && InstanceExists && Instance._items.ContainsKey(id);
        public static ItemDefinition GetItem(string id) => ItemExists(id) ? Instance._items[id] : null;
        public static T GetItem<T>(string id) where T : ItemDefinition => GetItem(id) as T;
        public void AddToRegistry(ItemDefinition item) { if (!string.IsNullOrEmpty(item?.ID)) _items[item.ID] = item; }
    }

    public sealed class ExitAction { public bool Used { get; set; } }

    public static class GameInput
    {
        public delegate void ExitDelegate(ExitAction action);
        private static readonly List<(ExitDelegate Call, int Priority)> Listeners = new();
        public static bool IsTyping { get; set; }
        public static void RegisterExitListener(ExitDelegate listener, int priority = 0) => Listeners.Add((listener, priority));

        /// <summary>The exit key: listeners hear it in order of priority, highest first; true when one used it.</summary>
        public static bool Exit()
        {
            var action = new ExitAction();
            foreach (var l in Listeners.OrderByDescending(l => l.Priority).ToList()) l.Call(action);
            return action.Used;
        }
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public enum EItemCategory { Product, Packaging, Growing, Tools, Furniture, Lighting, Cash, Consumable, Equipment, Ingredient, Decoration, Clothing }
    public enum ELegalStatus { Legal, ControlledSubstance, LowSeverityDrug, ModerateSeverityDrug, HighSeverityDrug }

    public class ItemDefinition : ScriptableObject
    {
        public string ID;
        public string Name;
        public string Description;
        public int StackLimit = 10;
        public Sprite Icon;
        public EItemCategory Category;
        public ELegalStatus legalStatus;
        public Il2CppScheduleOne.Equipping.Equippable Equippable;
        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new(this, quantity);
    }

    public class StorableItemDefinition : ItemDefinition
    {
        public float BasePurchasePrice;
        public float ResellMultiplier = 0.5f;
        public bool RequiresLevelToPurchase;
        public Il2CppScheduleOne.Storage.StoredItem StoredItem;
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.UI.Shop.ShopListing.CategoryInstance> ShopCategories = new();
    }

    public class ItemInstance
    {
        public ItemInstance(ItemDefinition definition, int quantity) { Definition = definition; Quantity = quantity; }
        public ItemDefinition Definition { get; }
        public string ID => Definition.ID;
        public int Quantity { get; set; }
        public int StackLimit => Definition.StackLimit;
    }

    public class ItemSlot { public ItemInstance ItemInstance { get; set; } }

    /// <summary>A row of slots that stack up to each item's limit, as pockets and stashes do.</summary>
    public class ItemSlots
    {
        public readonly List<ItemSlot> Slots = new();
        public ItemSlots(int count) { for (int i = 0; i < count; i++) Slots.Add(new ItemSlot()); }

        public int Room(ItemInstance item) => Slots.Sum(s => s.ItemInstance == null ? item.StackLimit
            : s.ItemInstance.ID == item.ID ? Math.Max(0, item.StackLimit - s.ItemInstance.Quantity) : 0);

        public void Insert(ItemInstance item)
        {
            int left = item.Quantity;
            foreach (var s in Slots.Where(s => s.ItemInstance?.ID == item.ID).Concat(Slots.Where(s => s.ItemInstance == null)).ToList())
            {
                if (left <= 0) break;
                s.ItemInstance ??= new ItemInstance(item.Definition, 0);
                int add = Math.Min(left, item.StackLimit - s.ItemInstance.Quantity);
                s.ItemInstance.Quantity += add;
                left -= add;
            }
        }

        public int Amount(string id) => Slots.Where(s => s.ItemInstance?.ID == id).Sum(s => s.ItemInstance.Quantity);

        public void Remove(string id, int amount)
        {
            foreach (var s in Slots.Where(s => s.ItemInstance?.ID == id))
            {
                int take = Math.Min(amount, s.ItemInstance.Quantity);
                s.ItemInstance.Quantity -= take;
                amount -= take;
                if (s.ItemInstance.Quantity == 0) s.ItemInstance = null;
                if (amount == 0) break;
            }
        }
    }
}

namespace Il2CppScheduleOne.Storage
{
    public sealed class CoordinateFootprintTilePair { public int X, Y; }
    public class StoredItem : MonoBehaviour { public Il2CppSystem.Collections.Generic.List<CoordinateFootprintTilePair> _coordinateFootprintTilePairs = new(); }

    public class WorldStorageEntity : MonoBehaviour
    {
        public ItemSlots Contents = new(6);
        public bool CanItemFit(ItemInstance item, int quantity = 1) => Contents.Room(item) >= quantity;
        public void InsertItem(ItemInstance item, bool network = true) => Contents.Insert(item);
    }
}

namespace Il2CppScheduleOne.Equipping
{
    public class Equippable : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Map
{
    public class POI : MonoBehaviour { public int Updates; }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        public static Player Local { get; set; }
        public static Il2CppSystem.Collections.Generic.List<Player> PlayerList { get; } = new();
        public string PlayerCode { get; set; }
        public string PlayerName { get; set; }
        public bool IsLocalPlayer => ReferenceEquals(this, Local);
    }

    public class HotbarSlot : ItemSlot { }

    public class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public readonly ItemSlots Hotbar = new(8);
        public HotbarSlot equippedSlot { get; private set; }

        protected internal override void Awake()
        {
            base.Awake();
            Hotbar.Slots.Clear();
            for (int i = 0; i < 8; i++) Hotbar.Slots.Add(new HotbarSlot());
        }

        public bool CanItemFitInInventory(ItemInstance item, int quantity = 1) => Hotbar.Room(item) >= quantity;
        public void AddItemToInventory(ItemInstance item) => Hotbar.Insert(item);
        public uint GetAmountOfItem(string id) => (uint)Hotbar.Amount(id);
        public void RemoveAmountOfItem(string id, uint amount = 1) => Hotbar.Remove(id, (int)amount);
        /// <summary>The player takes slot i in hand (-1: nothing).</summary>
        public void Equip(int i) => equippedSlot = i < 0 ? null : (HotbarSlot)Hotbar.Slots[i];
    }

    public class PlayerCamera : PlayerSingleton<PlayerCamera> { public Camera Camera { get; set; } }
}

namespace Il2CppScheduleOne.Persistence
{
    public sealed class SaveInfo
    {
        public string SavePath;
        public int SaveSlotNumber;
        public string OrganisationName;
    }

    public class LoadManager : Singleton<LoadManager>
    {
        public bool IsLoading { get; set; }
        public bool IsGameLoaded { get; set; }
        public string LoadedGameFolderPath { get; set; }
        public SaveInfo ActiveSaveInfo { get; set; }
    }

    /// <summary>Saves the game into the loaded folder, and then clears out the folders it doesn't know.</summary>
    public class SaveManager : Singleton<SaveManager>
    {
        public Il2CppSystem.Collections.Generic.List<string> ApprovedBaseLevelPaths = new() { "Players", "Properties" };
        public UnityEvent onSaveStart = new();
        public UnityEvent onSaveComplete = new();
        public bool IsSaving { get; private set; }

        public void Save()
        {
            var lm = LoadManager.Instance;
            var folder = lm?.LoadedGameFolderPath;
            if (string.IsNullOrEmpty(folder)) return;
            IsSaving = true;
            onSaveStart.Invoke();
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Game.json"), "{ \"OrganisationName\": \"" + lm.ActiveSaveInfo?.OrganisationName + "\" }");
            foreach (var dir in Directory.GetDirectories(folder))
                if (!ApprovedBaseLevelPaths.Contains(Path.GetFileName(dir))) Directory.Delete(dir, true);
            IsSaving = false;
            onSaveComplete.Invoke();
        }
    }
}

namespace Il2CppScheduleOne.GameTime
{
    public enum EDay { Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday }

    /// <summary>The clock: hhmm time (700 is 7:00 AM), whole days since the save began, night from 18:00 to 6:00.</summary>
    public class TimeManager : NetworkSingleton<TimeManager>
    {
        public int CurrentTime { get; set; } = 700;
        public int ElapsedDays { get; set; }
        public bool IsNight => CurrentTime >= 1800 || CurrentTime < 600;
        public EDay CurrentDay => (EDay)(ElapsedDays % 7);

        /// <summary>One minute on; past midnight a new day.</summary>
        public void Tick()
        {
            int h = CurrentTime / 100, m = CurrentTime % 100 + 1;
            if (m == 60) { m = 0; h++; }
            if (h == 24) { h = 0; ElapsedDays++; }
            CurrentTime = h * 100 + m;
        }

        public static string Get12HourTime(float time, bool appendDesignator = true)
        {
            int t = (int)time, h = t / 100, m = t % 100;
            int h12 = h % 12 == 0 ? 12 : h % 12;
            return h12 + ":" + m.ToString("00") + (appendDesignator ? (h < 12 ? " AM" : " PM") : "");
        }
    }
}

namespace Il2CppScheduleOne.Messaging
{
    public class Message
    {
        public enum ESenderType { Player, Other }
        public Message(string text, ESenderType sender, bool endOfGroup = false, int messageId = -1) { this.text = text; this.sender = sender; this.endOfGroup = endOfGroup; this.messageId = messageId; }
        public string text;
        public ESenderType sender;
        public bool endOfGroup;
        public int messageId;
    }

    public class MSGConversation
    {
        public readonly List<Message> messageHistory = new();
        public int Unread;
        public void SendMessage(Message message, bool notify = true, bool network = true) { messageHistory.Add(message); if (notify) Unread++; }
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public enum EMapRegion { Northtown, Westville, Downtown, Docks, Suburbia, Uptown }

    public class NPCRelationData
    {
        public bool Unlocked;
        public float RelationDelta;
        public Il2CppSystem.Collections.Generic.List<NPC> Connections = new();
    }

    public class NPC : MonoBehaviour
    {
        public string ID;
        public string FirstName;
        public string LastName;
        public EMapRegion Region;
        public NPCRelationData RelationData = new();
        public Il2CppScheduleOne.Messaging.MSGConversation MSGConversation = new();
    }

    public static class NPCManager
    {
        public static Il2CppSystem.Collections.Generic.List<NPC> NPCRegistry { get; } = new();
    }
}

namespace Il2CppScheduleOne.Product
{
    public enum EDrugType { Marijuana, Methamphetamine, Cocaine, Shrooms }

    public class ProductList
    {
        public class Entry { public string ProductID; public int Quantity; }
        public Il2CppSystem.Collections.Generic.List<Entry> entries = new();
    }

    public sealed class Property { public string ID; public string Name; }

    public class PropertyUtility : Singleton<PropertyUtility>
    {
        public Il2CppSystem.Collections.Generic.List<Property> AllProperties = new();
    }

    public record WeedAppearanceSettings(Color32 MainColor, Color32 SecondaryColor, Color32 LeafColor, Color32 StemColor);
    public record MethAppearanceSettings(Color32 MainColor, Color32 SecondaryColor);
    public record CocaineAppearanceSettings(Color32 MainColor, Color32 SecondaryColor);
    public record ShroomAppearanceSettings(Color32 PrimaryColor, Color32 SecondaryColor, bool HasSpots, Color32 SpotsColor);

    public class ProductDefinition : StorableItemDefinition
    {
        public EDrugType DrugType;
        public List<string> Properties = new();
        public object Appearance;
    }

    public class ProductManager : NetworkSingleton<ProductManager>
    {
        public static Il2CppSystem.Collections.Generic.List<ProductDefinition> DiscoveredProducts { get; } = new();
        public static Il2CppSystem.Collections.Generic.List<ProductDefinition> ListedProducts { get; } = new();
        public readonly Dictionary<string, float> Prices = new();

        private void Create(string name, string id, EDrugType type, Il2CppSystem.Collections.Generic.List<string> properties, object appearance)
        {
            var known = PropertyUtility.Instance?.AllProperties;
            var def = ScriptableObject.CreateInstance<ProductDefinition>();
            def.ID = id; def.Name = name; def.name = id; def.DrugType = type; def.Appearance = appearance; def.StackLimit = 20;
            def.Category = EItemCategory.Product;
            def.Properties = properties.Where(p => known == null || known.Any(k => k.ID == p)).ToList();
            Registry.Instance.AddToRegistry(def);
        }

        public void CreateWeed_Server(string name, string id, EDrugType type, Il2CppSystem.Collections.Generic.List<string> properties, WeedAppearanceSettings appearance) => Create(name, id, type, properties, appearance);
        public void CreateMeth_Server(string name, string id, EDrugType type, Il2CppSystem.Collections.Generic.List<string> properties, MethAppearanceSettings appearance) => Create(name, id, type, properties, appearance);
        public void CreateCocaine_Server(string name, string id, EDrugType type, Il2CppSystem.Collections.Generic.List<string> properties, CocaineAppearanceSettings appearance) => Create(name, id, type, properties, appearance);
        public void CreateShroom_Server(string name, string id, EDrugType type, Il2CppSystem.Collections.Generic.List<string> properties, ShroomAppearanceSettings appearance) => Create(name, id, type, properties, appearance);

        public void DiscoverProduct(string id) { if (Registry.GetItem<ProductDefinition>(id) is { } d && !DiscoveredProducts.Contains(d)) DiscoveredProducts.Add(d); }
        public void SetProductListed(string id, bool listed)
        {
            var d = Registry.GetItem<ProductDefinition>(id);
            if (d == null) return;
            ListedProducts.Remove(d);
            if (listed) ListedProducts.Add(d);
        }
        public void SendPrice(string id, float price) => Prices[id] = price;
    }
}

namespace Il2CppScheduleOne.Quests
{
    public class Contract { public Il2CppScheduleOne.Product.ProductList ProductList; public float Payment; }
    public class ContractInfo { public Il2CppScheduleOne.Product.ProductList Products; public float Payment; }
}

namespace Il2CppScheduleOne.Economy
{
    using Il2CppScheduleOne.Quests;

    public class Customer : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Customer> UnlockedCustomers { get; } = new();
        public static Il2CppSystem.Collections.Generic.List<Customer> LockedCustomers { get; } = new();
        public Il2CppScheduleOne.NPCs.NPC NPC => GetComponent<Il2CppScheduleOne.NPCs.NPC>();
        public UnityEvent onDealCompleted = new();
        public UnityEvent<Contract> onContractAssigned = new();
        public Contract CurrentContract { get; private set; }
        public ContractInfo OfferedContractInfo { get; private set; }
        public Il2CppScheduleOne.Map.POI potentialCustomerPoI;

        public void SetupPoI() => potentialCustomerPoI = gameObject.AddComponent<Il2CppScheduleOne.Map.POI>();
        public void UpdatePotentialCustomerPoI() { if (potentialCustomerPoI != null) potentialCustomerPoI.Updates++; }

        /// <summary>The customer asks for a deal, which waits on the phone.</summary>
        public void Offer(ContractInfo info) => OfferedContractInfo = info;
        /// <summary>The player takes the offer: it becomes the customer's contract.</summary>
        public void AcceptOffer()
        {
            var info = OfferedContractInfo;
            OfferedContractInfo = null;
            CurrentContract = new Contract { ProductList = info.Products, Payment = info.Payment };
            onContractAssigned.Invoke(CurrentContract);
        }
        /// <summary>The deal is handed over and paid.</summary>
        public void CompleteDeal()
        {
            onDealCompleted.Invoke();
            CurrentContract = null;
        }
    }

    public class DeadDrop : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<DeadDrop> DeadDrops { get; } = new();
        public Guid GUID;
        public string DeadDropName;
        public Il2CppScheduleOne.Storage.WorldStorageEntity Storage;
    }
}

namespace Il2CppScheduleOne.UI
{
    public class NotificationsManager : Singleton<NotificationsManager>
    {
        public readonly List<(string Title, string Subtitle, Sprite Icon)> Shown = new();
        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true) => Shown.Add((title, subtitle, icon));
    }
}

namespace Il2CppScheduleOne.UI.Relations
{
    public class RelationCircle : MonoBehaviour
    {
        public Il2CppScheduleOne.NPCs.NPC AssignedNPC;
        public int Blackouts;
        public void UpdateBlackout() => Blackouts++;
    }
}

namespace Il2CppScheduleOne.UI.Phone
{
    public class Phone : PlayerSingleton<Phone>
    {
        public static GameObject ActiveApp { get; set; }
        public bool IsOpen { get; private set; }
        public Il2CppSystem.Action closeApps;
        public Il2CppSystem.Action onPhoneClosed;

        public void RequestCloseApp() => closeApps?.Invoke();

        /// <summary>The player takes the phone out (the home screen shows) or puts it away.</summary>
        public void SetIsOpen(bool open)
        {
            if (open == IsOpen) return;
            IsOpen = open;
            Cursor.lockState = open ? CursorLockMode.None : CursorLockMode.Locked;
            if (open) HomeScreen.Instance?.SetIsOpen(true);
            else { closeApps?.Invoke(); onPhoneClosed?.Invoke(); HomeScreen.Instance?.SetIsOpen(false); }
        }
    }

    public class HomeScreen : PlayerSingleton<HomeScreen>
    {
        public GameObject appIconPrefab;
        public Il2CppSystem.Collections.Generic.List<Button> appIcons = new();
        public bool IsOpen { get; private set; }
        public void SetIsOpen(bool open) => IsOpen = open;
    }

    public class AppsCanvas : PlayerSingleton<AppsCanvas>
    {
        public bool IsOpen { get; private set; }
        public void SetIsOpen(bool open) => IsOpen = open;
    }
}

namespace Il2CppScheduleOne.UI.Shop
{
    public enum EShopCategory { Tools, Furniture, Lights, Agriculture, Ingredients, Packaging, Storage, Equipment, Clothing }

    public class ShopListing
    {
        public class CategoryInstance { public EShopCategory Category; }
        public enum ERestockRate { Daily, Weekly, Never }

        public string name;
        public StorableItemDefinition Item;
        public bool OverridePrice;
        public float OverriddenPrice;
        /// <summary>-1: not limited.</summary>
        public int DefaultStock = -1;
        public ERestockRate RestockRate;
        public bool CanBeDelivered = true;
        public float Price => OverridePrice ? OverriddenPrice : Item.BasePurchasePrice;
    }

    public class ListingUI : MonoBehaviour
    {
        public ShopListing Listing;
        public Image Icon;
    }

    public class ShopInterface : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<ShopInterface> AllShops { get; } = new();
        public string ShopName;
        public Il2CppSystem.Collections.Generic.List<ShopListing> Listings = new();
        public Il2CppSystem.Collections.Generic.List<ListingUI> listingUI = new();

        /// <summary>Shows a listing in the shop's window, with its item's icon.</summary>
        public ListingUI CreateListingUI(ShopListing listing)
        {
            var go = new GameObject(listing.name);
            go.transform.SetParent(transform, false);
            var ui = go.AddComponent<ListingUI>();
            ui.Listing = listing;
            ui.Icon = go.AddComponent<Image>();
            ui.Icon.sprite = listing.Item.Icon;
            listingUI.Add(ui);
            return ui;
        }
    }
}
