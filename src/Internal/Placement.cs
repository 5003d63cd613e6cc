using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace VelvoTo.Internal;

/// <summary>
/// Things that are placed in the world rather than dropped, and kept with
/// the save like everything else a mod adds: the host aims at a floor or a
/// wall and clicks, the item is stored in the save and comes back on load,
/// and looking at one and holding the use key picks it up.
///
/// Only the host can place or pick up items; a guest sees the name of what
/// they are looking at.
/// </summary>
internal static class Placement
{
    /// <summary>
    /// Null until Hook runs; every use of _data with ! relies on Hook having run first.
    /// </summary>
    private static SaveData<PlacedSave>? _data;
    private static readonly List<PlacedItem> Live = new();
    /// <summary>
    /// Keyed by collider instance id, so aiming at any collider of a placed item finds the item.
    /// </summary>
    private static readonly Dictionary<int, PlacedItem> ByCollider = new();

    // What the cursor is showing this frame, for the hint text.
    internal static string? Hint;

    private static GameObject? _ghost;
    private static Item? _ghostItem;
    private static float _yaw;
    private static float _holdUse;

    // Where the ghost's origin ends up and how it ends up turned, filled in
    // by the aiming, so the click spawns it exactly where it was shown.
    private static Vector3 _ghostPos;
    private static Quaternion _ghostRot;
    private static bool _ghostOk;

    // Hooked up once VelvoTo's own mod entry exists; before that there is
    // nowhere to keep the data.
    private static bool _hooked;
    private static void Hook()
    {
        if (_hooked) return;
        _hooked = true;

        _data = Core.SelfMod!.SaveData<PlacedSave>("placed-items", 1);
        Events.SaveLoadedHook.Add(SpawnAll);
        Events.SaveExitedHook.Add(Clear);
    }

    /// <summary>What is placed of one item, in this save, right now.</summary>
    public static IReadOnlyList<PlacedItem> Of(Item i) => Live.Where(p => p.Item == i).ToList();

    private static void SpawnAll()
    {
        // Clears first, so a second load in one session does not leave the first load's objects
        // behind.
        Clear();
        // Walks a copy, so the record list can change during the loop without breaking it.
        foreach (var r in _data!.Value.Items.ToArray())
        {
            var item = Items.Get(r.Id);
            // Records whose item is missing or unregistered stay in the save but are not spawned.
            if (item != null && item.Registered) Spawn(item, r);
        }
    }

    private static void Clear()
    {
        foreach (var p in Live) if (p.GameObject != null) UnityEngine.Object.Destroy(p.GameObject);
        Live.Clear();
        ByCollider.Clear();
        DropGhost();
    }

    private static PlacedItem Spawn(Item item, PlacedRecord r)
    {
        var go = Models.Make(item, null)!;
        go.name = "VelvoTo_" + item.Id + "_" + r.Uid;
        go.SetActive(true);

        // Anything placed has to be something it can be picked up by and
        // walked into. A model may have no collider at all, so a box
        // collider is put on when none was, shaped to the model's bounds,
        // which is also the part that gets aimed at.
        if (go.GetComponentInChildren<Collider>() == null && Models.Bounds(go, out var b))
        {
            var bc = go.AddComponent<BoxCollider>();
            // The bounds are in world space and a BoxCollider is in local space, so both the
            // centre and the size are converted.
            bc.center = go.transform.InverseTransformPoint(b.center);
            var s = go.transform.lossyScale;
            // Divides by the world scale: bounds 2 wide on a model scaled 0.5 give a local size of
            // 4. The 1e-4 floor keeps a zero-scaled axis from dividing by zero.
            bc.size = new Vector3(b.size.x / Mathf.Max(1e-4f, s.x), b.size.y / Mathf.Max(1e-4f, s.y), b.size.z / Mathf.Max(1e-4f, s.z));
        }
        // Put in place only now: the bounds of a turned model are a world box around it, not the
        // model's own shape, so the collider is shaped before the model is turned.
        go.transform.SetPositionAndRotation(new Vector3(r.X, r.Y, r.Z), Quaternion.Euler(r.Pitch, r.Yaw, r.Roll));

        var p = new PlacedItem(item, r, go);
        Live.Add(p);
        // Includes inactive children, so every collider the object has, now or later, leads back
        // to this item.
        foreach (var c in go.GetComponentsInChildren<Collider>(true)) ByCollider[c.GetInstanceID()] = p;
        item.PlacedHook.Raise(p);
        return p;
    }

    /// <summary>
    /// Takes a placed item away, and if asked, gives it back to the player
    /// first; fails when there is no room for it.
    /// </summary>
    internal static bool Remove(PlacedItem p, bool give)
    {
        if (p == null || !Live.Contains(p)) return false;
        // Gives the item back before anything is removed, so a full inventory leaves the item
        // placed and saved.
        if (give && !Items.Give(p.Item.Id, 1)) return false;
        Live.Remove(p);
        _data!.Value.Items.Remove(p.Rec);
        // Keys are copied to a list first, because a dictionary cannot be changed while it is
        // enumerated.
        foreach (var k in ByCollider.Where(kv => kv.Value == p).Select(kv => kv.Key).ToList()) ByCollider.Remove(k);
        // Raised before Destroy, so handlers still see the GameObject.
        p.Item.PickedHook.Raise(p);
        if (p.GameObject != null) UnityEngine.Object.Destroy(p.GameObject);
        return true;
    }

    // --- reading the player ---

    /// <summary>True while the player is playing: nothing open, holding the mouse.</summary>
    internal static bool FreeToAct()
    {
        if (!Session.InSave) return false;
        if (Cursor.lockState != CursorLockMode.Locked) return false;
        if (KeyInput.Quiet) return false;
        // A failing phone lookup counts as a closed phone.
        try { if (PlayerSingleton<Il2CppScheduleOne.UI.Phone.Phone>.InstanceExists && PlayerSingleton<Il2CppScheduleOne.UI.Phone.Phone>.Instance.IsOpen) return false; }
        catch { }
        return true;
    }

    private static Camera? Cam()
    {
        try { return PlayerSingleton<PlayerCamera>.Instance?.Camera ?? Camera.main; }
        catch { return Camera.main; }
    }

    private static bool Aim(float range, out RaycastHit hit)
    {
        hit = default;
        var cam = Cam();
        if (cam == null) return false;
        // Hits are collected first: the player's own body and the ghost
        // both have colliders in the way of the aim, so they are skipped
        // and the closest of the rest is kept.
        var hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward, range, ~0, QueryTriggerInteraction.Ignore);
        if (hits == null || hits.Length == 0) return false;

        Transform? self = null;
        try { self = Player.Local?.transform; } catch { }

        var best = float.MaxValue;
        var found = false;
        foreach (var h in hits)
        {
            if (h.collider == null) continue;
            if (self != null && h.collider.transform.IsChildOf(self)) continue;
            if (_ghost != null && h.collider.transform.IsChildOf(_ghost.transform)) continue;
            if (h.distance < best)
            {
                best = h.distance;
                hit = h;
                found = true;
            }
        }
        return found;
    }

    // --- per frame ---

    public static void Tick()
    {
        Hint = null;
        // The hint is reset every frame, so it is only shown while something sets it again.
        if (!_hooked)
        {
            if (Core.SelfMod == null) return;
            Hook();
        }
        if (!Session.InSave) { DropGhost(); return; }

        var item = Items.Get(Items.HeldId());
        // Anything other than a placeable item held while free to act removes the ghost.
        if (item == null || !item.Placeable || !FreeToAct()) DropGhost();

        if (item != null && item.Placeable && FreeToAct())
        {
            Ghost(item);
        }
        else
        {
            PickupCheck();
        }
    }

    private static void Ghost(Item item)
    {
        // A different item means a new ghost and a yaw back at zero.
        if (!ReferenceEquals(_ghostItem, item))
        {
            DropGhost();
            _ghostItem = item;
            _yaw = 0;
        }
        if (_ghost == null)
        {
            _ghost = Models.Make(item, null)!;
            _ghost.name = "VelvoTo_Ghost";
            // No collider of its own, or it would be there to be hit by the
            // very aim that is deciding where it goes.
            foreach (var c in _ghost.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            _ghost.SetActive(true);
        }

        // The scroll wheel turns it 15 a notch, and the R key does the same.
        var scroll = KeyInput.Scroll();
        // Only the sign counts, so any amount of scroll in one frame is one 15-degree step.
        if (Mathf.Abs(scroll) > 0.01f) _yaw += Mathf.Sign(scroll) * 15f;
        if (KeyInput.RawDown(KeyCode.R)) _yaw += 15f;

        _ghostOk = false;
        if (Aim(5f, out var hit))
        {
            // A wall is any hit whose normal is more than 60 degrees from straight up or down.
            // Anything else counts as floor.
            bool surface = Mathf.Abs(Vector3.Dot(hit.normal, Vector3.up)) < 0.5f;
            if (!surface || item.OnWalls)
            {
                // On a wall, the item faces out along the normal and _yaw turns it about that
                // axis. On the floor, it faces back toward the camera, plus _yaw.
                _ghostRot = surface
                    ? Quaternion.LookRotation(hit.normal, Vector3.up) * Quaternion.Euler(0, 0, _yaw)
                    : Quaternion.Euler(0, CamYaw() + 180f + _yaw, 0);
                _ghost.transform.SetPositionAndRotation(hit.point, _ghostRot);

                // Rest it on the surface: the bottom of it on the floor, or
                // the face of it up against the wall.
                if (Models.Bounds(_ghost, out var b))
                {
                    // Lifts it by the gap between the hit and the bounds' bottom: a hit at y 0 and
                    // a bottom at -0.3 moves it up 0.3.
                    if (!surface) _ghost.transform.position += Vector3.up * (hit.point.y - b.min.y);
                    else
                    {
                        // How far the back face sits past the hit along the normal. With the
                        // centre 0.1 out and a half-depth of 0.25 this is -0.15, so the ghost
                        // moves 0.15 out of the wall.
                        float into = Vector3.Dot(b.center - hit.point, hit.normal)
                                     - Vector3.Dot(b.extents, new Vector3(Mathf.Abs(hit.normal.x), Mathf.Abs(hit.normal.y), Mathf.Abs(hit.normal.z)));
                        _ghost.transform.position -= hit.normal * into;
                    }
                }
                _ghostPos = _ghost.transform.position;
                _ghostOk = true;
            }
        }
        // Hidden on any frame the aim gives no usable spot, and a click does nothing then.
        _ghost.SetActive(_ghostOk);

        if (!Session.IsHost)
        {
            // Placed items are kept in the host's save only.
            Hint = "Only the host can place items in co-op (for now).";
            return;
        }

        Hint = _ghostOk
            ? "Left click: place " + item.Name + "    R / mouse wheel: turn"
            : (item.OnWalls ? "Aim at the floor or a wall nearby" : "Aim at the floor nearby");

        if (_ghostOk && KeyInput.MouseDown(0)) Place(item);
    }

    private static float CamYaw()
    {
        var cam = Cam();
        return cam != null ? cam.transform.eulerAngles.y : 0f;
    }

    private static void Place(Item item)
    {
        // The item is taken from the player first; if that fails, nothing is placed or saved.
        if (!Items.Take(item.Id, 1)) return;

        var rot = _ghostRot.eulerAngles;
        var r = new PlacedRecord
        {
            Uid = Guid.NewGuid().ToString("N")[..12],
            Id = item.Id,
            X = _ghostPos.x, Y = _ghostPos.y, Z = _ghostPos.z,
            Yaw = rot.y, Pitch = rot.x, Roll = rot.z
        };
        // The record is saved before spawning, so if spawning fails the item is still kept and
        // comes back on the next load.
        _data!.Value.Items.Add(r);
        Guard.Run(item.Mod, "placing " + item.Id, () => Spawn(item, r));
    }

    private static void DropGhost()
    {
        if (_ghost != null) UnityEngine.Object.Destroy(_ghost);
        _ghost = null;
        _ghostItem = null;
    }

    // --- picking up ---

    private static void PickupCheck()
    {
        // Aiming away, releasing the key or losing focus restarts the hold.
        if (Live.Count == 0 || !FreeToAct()) { _holdUse = 0; return; }
        if (!Aim(4f, out var hit) || !ByCollider.TryGetValue(hit.collider.GetInstanceID(), out var p))
        {
            _holdUse = 0;
            return;
        }
        var key = Frame.UseKey;
        // Only the host can pick items up; a guest just sees the name.
        if (!Session.IsHost) { Hint = p.Item.Name; return; }

        Hint = $"Hold {key} to pick up {p.Item.Name}";
        if (KeyInput.Held(key))
        {
            _holdUse += Time.deltaTime;
            // Picks up after 0.7 seconds of holding. The timer is reset before Remove, so a failed
            // pickup needs a fresh hold.
            if (_holdUse > 0.7f)
            {
                _holdUse = 0;
                if (!Remove(p, true)) Phone.Notify(Core.SelfMod!, "No room", "Make room in your pockets to pick up the " + p.Item.Name + ".", null);
            }
        }
        else _holdUse = 0;
    }

    /// <summary>A line about what the cursor is on, drawn near the bottom of the screen.</summary>
    public static void DrawHint()
    {
        if (string.IsNullOrEmpty(Hint)) return;
        float w = Screen.width, h = Screen.height;
        // A 720 by 32 box, centred across the screen and 70% of the way down.
        var r = new Rect(w * 0.5f - 360, h * 0.70f, 720, 32);
        GUI.Label(r, "", Gui.Solid(new Color(0, 0, 0, 0.55f)));
        var s = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 17 };
        s.normal.textColor = Color.white;
        GUI.Label(r, Hint, s);
    }
}
