using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;

[assembly: MelonInfo(typeof(VelvoTo.Internal.Core), "VelvoTo", VelvoTo.Frame.Version, "EldeLio")]

namespace VelvoTo.Internal
{
    /// <summary>
    /// VelvoTo itself: the small framework mods for Schedule I build on.
    ///
    /// It gives every mod the same things: a name it owns, saving and loading of small pieces of data, phone apps,
    /// keys, and world claims (see <see cref="Claims"/>) that keep mods clear of each other. If no mod uses it,
    /// it adds nothing to the phone. Each of its updates runs through <see cref="Guard"/>.
    /// </summary>
    public sealed class Core : MelonMod
    {
        internal static MelonLogger.Instance Log;
        internal static Core Instance;
        internal static int SelfFaults;
        internal static HarmonyLib.Harmony Patches;
        internal static Mod SelfMod;
        static bool _started;

        internal static MelonPreferences_Category Prefs;
        internal static MelonPreferences_Entry<bool> OwnDevKeys;
        internal static MelonPreferences_Entry<bool> LogSelfCheck;
        internal static MelonPreferences_Entry<bool> WriteSelfCheckFile;

        /// <summary>
        /// Reads the settings and loads the claims and keys, once. Called from <see cref="OnInitializeMelon"/>;
        /// calling it again does nothing.
        /// </summary>
        internal static void EnsureStarted()
        {
            // The flag is set before any work, so a failure partway through is not retried.
            if (_started) return;
            _started = true;
            // Covers a call made before OnInitializeMelon has set Log.
            if (Log == null) Log = new MelonLogger.Instance("VelvoTo");
            try
            {
                Prefs = MelonPreferences.GetCategory("VelvoTo") ?? MelonPreferences.CreateCategory("VelvoTo", "VelvoTo");
                OwnDevKeys = Prefs.GetEntry<bool>("DevKeys") ??
                    Prefs.CreateEntry("DevKeys", false, "Developer keys",
                        "Turns on developer keys for mods built on VelvoTo (only used when Fortify Your Base is not installed; it has its own).");
                LogSelfCheck = Prefs.GetEntry<bool>("LogSelfCheck") ??
                    Prefs.CreateEntry("LogSelfCheck", true, "Self-check in the log", "After a save loads, write a short health report of every mod on VelvoTo to the log.");
                WriteSelfCheckFile = Prefs.GetEntry<bool>("WriteSelfCheckFile") ??
                    Prefs.CreateEntry("WriteSelfCheckFile", true, "Self-check file", "Also write the full report to UserData/VelvoTo/SelfCheck.txt.");
            }
            catch (Exception e)
            {
                // After a failure here, some settings entries may stay null, and readers must
                // expect that.
                Log.Warning("Settings: " + e.Message);
            }
            Guard.Self("claims", Claims.SeedEldeLio);
            Guard.Self("keys", Keys.Load);
        }

        public override void OnInitializeMelon()
        {
            Instance = this;
            // Set before EnsureStarted, so its messages go through MelonLoader's own logger.
            Log = LoggerInstance;
            EnsureStarted();
            Patches = new HarmonyLib.Harmony("EldeLio.VelvoTo");
            SelfMod = new Mod(this, "velvoto");
            Log.Msg($"VelvoTo {Frame.Version} (API level {Frame.ApiLevel}) ready for mods to build on.");
        }

        public override void OnLateInitializeMelon()
        {
            // MelonLoader runs this after every melon's OnInitializeMelon, so mods that register
            // there are already counted when the app decides whether to appear.
            Guard.Self("compat", Compat.Scan);
            Guard.Self("own app", FrameApp.Register);
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            Guard.Self("scene", () => Lifecycle.Scene(sceneName));
        }

        public override void OnUpdate()
        {
            Guard.Self("lifecycle", Lifecycle.Tick);
            Guard.Self("items", Items.Tick);
            Guard.Self("shops", Shops.Tick);
            Guard.Self("products", Products.Tick);
            Guard.Self("npcs", Npcs.Tick);
            Guard.Self("phone", PhoneApps.Tick);
            Guard.Self("keys", Keys.Tick);
            Guard.Self("placement", Placement.Tick);
            Guard.Self("report", Report.Tick);
        }

        /// <summary>
        /// Unity may call OnGUI several times a frame, once per GUI event, so these draws must not
        /// assume they run once.
        /// </summary>
        public override void OnGUI()
        {
            Guard.Self("placement hint", Placement.DrawHint);
            Guard.Self("rebind", Keys.DrawCapture);
        }

        public override void OnApplicationQuit()
        {
            Guard.Self("quit", Lifecycle.Quit);
        }
    }

    /// <summary>One named piece of a mod's saved data, as the store reads and writes it.</summary>
    internal interface IDataSlot
    {
        string Key { get; }
        Mod Owner { get; }
        void Load(System.Text.Json.Nodes.JsonObject entry);
        System.Text.Json.Nodes.JsonObject Save();
        void Unload();
    }

    /// <summary>
    /// Where mods keep their own named pieces of data, inside each save, as a plain JSON file per mod in a
    /// <c>VelvoTo</c> folder inside the save folder.
    /// Loaded when a save is loaded and written when the save is written; players' own saves are
    /// never touched beyond adding that extra file.
    /// </summary>
    internal static class Store
    {
        internal const string FolderName = "VelvoTo";
        internal const int Format = 1;

        // a slot opened while a save is loaded is filled from that save right away
        public static SaveData<T> Open<T>(Mod mod, string key, int version) where T : class, new()
        {
            key = Clean(key);
            // Opening the same key again with the same type returns the slot already open. A
            // different type throws.
            foreach (var e in List(mod)) if (e.Key == key) return e as SaveData<T> ?? throw new InvalidOperationException("Saved data '" + key + "' was opened before with a different type.");
            var slot = new SaveData<T>(mod, key, version);
            List(mod).Add(slot);
            // A slot opened before a save loads is filled later by LoadAll.
            if (_loaded) LoadSlot(mod, slot);
            return slot;
        }

        public static PlayerData<T> OpenPlayers<T>(Mod mod, string key, int version) where T : class, new()
        {
            key = Clean(key);
            // Player slots are matched as "players/" + key, so Open("players/x") and
            // OpenPlayers("x") compete for the same name.
            foreach (var e in List(mod)) if (e.Key == "players/" + key) return e as PlayerData<T> ?? throw new InvalidOperationException("Player data '" + key + "' was opened before with a different type.");
            var slot = new PlayerData<T>(mod, key, version);
            List(mod).Add(slot);
            if (_loaded) LoadSlot(mod, slot);
            return slot;
        }

        /// <summary>
        /// JsonNode.Parse on the node's own text gives a copy with no parent. A node can sit in
        /// only one parent, and entries still belongs to the cached file when it goes into the new
        /// one.
        /// </summary>
        internal static System.Text.Json.Nodes.JsonNode Clone(System.Text.Json.Nodes.JsonNode n)
            => n == null ? null : System.Text.Json.Nodes.JsonNode.Parse(n.ToJsonString());

        /// <summary>
        /// A blank key becomes "data" and " cash " becomes "cash", so two blank opens share one
        /// slot.
        /// </summary>
        static string Clean(string key) => string.IsNullOrWhiteSpace(key) ? "data" : key.Trim();
        static System.Collections.Generic.List<IDataSlot> List(Mod mod)
        {
            if (!Slots.TryGetValue(mod, out var l)) Slots[mod] = l = new System.Collections.Generic.List<IDataSlot>();
            return l;
        }
        public static int SlotCount { get { int n = 0; foreach (var l in Slots.Values) n += l.Count; return n; } }

        internal static readonly System.Text.Json.JsonSerializerOptions Json = new System.Text.Json.JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = true,
            AllowTrailingCommas = true,
            ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
        };

        static readonly System.Collections.Generic.Dictionary<Mod, System.Collections.Generic.List<IDataSlot>> Slots = new System.Collections.Generic.Dictionary<Mod, System.Collections.Generic.List<IDataSlot>>();
        static readonly System.Collections.Generic.Dictionary<Mod, System.Text.Json.Nodes.JsonObject> Files = new System.Collections.Generic.Dictionary<Mod, System.Text.Json.Nodes.JsonObject>();
        // one bad file never loses what the player already had: it is left on disk and set to one side
        // the next time that mod saves; meanwhile that mod simply starts fresh for the session
        static readonly System.Collections.Generic.HashSet<Mod> Broken = new System.Collections.Generic.HashSet<Mod>();
        /// <summary>
        /// A mod with the id "My Mod" writes to &lt;save&gt;/VelvoTo/my.mod.json.
        /// </summary>
        static string FileOf(string folder, Mod mod) => System.IO.Path.Combine(folder, FolderName, Registry.CleanId(mod.Id) + ".json");
        static string _folder;
        static bool _loaded;

        public static void LoadAll(string folder)
        {
            _folder = folder;
            Files.Clear();
            Broken.Clear();
            _loaded = true;
            foreach (var kv in Slots) foreach (var slot in kv.Value) LoadSlot(kv.Key, slot);
        }

        static System.Text.Json.Nodes.JsonObject FileFor(Mod mod)
        {
            if (Files.TryGetValue(mod, out var f)) return f;
            f = null;
            if (_folder != null)
            {
                var file = FileOf(_folder, mod);
                f = Read(file, out var error);
                // A missing file returns null with no error and gives a fresh start without being
                // marked broken. Only a file that exists but won't parse lands here.
                if (f == null && error != null)
                {
                    // the file is unreadable: use the backup of the save before, else start fresh for the
                    // session and leave the file on disk untouched —
                    // the next save sets the damaged file to one side first
                    var bak = Read(file + ".bak", out _);
                    if (bak != null)
                    {
                        // Not added to Broken, so the next save writes over the damaged file like
                        // any other.
                        f = bak;
                        Core.Log?.Warning(mod.Name + ": its saved data file couldn't be read (" + error + "); using the backup from the save before.");
                    }
                    else
                    {
                        Broken.Add(mod);
                        Core.Log?.Error(mod.Name + ": its saved data file couldn't be read (" + error + "). " +
                            "It is kept as it is and set aside at the next save; " + mod.Name + " starts fresh for this save.");
                        Report.Problem(mod.Name + ": saved data unreadable (" + error + ")");
                    }
                }
            }
            // Even an empty object is cached, so each mod's file is read at most once per loaded
            // save.
            Files[mod] = f ?? new System.Text.Json.Nodes.JsonObject();
            return Files[mod];
        }

        static System.Text.Json.Nodes.JsonObject Read(string file, out string error)
        {
            error = null;
            try
            {
                if (!System.IO.File.Exists(file)) return null;
                var text = System.IO.File.ReadAllText(file, System.Text.Encoding.UTF8);
                var opt = new System.Text.Json.JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = System.Text.Json.JsonCommentHandling.Skip };
                // Text that parses but isn't an object, such as "[]" or "5", counts as unreadable.
                var node = System.Text.Json.Nodes.JsonNode.Parse(text, null, opt) as System.Text.Json.Nodes.JsonObject;
                if (node != null) return node;
                error = "not a VelvoTo data file";
            }
            catch (Exception e) { error = e.Message; }
            return null;
        }

        static void LoadSlot(Mod mod, IDataSlot slot)
        {
            var file = FileFor(mod);
            var entry = default(System.Text.Json.Nodes.JsonObject);
            // The indexer throws when "entries" is not an object. A missing, odd or non-object
            // entry reaches the slot as null.
            try { entry = file["entries"]?[slot.Key] as System.Text.Json.Nodes.JsonObject; } catch { }
            Guard.Run(mod, "loading '" + slot.Key + "'", () => slot.Load(entry));
        }

        public static void Unload()
        {
            // Cleared first, so slots opened after this wait for the next LoadAll.
            _loaded = false;
            _folder = null;
            Files.Clear();
            Broken.Clear();
            foreach (var kv in Slots) foreach (var slot in kv.Value) Guard.Self("unload", slot.Unload);
        }

        // the game keeps a list of approved folders inside a save; the VelvoTo folder is added to it
        public static void Approve(Il2CppScheduleOne.Persistence.SaveManager sm)
        {
            try
            {
                var list = sm?.ApprovedBaseLevelPaths;
                if (list != null && !list.Contains(FolderName)) list.Add(FolderName);
            }
            catch { }
        }

        public static void WriteAll(string folder)
        {
            // Slots.Count counts mods that have opened at least one slot.
            if (string.IsNullOrEmpty(folder) || Slots.Count == 0) return;
            var dir = System.IO.Path.Combine(folder, FolderName);
            foreach (var kv in Slots)
            {
                var mod = kv.Key;
                try
                {
                    var file = FileFor(mod);
                    // Entries start from what was loaded, so keys of slots not opened this session
                    // are kept, and a slot whose Save returns null keeps its old value.
                    var entries = file["entries"] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
                    foreach (var slot in kv.Value)
                    {
                        var node = slot.Save();
                        if (node != null) entries[slot.Key] = node;
                    }
                    // The header is rebuilt on every save. Only the entries carry over.
                    var next = new System.Text.Json.Nodes.JsonObject
                    {
                        ["format"] = Format,
                        ["velvoto"] = Frame.Version,
                        ["mod"] = mod.Id,
                        ["modName"] = mod.Name,
                        ["modVersion"] = mod.Version,
                        ["savedUtc"] = System.DateTime.UtcNow.ToString("o"),
                        ["entries"] = Clone(entries),
                    };
                    System.IO.Directory.CreateDirectory(dir);
                    var path = FileOf(folder, mod);
                    // Remove succeeds only once per load, so the damaged file is moved aside on
                    // the first save after the load and never again.
                    if (Broken.Remove(mod) && System.IO.File.Exists(path))
                    {
                        // the file could not be read when it was loaded: set it aside
                        // beside the save rather than let this fresh file overwrite it
                        try { System.IO.File.Move(path, path + ".unreadable-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss")); } catch { }
                    }
                    WriteAtomic(path, next.ToJsonString(Json));
                    // The cache becomes what was written, so the next save builds on it.
                    Files[mod] = next;
                    Writes++;
                }
                catch (Exception e)
                {
                    // One mod failing doesn't stop the others from being written.
                    WriteFailures++;
                    LastWriteError = mod.Name + ": " + e.Message;
                    Core.Log?.Error("Couldn't write " + mod.Name + "'s saved data: " + e.Message + ". The game's own save is not affected.");
                }
            }
        }

        public static int Writes, WriteFailures;
        public static string LastWriteError;

        // never leaves a half-written file: the new text goes to a temp file first, and only then replaces the
        // old one, which is kept as a .bak
        internal static void WriteAtomic(string file, string text)
        {
            var tmp = file + ".tmp";
            var bytes = new System.Text.UTF8Encoding(false).GetBytes(text);
            using (var fs = new System.IO.FileStream(tmp, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                fs.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before the old file is swapped out.
                fs.Flush(true);
            }
            if (System.IO.File.Exists(file))
            {
                // Replace keeps the previous file as .bak. If it fails, the old file is copied to
                // .bak by hand and the temp file is moved over it below.
                try { System.IO.File.Replace(tmp, file, file + ".bak", true); return; }
                catch { try { System.IO.File.Copy(file, file + ".bak", true); } catch { } }
            }
            // This also handles the first write, when there is no old file. If it throws, the
            // failure goes to WriteAll's catch.
            System.IO.File.Move(tmp, file, true);
        }
    }
}
