/*
 * Keeps the mod's shared runtime helpers: a keybind registry saved through MelonPreferences,
 * cached solid-colour GUI styles, keyboard and mouse reading that falls back to the InputSystem,
 * player ids, and save-lifecycle tracking. Keys.Tick and Lifecycle.Tick are the per-beat entry
 * points. Keys.Tick either fires bound hooks or, while Keys.Capturing is set, waits for a new key,
 * and KeyInput.Quiet reads that same field. Lifecycle.Tick polls LoadManager, SaveManager and
 * TimeManager, moves between Enter and Exit, and turns changes in clock values into events.
 * KeyInput's _legacyBroken flag flips at most once, and every later read then goes through the
 * InputSystem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using VelvoTo;
using VelvoTo.Internal;

namespace VelvoTo.Internal;

/// <summary>Keybinds: the owning mod declares them once, the phone app lets the player change them (and keyboard shortcuts are off while typing).</summary>
internal static class Keys
{
    /// <summary>
    /// Every bind registered this session, in registration order. Tick walks it by index,
    /// ConflictsOf scans it, and Register uses it to deduplicate by owner and id.
    /// </summary>
    internal static readonly List<Keybind> All = new();
    /// <summary>
    /// Stays null until Load succeeds. Register and Saved call Load lazily, and if it keeps failing
    /// both skip persistence without error.
    /// </summary>
    private static MelonPreferences_Category _cat;
    /// <summary>
    /// Holds owner id plus bind id, so Register logs the clash warning for a bind at most once.
    /// </summary>
    private static readonly HashSet<string> Warned = [];

    // Every keyboard key worth binding (no "None", no mouse or joystick buttons, no modifier keys).
    private static readonly KeyCode[] Candidates = [.. ((KeyCode[])Enum.GetValues(typeof(KeyCode))).Where(k =>
        k > KeyCode.None && k < KeyCode.Mouse0 &&
        k is not (KeyCode.LeftControl or KeyCode.RightControl or KeyCode.LeftShift or KeyCode.RightShift
            or KeyCode.LeftAlt or KeyCode.RightAlt or KeyCode.LeftCommand or KeyCode.RightCommand or KeyCode.LeftWindows or KeyCode.RightWindows)).Distinct()];

    /// <summary>
    /// Reuses the category if it already exists and creates it otherwise. Any exception is
    /// swallowed, which leaves _cat null.
    /// </summary>
    public static void Load()
    {
        try { _cat = MelonPreferences.GetCategory("VelvoToKeys") ?? MelonPreferences.CreateCategory("VelvoToKeys", "VelvoTo keybinds"); }
        catch { }
    }

    /// <summary>
    /// Joins owner id and bind id with an underscore and turns every character that is not a letter
    /// or digit into an underscore. For example, owner "my.mod" with id "Open Menu" gives
    /// "my_mod_Open_Menu".
    /// </summary>
    private static string EntryId(Keybind b) => new(($"{b.Owner.Id}_{b.Id}").Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());

    /// <summary>
    /// While this is non-null, Tick runs Capture instead of firing binds, and KeyInput.Quiet
    /// reports true.
    /// </summary>
    internal static Keybind Capturing;
    /// <summary>
    /// Capture ignores key presses until Time.unscaledTime reaches this value.
    /// </summary>
    private static float _captureFrom;

    // ------------------------------------------------------------- registry

    public static Keybind Register(Mod mod, string id, string label, KeyCode key, KeyMods mods, bool devOnly)
    {
        // A blank id falls back to the label, or to the key name if the label is null; otherwise
        // the id is trimmed. For example, id "  open " becomes "open", and id null with label
        // "Open" becomes "Open".
        id = string.IsNullOrWhiteSpace(id) ? label ?? key.ToString() : id.Trim();
        // A repeat registration returns the first bind as it is, and the label, key and mods
        // passed the second time are ignored.
        var existing = All.FirstOrDefault(b => b.Owner == mod && b.Id == id);
        if (existing != null)
            return existing;

        // The bind is added before preferences are read, so it stays registered with its default
        // even if persistence throws.
        var bind = new Keybind(mod, id, label, key, mods, devOnly);
        All.Add(bind);

        try
        {
            if (_cat == null)
                Load();
            // An existing entry wins. Otherwise a new entry is created holding Describe's text for
            // the default, so the first run writes the mod's default key.
            var entry = _cat?.GetEntry<string>(EntryId(bind))
                        ?? _cat?.CreateEntry(EntryId(bind), Describe(key, mods), mod.Name + ": " + label,
                            $"Key for '{label}' ({mod.Name}). Format: Ctrl+Shift+F2. Easier to change in the VelvoTo phone app.");
            // Stored text that fails to parse leaves the default in place. A stored "(none)"
            // parses as true with KeyCode.None, so a cleared bind stays cleared.
            if (entry != null && TryParse(entry.Value, out var k, out var m))
                bind.SetQuiet(k, m);
        }
        catch { }

        // Checked after the stored value is applied, so the warning reflects the key actually in
        // use.
        var clash = ConflictsOf(bind);
        if (clash.Count > 0 && Warned.Add(bind.Owner.Id + bind.Id))
            Core.Log?.Warning($"{mod.Name}'s key '{label}' ({bind.Text}) is also used by: {string.Join("; ", clash)}. Players can rebind it in the VelvoTo phone app.");
        return bind;
    }

    /// <summary>Called by Keybind.Rebind: persist it.</summary>
    internal static void Saved(Keybind b)
    {
        // Only updates an entry that Register already created; with no entry, nothing is written.
        // MelonPreferences.Save writes the change immediately.
        try
        {
            if (_cat == null)
                Load();
            var entry = _cat?.GetEntry<string>(EntryId(b));
            if (entry != null)
            {
                entry.Value = Describe(b.Key, b.Mods);
                MelonPreferences.Save();
            }
        }
        catch { }
    }

    /// <summary>
    /// Modifiers always come in the order Ctrl, Shift, Alt, then the key. Ctrl|Alt with F2 gives
    /// "Ctrl+Alt+F2". KeyCode.None gives "(none)" whatever the mods. TryParse reads this format
    /// back.
    /// </summary>
    public static string Describe(KeyCode k, KeyMods m)
    {
        if (k == KeyCode.None)
            return "(none)";
        var parts = new List<string>();
        if ((m & KeyMods.Ctrl) != 0)
            parts.Add("Ctrl");
        if ((m & KeyMods.Shift) != 0)
            parts.Add("Shift");
        if ((m & KeyMods.Alt) != 0)
            parts.Add("Alt");
        parts.Add(Pretty(k));
        return string.Join("+", parts);
    }

    private static string Pretty(KeyCode k)
    {
        var n = k.ToString();
        // Only the six-character Alpha names are shortened, so "Alpha1" becomes "1" while
        // "Keypad1" keeps its enum name.
        if (n.StartsWith("Alpha") && n.Length == 6) // Alpha1 -> 1
            return n.Substring(5);
        return k switch { KeyCode.BackQuote => "`", KeyCode.Slash => "/", KeyCode.RightBracket => "]", KeyCode.LeftBracket => "[", KeyCode.Minus => "-", KeyCode.Equals => "=", KeyCode.Period => ".", KeyCode.Comma => ",", _ => n };
    }

    /// <summary>Parses "Ctrl+Shift+F2" (case-insensitive, any order). False if no main key found.</summary>
    public static bool TryParse(string text, out KeyCode key, out KeyMods mods)
    {
        // Outputs are reset first, so any false return leaves key None.
        key = KeyCode.None;
        mods = KeyMods.None;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // Empty pieces are skipped, so "Ctrl++F2" still parses. Modifier words may appear
        // anywhere, and a later main key replaces an earlier one: "A+B" yields B.
        foreach (var part0 in text.Split('+'))
        {
            var part = part0.Trim();
            if (part.Length == 0)
                continue;
            if (part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) || part.Equals("Control", StringComparison.OrdinalIgnoreCase))
                mods |= KeyMods.Ctrl;
            else if (part.Equals("Shift", StringComparison.OrdinalIgnoreCase))
                mods |= KeyMods.Shift;
            else if (part.Equals("Alt", StringComparison.OrdinalIgnoreCase))
                mods |= KeyMods.Alt;
            else
            {
                // This symbol table is the reverse of Pretty's, so Describe output round-trips.
                key = part switch { "`" => KeyCode.BackQuote, "/" => KeyCode.Slash, "]" => KeyCode.RightBracket, "[" => KeyCode.LeftBracket, "-" => KeyCode.Minus, "=" => KeyCode.Equals, "." => KeyCode.Period, "," => KeyCode.Comma, _ => KeyCode.None };
                if (key == KeyCode.None)
                {
                    // A single digit maps by offset from Alpha0: "7" gives Alpha0 + 7, which is
                    // Alpha7.
                    if (part.Length == 1 && char.IsDigit(part[0]))
                        key = KeyCode.Alpha0 + (part[0] - '0');
                    else if (part.Equals("(none)", StringComparison.OrdinalIgnoreCase))
                    {
                        // Returns at once with no key, ignoring any later pieces. Modifiers parsed
                        // before it stay in mods.
                        key = KeyCode.None;
                        return true;
                    }
                    else if (!Enum.TryParse(part, true, out key))
                        return false;
                }
            }
        }
        // Text made only of modifiers, such as "Ctrl+Shift", leaves key None and returns false.
        return key != KeyCode.None;
    }

    /// <summary>Human-readable places this bind clashes with (other mods' keybinds this session + other mods' known combos).</summary>
    public static List<string> ConflictsOf(Keybind b)
    {
        var result = new List<string>();
        // An unbound key clashes with nothing.
        if (b.Key == KeyCode.None)
            return result;
        // Another owner's bind clashes whenever key and mods match. A bind from the same owner
        // clashes only if its DevOnly flag is equal, so a mod's dev-only and normal binds may
        // share a combo.
        foreach (var o in All)
            if (o != b && o.Key == b.Key && o.Mods == b.Mods && (o.Owner != b.Owner || o.DevOnly == b.DevOnly))
                result.Add(o.Owner.Name + " (" + o.Label + ")");
        // Known combos claimed by other mods count unless the claim names the bind's own mod
        // (compared case-insensitively), or it needs a mod that is not installed.
        foreach (var c in Claims.KeyClaims)
            if (c.Key == b.Key && c.Mods == b.Mods && !string.Equals(c.Mod, b.Owner.Name, StringComparison.OrdinalIgnoreCase)
                && (c.OnlyWhenInstalled == null || Installed.Mod(c.OnlyWhenInstalled)))
                result.Add(c.Mod + " (" + c.What + ")");
        return result;
    }

    // ------------------------------------------------------------------ tick

    public static void Tick()
    {
        // While capturing, no bind fires on that beat.
        if (Capturing != null)
        {
            Capture();
            return;
        }
        for (var i = 0; i < All.Count; i++)
        {
            var b = All[i];
            // A hook is raised only if it has listeners and the bind reports Down.
            if (b.PressedHook.Count > 0 && b.Down)
                b.PressedHook.Raise();
        }
    }

    public static void StartCapture(Keybind b)
    {
        Capturing = b;
        // The 0.25 s delay keeps the press that started capture from being taken as the new key.
        _captureFrom = Time.unscaledTime + 0.25f; // skip the click on the "Change" button
    }

    private static void Capture()
    {
        if (Time.unscaledTime < _captureFrom)
            return;
        // The first pressed key in KeyCode enum order wins. Modifiers are not candidates, so Ctrl
        // alone never ends capture, while Ctrl+F2 captures F2 with Ctrl.
        foreach (var k in Candidates)
        {
            if (!KeyInput.RawDown(k))
                continue;
            var bind = Capturing;
            // Cleared before acting, so the next Tick goes back to firing binds whatever the
            // outcome.
            Capturing = null;
            // Esc leaves the bind unchanged, and Backspace or Delete clears it to None.
            if (k == KeyCode.Escape)
            {
                FrameApp.Refresh();
                return; // cancel
            }
            if (k == KeyCode.Backspace || k == KeyCode.Delete)
            {
                bind.Rebind(KeyCode.None, KeyMods.None);
                FrameApp.Refresh();
                return;
            }
            bind.Rebind(k, KeyInput.ModsHeld());
            // A clash is only logged; the new key is kept.
            var clash = bind.Conflicts;
            Core.Log?.Msg($"{bind.Owner.Name}: '{bind.Label}' is now {bind.Text}{(clash.Count > 0 ? " (also used by " + string.Join("; ", clash) + ")" : "")}.");
            FrameApp.Refresh();
            return;
        }
    }

    public static void DrawCapture()
    {
        if (Capturing == null)
            return;
        float sw = Screen.width, sh = Screen.height;
        // The 660x92 box is centred horizontally with its top at 42% of screen height. On
        // 1920x1080 its corner is at (630, 453.6).
        var box = new Rect(sw * 0.5f - 330, sh * 0.42f, 660, 92);
        // An empty label with the solid style paints the dark, 82%-opaque backdrop behind the
        // text.
        GUI.Label(box, "", Gui.Solid(new Color(0, 0, 0, 0.82f)));
        var s = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 20, wordWrap = true };
        s.normal.textColor = Color.white;
        GUI.Label(box, $"Press the new key for \"{Capturing.Label}\" ({Capturing.Owner.Name}).\nHold Ctrl, Shift or Alt with it for a combo. Esc cancels, Backspace clears.", s);
    }
}

/// <summary>Solid-color GUI styles, one cached per color.</summary>
internal static class Gui
{
    /// <summary>
    /// One style per exact Color value, so two colours that differ slightly get separate textures.
    /// </summary>
    private static readonly Dictionary<Color, GUIStyle> Styles = [];

    public static GUIStyle Solid(Color c)
    {
        // A cached style is reused only while its texture is still alive; Unity's null check fails
        // for a destroyed texture, which causes a rebuild.
        if (Styles.TryGetValue(c, out var s) && s != null && s.normal.background != null)
            return s;
        var t = new Texture2D(1, 1);
        t.SetPixel(0, 0, c);
        t.Apply();
        // Keeps Resources.UnloadUnusedAssets from freeing the 1x1 texture while the style is still
        // cached.
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        s = new GUIStyle();
        s.normal.background = t;
        Styles[c] = s;
        return s;
    }
}

// ---------------------------------------------------------------- keyboard input

/// <summary>
/// Keyboard/mouse reading that doesn't go through UnityEngine.Input: any build where that legacy input
/// manager is disabled (new "Input System only" builds) throws on the very first poll, which used to
/// kill the bootstrap update loop halfway through startup. Legacy is tried on a throwaway read; if it is
/// gone we use the new InputSystem for good and never call an Input property every frame again.
/// </summary>
internal static class KeyInput
{
    /// <summary>
    /// Set by the first exception from any legacy Input call and never reset, so every method
    /// afterwards goes straight to the InputSystem.
    /// </summary>
    private static bool _legacyBroken;

    /// <summary>Typing in a text box? Then single-key shortcuts shouldn't fire.</summary>
    public static bool Quiet
    {
        get
        {
            // Capture mode counts as typing, so shortcuts stay silent while a new key is being
            // chosen.
            if (Keys.Capturing != null)
                return true;
            // Each check has its own try, so a failing game API does not stop the EventSystem
            // check.
            try
            {
                if (GameInput.IsTyping)
                    return true;
            }
            catch { }
            try
            {
                var es = EventSystem.current;
                var go = es != null ? es.currentSelectedGameObject : null;
                if (go != null && (go.GetComponent<InputField>() != null || go.GetComponent<TMP_InputField>() != null))
                    return true;
            }
            catch { }
            return false;
        }
    }

    /// <summary>Modifier keys currently held.</summary>
    public static KeyMods ModsHeld()
    {
        var m = KeyMods.None;
        // Either the left or the right key of a pair sets the flag.
        if (RawHeld(KeyCode.LeftControl) || RawHeld(KeyCode.RightControl)) m |= KeyMods.Ctrl;
        if (RawHeld(KeyCode.LeftShift) || RawHeld(KeyCode.RightShift)) m |= KeyMods.Shift;
        if (RawHeld(KeyCode.LeftAlt) || RawHeld(KeyCode.RightAlt)) m |= KeyMods.Alt;
        return m;
    }

    /// <summary>Rising edge for the keys VelvoTo itself uses (the declared-keybind system is separate).</summary>
    public static bool Down(KeyCode k) => RawDown(k);

    /// <summary>Level for the keys VelvoTo itself uses.</summary>
    public static bool Held(KeyCode k) => RawHeld(k);

    /// <summary>Falling edge.</summary>
    public static bool Up(KeyCode k)
    {
        if (!_legacyBroken)
        {
            // A throw here switches every method to the fallback for good, and this call then
            // reads the fallback too.
            try { return Input.GetKeyUp(k); }
            catch { _legacyBroken = true; }
        }
        var c = Control(k);
        return c != null && c.wasReleasedThisFrame;
    }

    public static bool RawDown(KeyCode k)
    {
        if (!_legacyBroken)
        {
            try { return Input.GetKeyDown(k); }
            catch { _legacyBroken = true; }
        }
        var c = Control(k);
        return c != null && c.wasPressedThisFrame;
    }

    public static bool RawHeld(KeyCode k)
    {
        if (!_legacyBroken)
        {
            try { return Input.GetKey(k); }
            catch { _legacyBroken = true; }
        }
        var c = Control(k);
        return c != null && c.isPressed;
    }

    public static bool MouseDown(int button)
    {
        if (!_legacyBroken)
        {
            try { return Input.GetMouseButtonDown(button); }
            catch { _legacyBroken = true; }
        }
        // 0 = left, anything else = right.
        try
        {
            var m = Mouse.current;
            return m != null && (button == 0 ? m.leftButton.wasPressedThisFrame : m.rightButton.wasPressedThisFrame);
        }
        catch { return false; }
    }

    /// <summary>Wheel scroll this frame, same sign as Input.mouseScrollDelta.y.</summary>
    public static float Scroll()
    {
        if (!_legacyBroken)
        {
            try { return Input.mouseScrollDelta.y; }
            catch { _legacyBroken = true; }
        }
        try
        {
            var m = Mouse.current;
            // Divides the raw wheel value by 120. A reading of 120 gives 1, and -240 gives -2.
            return m == null ? 0f : m.scroll.ReadValue().y / 120f;
        }
        catch { return 0f; }
    }

    /// <summary>
    /// Turns KeyCode names into InputSystem Key names. Alpha3 becomes Digit3, Return becomes Enter,
    /// Keypad5 becomes Numpad5, BackQuote becomes Backquote, and LeftControl becomes LeftCtrl. Any
    /// other name must match a Key name case-insensitively; otherwise null is returned, and callers
    /// treat that as not pressed.
    /// </summary>
    private static KeyControl Control(KeyCode key)
    {
        try
        {
            var kb = Keyboard.current;
            if (kb == null)
                return null;
            var name = key.ToString();
            if (name.StartsWith("Alpha"))
                name = "Digit" + name.Substring(5);
            else if (name == "Return")
                name = "Enter";
            else if (name == "KeypadEnter")
                name = "NumpadEnter";
            else if (name.StartsWith("Keypad"))
                name = "Numpad" + name.Substring(6);
            else if (name == "BackQuote")
                name = "Backquote";
            else if (name.EndsWith("Control"))
                name = name.Substring(0, name.Length - 7) + "Ctrl";
            return Enum.TryParse(name, true, out Key ik) ? kb[ik] : null;
        }
        catch { return null; }
    }
}

// ------------------------------------------------------------------- players

/// <summary>Stable player ids (PlayerCode: the in-game player code, deterministic on every client including guests).</summary>
internal static class Players
{
    /// <summary>
    /// Uses PlayerCode when it is non-empty. Failing that, the local player is "local", and anyone
    /// else gets null.
    /// </summary>
    public static string Id(Player p)
    {
        if (p == null)
            return null;
        try
        {
            var c = p.PlayerCode;
            if (!string.IsNullOrEmpty(c))
                return c;
        }
        catch { }
        try
        {
            if (p.IsLocalPlayer)
                return "local";
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Ids are unique and keep list order. If nothing resolves, only the local player's id is
    /// tried, so the result can be empty.
    /// </summary>
    public static List<string> AllIds()
    {
        var ids = new List<string>();
        try
        {
            var list = Player.PlayerList;
            for (var i = 0; list != null && i < list.Count; i++)
            {
                var id = Id(list[i]);
                if (id != null && !ids.Contains(id))
                    ids.Add(id);
            }
        }
        catch { }
        if (ids.Count == 0)
        {
            var local = Id(Player.Local);
            if (local != null)
                ids.Add(local);
        }
        return ids;
    }
}

// ------------------------------------------------------------- save lifecycle

/// <summary>
/// Derives the stable events from the game's own objects so they still fire when observers drift:
/// load/exit, plus minute/hour/day/night by polling the game's TimeManager. First observation after
/// entering a save never raises a time event.
/// </summary>
internal static class Lifecycle
{
    /// <summary>
    /// Holds the last scene name passed to Scene. Tick compares it with "Main" and "Menu".
    /// </summary>
    internal static string SceneName = "";
    internal static bool InSave;
    internal static bool Loading;
    /// <summary>
    /// Null for guests and outside a save. OnSaveStart prefers the LoadManager path when it has
    /// one.
    /// </summary>
    internal static string Folder;
    internal static string OrgName;
    internal static int Slot;
    /// <summary>
    /// -1 means not yet observed; PollTime uses that to suppress the first event for each value.
    /// </summary>
    internal static int LastTime = -1, LastDay = -1, LastHour = -1;
    internal static bool LastNight;

    /// <summary>
    /// The SaveManager the listeners are attached to. A new instance gets hooked again.
    /// </summary>
    private static SaveManager _hookedSaves;
    /// <summary>
    /// 0 means no entry is pending. Otherwise it is the unscaled time at which Tick may call Enter.
    /// </summary>
    private static float _loadedAt;
    /// <summary>
    /// Makes MainMenuHook fire once per menu visit if Scene was not called for it; Exit re-arms it.
    /// </summary>
    private static bool _menuRaised;

    public static NetRole Role()
    {
        try
        {
            var server = InstanceFinder.IsServer;
            var client = InstanceFinder.IsClient;
            // Neither server nor client means offline, which counts as single player while in a save.
            if (!server && !client)
                return InSave ? NetRole.SinglePlayer : NetRole.None;
            // Examples: server and client with one player gives SinglePlayer, two players gives
            // Host, client only gives Guest. If the player list fails, the count is 0, which means
            // SinglePlayer.
            if (client && !server)
                return NetRole.Guest;
            int count = 0;
            try { count = Player.PlayerList?.Count ?? 0; } catch { }
            // Host only when another player is connected. A lone server is single player.
            return count > 1 ? NetRole.Host : NetRole.SinglePlayer;
        }
        catch { return InSave ? NetRole.SinglePlayer : NetRole.None; }
    }

    public static void Scene(string name)
    {
        var was = SceneName;
        SceneName = name ?? "";
        // Leaving Main for any other scene ends the save. Entering Menu raises the hook on every
        // call.
        if (was == "Main" && SceneName != "Main")
            Exit();
        if (SceneName == "Menu")
        {
            _menuRaised = true;
            Events.MainMenuHook.Raise();
        }
    }

    /// <summary>UpdateLoop.Update beat: detect load/exit transitions, fire minute/hour/day/night.</summary>
    public static void Tick()
    {
        // Hooking comes first, so a save that starts on this beat is still caught.
        HookSaves();

        LoadManager lm = null;
        try
        {
            if (Singleton<LoadManager>.InstanceExists)
                lm = Singleton<LoadManager>.Instance;
        }
        catch { }
        bool loading = false, loaded = false;
        try
        {
            if (lm != null)
            {
                loading = lm.IsLoading;
                loaded = lm.IsGameLoaded;
            }
        }
        catch { }

        // SaveLoadingHook fires once per load and never while already in a save.
        if (loading && !Loading && !InSave)
        {
            Loading = true;
            Events.SaveLoadingHook.Raise();
        }

        if (!InSave && loaded && SceneName == "Main" && Player.Local != null)
        {
            // Entry is delayed. If the conditions first hold at t=10.0, _loadedAt becomes 11.5,
            // and Enter runs on the first beat at or after 11.5.
            if (_loadedAt <= 0)
                _loadedAt = Time.unscaledTime + 1.5f; // give mods a moment before raising
            else if (Time.unscaledTime >= _loadedAt)
                Enter(lm);
        }

        // Exits as soon as LoadManager stops reporting a loaded game or the scene leaves Main.
        if (InSave && (!loaded || SceneName != "Main"))
            Exit();

        if (!_menuRaised && SceneName == "Menu")
        {
            _menuRaised = true;
            Events.MainMenuHook.Raise();
        }

        if (InSave)
            PollTime();
    }

    private static void Enter(LoadManager lm)
    {
        // Fields are reset before reading, so a failed read leaves null or 0 rather than values
        // from the previous save.
        InSave = true;
        Loading = false;
        _loadedAt = 0;
        Folder = null;
        OrgName = null;
        Slot = 0;
        try { Folder = lm.LoadedGameFolderPath; } catch { }
        try
        {
            var info = lm.ActiveSaveInfo;
            if (info != null)
            {
                Slot = info.SaveSlotNumber;
                OrgName = info.OrganisationName;
            }
        }
        catch { }
        // A joining client reads no disk data; the host keeps the mod data.
        if (Role() == NetRole.Guest)
            Folder = null;
        // Priming with -1 and then polling records the current clock without raising events for
        // it.
        LastTime = LastDay = LastHour = -1;
        PollTime(); // prime the observers so the first real beat can't be 'first'
        // Data is loaded before SaveLoadedHook, so handlers of that hook run after LoadAll.
        Store.LoadAll(Folder);
        Core.Log?.Msg(Folder != null
            ? $"Save loaded (slot {Slot}, {OrgName}); mod data read from its VelvoTo folder."
            : "Joined a co-op game: the host keeps the mod data.");
        Events.SaveLoadedHook.Raise();
        Report.Schedule();
    }

    private static void Exit()
    {
        // Does nothing unless in a save or a load. An aborted load raises no exit event but still
        // unloads the Store.
        if (!InSave && !Loading)
            return;
        var was = InSave;
        InSave = false;
        Loading = false;
        _loadedAt = 0;
        if (was)
            Events.SaveExitedHook.Raise();
        Store.Unload();
        Folder = null;
        LastTime = LastDay = LastHour = -1;
        _menuRaised = false; // the game is leaving; Main Menu will happen again
    }

    /// <summary>Before Application.Quit: leave the save cleanly, then raise Quitting.</summary>
    public static void Quit()
    {
        // Leaving the save first means exit handlers run before Quitting.
        if (InSave)
            Exit();
        Events.QuittingHook.Raise();
    }

    private static void PollTime()
    {
        TimeManager tm = null;
        try
        {
            if (NetworkSingleton<TimeManager>.InstanceExists)
                tm = NetworkSingleton<TimeManager>.Instance;
        }
        catch { }
        if (tm == null)
            return;
        int time, day;
        bool night;
        try
        {
            time = tm.CurrentTime;
            day = tm.ElapsedDays;
            night = tm.IsNight;
        }
        catch { return; }
        // This flag depends on LastTime only. Night or morning is silent on the first poll, and
        // LastNight is quietly synced.
        bool first = LastTime < 0;
        if (time != LastTime)
        {
            LastTime = time;
            // Fires on any change, jumps included. A skip from 2350 to 700 raises one minute event
            // with 700 and one hour event.
            if (!first)
                Events.MinuteHook.Raise(time);
            // Treats CurrentTime as hours times 100 plus minutes, so 1430 gives hour 14. The hour
            // is checked only when the time changes.
            var hour = time / 100;
            if (hour != LastHour)
            {
                bool fh = LastHour < 0;
                LastHour = hour;
                if (!fh)
                    Events.HourHook.Raise(hour);
            }
        }
        // The day is tracked with its own -1 sentinel, independently of the time.
        if (day != LastDay)
        {
            bool fd = LastDay < 0;
            LastDay = day;
            if (!fd)
                Events.DayHook.Raise(day);
        }
        if (night != LastNight)
        {
            bool fn = first;
            LastNight = night;
            if (!fn)
            {
                if (night)
                    Events.NightHook.Raise();
                else
                    Events.MorningHook.Raise();
            }
        }
    }

    // ------------------------------------------------------------------ saving

    private static void HookSaves()
    {
        SaveManager sm = null;
        try
        {
            if (Singleton<SaveManager>.InstanceExists)
                sm = Singleton<SaveManager>.Instance;
        }
        catch { }
        // When there is no new manager to hook, a save already in progress is approved on every
        // beat while IsSaving holds.
        if (sm == null || sm == _hookedSaves)
        {
            // A save can outrun our first matching beat: then approve it on arrival.
            if (sm != null && sm.IsSaving)
                Store.Approve(sm);
            return;
        }
        try
        {
            sm.onSaveStart.AddListener((Action)OnSaveStart);
            sm.onSaveComplete.AddListener((Action)OnSaveComplete);
            _hookedSaves = sm;
        }
        catch (Exception ex)
        {
            Core.Log?.Warning("Couldn't listen for saves (" + ex.Message + "); mod data won't be written.");
            // Recording the instance even on failure stops a retry and a repeated warning on every
            // beat.
            _hookedSaves = sm;
        }
    }

    // Bridge code: one bad observer must never cost us the other.
    private static void OnSaveStart() => Guard.Self("save start", () =>
    {
        // Only a host inside a save writes mod data.
        if (!InSave || !Session.IsHost)
            return;
        var folder = Folder;
        try
        {
            var lm = Singleton<LoadManager>.Instance;
            if (lm != null && !string.IsNullOrEmpty(lm.LoadedGameFolderPath))
                folder = lm.LoadedGameFolderPath;
        }
        catch { }
        // SavingHook runs before WriteAll, so handlers can update their data first.
        Events.SavingHook.Raise();
        try { Store.Approve(Singleton<SaveManager>.Instance); } catch { }
        Store.WriteAll(folder);
    });

    private static void OnSaveComplete() => Guard.Self("save complete", () =>
    {
        // SavedHook fires only while in a save.
        if (InSave)
            Events.SavedHook.Raise();
    });
}
