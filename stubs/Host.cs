// Stand-in for the host program: the game's executable with the mod loader in it. It starts the loader,
// shows the menu, loads a save into a folder and builds the world a save has (a floor and a wall, the
// player with pockets, a camera and a phone, NPCs and customers, dead drops, shops, the clock and the
// game's managers), and plays it: frames, keys, clicks, aiming, time passing, saving, leaving, quitting.
using System.Reflection;
using Il2CppFishNet;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using PhoneUI = Il2CppScheduleOne.UI.Phone;

namespace StandIn
{
    /// <summary>How this machine takes part in the save being loaded.</summary>
    public enum Play { Solo, HostWithGuest, Guest }

    public static class Host
    {
        public const float FrameTime = 0.05f;

        /// <summary>The world's floor (its top at y 0) and a wall across it, 4 m ahead of the player.</summary>
        public static GameObject Floor, Wall;

        /// <summary>Starts the loader with these melons' assemblies, then shows the main menu.</summary>
        public static List<MelonMod> Start(params Assembly[] assemblies)
        {
            if (!Singleton<Registry>.InstanceExists) Keep(new GameObject("Registry").AddComponent<Registry>());
            if (!Singleton<LoadManager>.InstanceExists) Keep(new GameObject("LoadManager").AddComponent<LoadManager>());
            foreach (var id in new[] { "baggie", "paracetamol", "cuke", "energydrink", "flumedicine" })
            {
                var def = ScriptableObject.CreateInstance<StorableItemDefinition>();
                def.ID = def.name = id; def.Name = id; def.BasePurchasePrice = 5f;
                def.StoredItem = Keep(new GameObject(id + "_Stored").AddComponent<Il2CppScheduleOne.Storage.StoredItem>());
                def.StoredItem._coordinateFootprintTilePairs.Add(new Il2CppScheduleOne.Storage.CoordinateFootprintTilePair());
                Registry.Instance.AddToRegistry(def);
            }
            var melons = MelonHost.Load(assemblies);
            Menu();
            return melons;
        }

        static T Keep<T>(T c) where T : Component { UnityEngine.Object.DontDestroyOnLoad(c.gameObject); return c; }

        /// <summary>One frame: the melons' updates, coroutines and GUI, then the exit key, then input moves on.</summary>
        public static void Frame(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                // Unity's Time.time, unscaledTime, deltaTime and frameCount are read-only and
                // moved by the engine; here the host sets them itself, 0.05 s a frame, so 20
                // frames make one second.
                Time.unscaledTime += FrameTime;
                Time.time += FrameTime;
                Time.deltaTime = FrameTime;
                Time.frameCount++;
                GUI.Drawn.Clear();
                MelonHost.Update();
                if (!Input.Disabled && Input.GetKeyDown(KeyCode.Escape) && !GameInput.Exit() && Phone != null && Phone.IsOpen) Phone.SetIsOpen(false);
                Input.EndFrame();
                UnityEngine.InputSystem.Keyboard.current.EndFrame();
            }
        }

        /// <summary>Frames until this much time has passed.</summary>
        public static void Wait(float seconds) => Frame(Math.Max(1, (int)MathF.Ceiling(seconds / FrameTime)));

        public static void Menu()
        {
            UnloadWorld();
            MelonHost.SceneLoaded("Menu");
        }

        /// <summary>Loads the save kept in this folder and plays until it is in (two seconds).</summary>
        public static void LoadSave(string folder, int slot = 1, string organisation = "Westside Traders", Play play = Play.Solo)
        {
            var lm = LoadManager.Instance;
            lm.IsLoading = true;
            Frame();
            UnloadWorld();
            BuildWorld(play);
            MelonHost.SceneLoaded("Main");
            lm.LoadedGameFolderPath = folder;
            lm.ActiveSaveInfo = new SaveInfo { SavePath = folder, SaveSlotNumber = slot, OrganisationName = organisation };
            lm.IsLoading = false;
            lm.IsGameLoaded = true;
            Wait(2f);
        }

        public static void Save() => SaveManager.Instance.Save();

        /// <summary>Back to the main menu.</summary>
        public static void Leave()
        {
            LoadManager.Instance.IsGameLoaded = false;
            LoadManager.Instance.LoadedGameFolderPath = null;
            Menu();
            Frame();
        }

        public static void Quit() => MelonHost.Quit();

        // ---- playing ----

        public static PhoneUI.Phone Phone => PhoneUI.Phone.InstanceExists ? PhoneUI.Phone.Instance : null;
        public static Camera Camera => PlayerCamera.InstanceExists ? PlayerCamera.Instance.Camera : null;
        public static PlayerInventory Pockets => PlayerInventory.InstanceExists ? PlayerInventory.Instance : null;

        /// <summary>Presses a key, with modifiers held, for one frame.</summary>
        public static void Tap(KeyCode key, params KeyCode[] modifiers)
        {
            foreach (var m in modifiers) Input.Press(m);
            Input.Press(key);
            Frame();
            Input.Release(key);
            foreach (var m in modifiers) Input.Release(m);
            Frame();
        }

        /// <summary>Holds a key down for this long, then lets go.</summary>
        public static void Hold(KeyCode key, float seconds)
        {
            Input.Press(key);
            Wait(seconds);
            Input.Release(key);
            Frame();
        }

        public static void LeftClick() => Tap(KeyCode.Mouse0);
        public static void Scroll(float notches) { Input.Scroll(notches); Frame(); }
        /// <summary>
        /// Unity's Button has no public Click method, and a click there reaches onClick through the
        /// event system; this stub's Button is clicked directly.
        /// </summary>
        public static void Click(Button button) { button.Click(); Frame(); }

        /// <summary>Turns the camera to look at a point.</summary>
        public static void Aim(Vector3 point) { Camera.transform.LookAt(point); Frame(); }

        /// <summary>Lets the clock run on, a frame for each game minute.</summary>
        public static void PassTime(int minutes)
        {
            for (int i = 0; i < minutes; i++) { Il2CppScheduleOne.GameTime.TimeManager.Instance.Tick(); Frame(); }
        }

        // ---- the world a save has ----

        static readonly string[][] People =
        {
            new[] { "anna_lee", "Anna", "Lee", "unlocked" },
            new[] { "ben_carter", "Ben", "Carter", "unlocked" },
            new[] { "cora_diaz", "Cora", "Diaz", "locked" },
        };

        static readonly (string Name, string Guid)[] Drops =
        {
            ("BehindSupermarket", "fe1782b0-64e5-4ae6-a3f9-56af509af104"),
            ("BehindMotelOffice", "d66b3fd6-7b7f-4e98-b000-6d5a197f7437"),
            ("SkatePark", "eda8c6a4-07be-4d8f-97f4-ddd6dfca19df"),
        };

        static readonly string[] ShopNames = { "Gas-Mart (Central)", "Gas-Mart (West)", "Handy Hank's Hardware", "Dan's Hardware", "Oscar's Equipment", "Albert Hoover (Suppliers)" };

        static void BuildWorld(Play play)
        {
            // In FishNet these flags are read-only and follow the network manager's state; here
            // they are set straight from the play mode: Solo gives neither, HostWithGuest gives
            // both, and Guest gives only IsClient.
            InstanceFinder.IsServer = play != Play.Guest && play != Play.Solo;
            InstanceFinder.IsClient = play != Play.Solo;

            Floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Floor.name = "Floor";
            Floor.transform.localScale = new Vector3(40, 0.2f, 40);
            Floor.transform.position = new Vector3(0, -0.1f, 0);
            Wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Wall.name = "Wall";
            Wall.transform.localScale = new Vector3(10, 4, 0.2f);
            Wall.transform.position = new Vector3(0, 2, 4.1f);

            var player = new GameObject("Player");
            var me = player.AddComponent<Player>();
            me.PlayerCode = "76561190000000001"; me.PlayerName = "Sam";
            Player.Local = me;
            Player.PlayerList.Add(me);
            player.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1.8f, 0.6f);
            player.GetComponent<BoxCollider>().center = new Vector3(0, 0.9f, 0);
            player.AddComponent<PlayerInventory>();
            var cam = new GameObject("Camera");
            cam.transform.SetParent(player.transform, false);
            cam.transform.localPosition = new Vector3(0, 1.7f, 0);
            var pc = cam.AddComponent<PlayerCamera>();
            pc.Camera = cam.AddComponent<Camera>();
            if (play != Play.Solo)
            {
                var friend = new GameObject("Friend").AddComponent<Player>();
                friend.PlayerCode = "76561190000000002"; friend.PlayerName = "Alex";
                friend.transform.position = new Vector3(3, 0, -3);
                Player.PlayerList.Add(friend);
            }
            Cursor.lockState = CursorLockMode.Locked;
            GameInput.IsTyping = false;

            new GameObject("SaveManager").AddComponent<SaveManager>();
            var tm = new GameObject("TimeManager").AddComponent<Il2CppScheduleOne.GameTime.TimeManager>();
            tm.CurrentTime = 700; tm.ElapsedDays = 0;
            new GameObject("ProductManager").AddComponent<ProductManager>();
            var props = new GameObject("PropertyUtility").AddComponent<PropertyUtility>();
            foreach (var p in new[] { "Calming", "Energizing", "Euphoric", "Focused", "Munchies", "Paranoia", "Refreshing", "Sneaky" })
                props.AllProperties.Add(new Property { ID = p.ToLowerInvariant(), Name = p });
            new GameObject("NotificationsManager").AddComponent<Il2CppScheduleOne.UI.NotificationsManager>();

            var ig = new GameObject("IconGenerator").AddComponent<Il2CppScheduleOne.DevUtilities.IconGenerator>();
            ig.transform.position = new Vector3(100, 100, 100);
            var container = new GameObject("ItemContainer");
            container.transform.SetParent(ig.transform, false);
            ig.ItemContainer = container.transform;
            var icam = new GameObject("IconCamera");
            icam.transform.SetParent(ig.transform, false);
            icam.transform.localPosition = new Vector3(0, 0, -2);
            ig.CameraPosition = icam.AddComponent<Camera>();
            ig.CameraPosition.fieldOfView = 30;
            icam.SetActive(false);

            BuildPhone();

            foreach (var p in People)
            {
                var go = new GameObject(p[0]);
                var npc = go.AddComponent<NPC>();
                npc.ID = p[0]; npc.FirstName = p[1]; npc.LastName = p[2];
                npc.Region = (EMapRegion)(NPCManager.NPCRegistry.Count % 6);
                npc.RelationData.Unlocked = p[3] == "unlocked";
                npc.RelationData.RelationDelta = 2.5f;
                go.transform.position = new Vector3(5 * (NPCManager.NPCRegistry.Count + 1), 0, 10);
                NPCManager.NPCRegistry.Add(npc);
                var customer = go.AddComponent<Customer>();
                (npc.RelationData.Unlocked ? Customer.UnlockedCustomers : Customer.LockedCustomers).Add(customer);
                var circle = new GameObject("RelationCircle_" + p[0]).AddComponent<Il2CppScheduleOne.UI.Relations.RelationCircle>();
                circle.AssignedNPC = npc;
                circle.gameObject.SetActive(false);
            }
            for (int i = 1; i < NPCManager.NPCRegistry.Count; i++) NPCManager.NPCRegistry[i].RelationData.Connections.Add(NPCManager.NPCRegistry[0]);

            foreach (var d in Drops)
            {
                var drop = new GameObject(d.Name).AddComponent<DeadDrop>();
                drop.GUID = Guid.Parse(d.Guid);
                drop.DeadDropName = d.Name;
                drop.Storage = drop.gameObject.AddComponent<Il2CppScheduleOne.Storage.WorldStorageEntity>();
                DeadDrop.DeadDrops.Add(drop);
            }

            foreach (var name in ShopNames)
            {
                var shop = new GameObject(name).AddComponent<ShopInterface>();
                shop.ShopName = name;
                ShopInterface.AllShops.Add(shop);
            }
        }

        static void BuildPhone()
        {
            var phone = new GameObject("Phone").AddComponent<PhoneUI.Phone>();
            var screens = new GameObject("Screens").AddComponent<RectTransform>();
            screens.SetParent(phone.transform, false);
            screens.sizeDelta = new Vector2(1200, 800);
            var home = new GameObject("HomeScreen").AddComponent<RectTransform>();
            home.SetParent(screens, false);
            var homeScreen = home.gameObject.AddComponent<PhoneUI.HomeScreen>();
            var grid = new GameObject("AppIcons").AddComponent<RectTransform>();
            grid.SetParent(home, false);
            var apps = new GameObject("AppsCanvas").AddComponent<RectTransform>();
            apps.SetParent(screens, false);
            apps.anchorMin = Vector2.zero; apps.anchorMax = Vector2.one; apps.sizeDelta = Vector2.zero;
            apps.gameObject.AddComponent<PhoneUI.AppsCanvas>();

            // The app icon prefab: a button with a label, an image under a mask and a notification badge.
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            var icon = new GameObject("AppIcon").AddComponent<RectTransform>();
            icon.SetParent(prefabs.transform, false);
            icon.gameObject.AddComponent<Button>();
            var label = new GameObject("Label").AddComponent<RectTransform>();
            label.SetParent(icon, false);
            label.gameObject.AddComponent<Text>().font = new Font { name = "Game font" };
            var mask = new GameObject("Mask").AddComponent<RectTransform>();
            mask.SetParent(icon, false);
            var image = new GameObject("Image").AddComponent<RectTransform>();
            image.SetParent(mask, false);
            image.gameObject.AddComponent<Image>();
            new GameObject("Notifications").AddComponent<RectTransform>().SetParent(icon, false);
            homeScreen.appIconPrefab = icon.gameObject;
            foreach (var own in new[] { "Messages", "Contacts", "Map" })
            {
                var copy = UnityEngine.Object.Instantiate(icon.gameObject, grid);
                copy.name = own;
                copy.transform.Find("Label").GetComponent<Text>().text = own;
                homeScreen.appIcons.Add(copy.GetComponent<Button>());
            }
        }

        /// <summary>The scene goes: every object not kept, and the game's lists of them.</summary>
        static void UnloadWorld()
        {
            InstanceFinder.IsServer = InstanceFinder.IsClient = false;
            Input.ReleaseAll();
            Input.EndFrame();
            GameObject.UnloadScene();
            Player.Local = null;
            Player.PlayerList.Clear();
            NPCManager.NPCRegistry.Clear();
            Customer.UnlockedCustomers.Clear();
            Customer.LockedCustomers.Clear();
            DeadDrop.DeadDrops.Clear();
            ShopInterface.AllShops.Clear();
            PhoneUI.Phone.ActiveApp = null;
            ProductManager.DiscoveredProducts.Clear();
            ProductManager.ListedProducts.Clear();
            Cursor.lockState = CursorLockMode.None;
        }
    }
}
