/*
 * Builds simple visuals: cached materials keyed by their parameters, primitive parts placed under
 * a parent, and embedded models. It also holds internal code that probes other loaded mods by
 * reflection. Compat.Scan walks MelonLoader's registered mods and the loaded assemblies to set
 * detection flags and capture another mod's API type in Fyb. ClaimsData.RefreshLive, DevKeys and
 * UseKey read from that type, so they see it only after Scan has run, and otherwise fall back.
 * RefreshLive and AnyListed throttle their work with timestamps on Unity's unscaled clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace VelvoTo
{
    /// <summary>
    /// Material's cache key joins the RGBA hex, metallic and smoothness to two decimals, and the
    /// emission hex or "-". Red with the defaults gives "FF0000FF_0.00_0.30_-", and values that
    /// round alike share one material.
    /// </summary>
    public static class Visuals
    {
        /// <summary>A plain material in a colour. Cached, so asking twice costs nothing.</summary>
        public static Material Material(Color color, float metallic = 0f, float smoothness = 0.3f, Color? emission = null)
            => Internal.Mats.Lit(ColorUtility.ToHtmlStringRGBA(color) + "_" + metallic.ToString("0.00") + "_" + smoothness.ToString("0.00") + "_" + (emission.HasValue ? ColorUtility.ToHtmlStringRGBA(emission.Value) : "-"), color, metallic, smoothness, emission);

        /// <summary>One solid box or sphere or whatever: position and rotation relative to the parent, like every other game object.</summary>
        public static GameObject Part(Transform parent, PrimitiveType type, Vector3 position, Vector3 scale, Material material, Vector3? euler = null, bool collider = false, string name = null)
        {
            var g = GameObject.CreatePrimitive(type);
            if (!string.IsNullOrEmpty(name)) g.name = name;
            // CreatePrimitive adds a collider, which is destroyed here unless collider is true;
            // Unity defers that Destroy to the end of the frame.
            if (!collider) { var c = g.GetComponent<Collider>(); if (c != null) UnityEngine.Object.Destroy(c); }
            // worldPositionStays is false, so the position, scale and rotation set next are all
            // local to parent.
            g.transform.SetParent(parent, false);
            g.transform.localPosition = position;
            g.transform.localScale = scale;
            if (euler.HasValue) g.transform.localEulerAngles = euler.Value;
            var r = g.GetComponent<Renderer>();
            // sharedMaterial keeps the cached material shared rather than copied per object; a
            // null material leaves the primitive's default.
            if (r != null && material != null) r.sharedMaterial = material;
            return g;
        }

        /// <summary>An empty object to build a model under.</summary>
        public static GameObject Root(string name) => new GameObject(name ?? "Model");

        /// <summary>A model shipped in your assembly.</summary>
        public static GameObject LoadGlb(Mod mod, string resource)
            => Internal.Guard.Get(mod, "loading " + resource, () => Internal.Glb.LoadEmbedded(mod.Assembly, resource));
    }
}

namespace VelvoTo.Internal
{
    internal static class ClaimsData
    {
        internal static readonly List<Claim> Places = new List<Claim>();
        internal static readonly List<Claim> Live = new List<Claim>();
        /// <summary>
        /// Starts at -100, so the first RefreshLive call always runs.
        /// </summary>
        private static float _liveAt = -100f;
        internal static bool Seeded;

        /// <summary>Pulls in what is reserving ground right now. Once every five seconds at most.</summary>
        public static void RefreshLive()
        {
            if (UnityEngine.Time.unscaledTime - _liveAt < 5f) return;
            _liveAt = UnityEngine.Time.unscaledTime;
            // Cleared before reading, so any failure below leaves Live empty until the next
            // allowed refresh.
            Live.Clear();
            try
            {
                var field = Compat.Fyb?.GetField("Reserved", System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                if (field?.GetValue(null) is System.Collections.IDictionary all)
                {
                    foreach (System.Collections.DictionaryEntry entry in all)
                    {
                        var v = entry.Value;
                        var type = v?.GetType();
                        if (type == null) continue;
                        // Each value is read by its Item1 and Item2 fields as centre and radius. A
                        // value of another shape throws, which ends the loop silently and keeps
                        // the claims added so far.
                        var centre = (UnityEngine.Vector3)type.GetField("Item1").GetValue(v);
                        var radius = (float)type.GetField("Item2").GetValue(v);
                        Live.Add(new Claim { Mod = "Fortify Your Base (reserved ground)", Kind = "place", What = entry.Key as string, Centre = centre, Radius = radius });
                    }
                }
            }
            catch { }
        }
    }

    internal static class Compat
    {
        internal static bool Scanned, S1Api, ModSettings;
        internal static List<string> EldeLioMods = new List<string>();
        internal static System.Type Fyb;
        private static System.Reflection.PropertyInfo _fybDev, _fybUse;

        public static void Scan()
        {
            // The author list is replaced on each scan, but the boolean flags are only ever set to
            // true.
            Scanned = true;
            EldeLioMods = new List<string>();
            foreach (var m in MelonBase.RegisteredMelons)
            {
                if (m?.Info == null) continue;
                var name = m.Info.Name ?? "";
                var asm = "";
                try { asm = m.MelonAssembly.Assembly.GetName().Name ?? ""; } catch { }
                if (name.IndexOf("S1API", StringComparison.OrdinalIgnoreCase) >= 0 || asm.StartsWith("S1API", StringComparison.OrdinalIgnoreCase)) S1Api = true;
                if (name == "Mod Settings") ModSettings = true;
                if ((m.Info.Author ?? "").IndexOf("EldeLio", StringComparison.OrdinalIgnoreCase) >= 0 && name != "VelvoTo")
                    EldeLioMods.Add(name);
            }
            // If no registered mod matched, any loaded assembly whose name has the prefix also
            // sets the flag.
            if (!S1Api)
                S1Api = System.AppDomain.CurrentDomain.GetAssemblies().Any(a => (a.GetName().Name ?? "").StartsWith("S1API", StringComparison.OrdinalIgnoreCase));

            try
            {
                // If several assemblies share that name, the last one wins, since each match
                // overwrites Fyb and both properties.
                foreach (var a in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a.GetName().Name != "HoldTheFort") continue;
                    Fyb = a.GetType("HoldTheFort.FortifyApi");
                    _fybDev = Fyb?.GetProperty("DevKeys", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    _fybUse = Fyb?.GetProperty("UseKey", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                }
            }
            catch { }

            Core.Log?.Msg($"Found {EldeLioMods.Count} EldeLio mod(s){(S1Api ? ", S1API" : "")}{(Fyb != null ? ", Fortify Your Base" : "")}{(ModSettings ? ", Mod Settings" : "")}. VelvoTo works alongside all of them.");
        }

        public static bool DevKeys
        {
            get
            {
                // The other mod's static value wins when present. If it can't be read, this mod's
                // own config entry decides, and false if that also fails.
                if (_fybDev != null) try { return (bool)_fybDev.GetValue(null); } catch { }
                try { return Core.OwnDevKeys?.Value == true; } catch { return false; }
            }
        }

        public static KeyCode UseKey
        {
            get
            {
                if (_fybUse != null) try { return (KeyCode)_fybUse.GetValue(null); } catch { }
                return KeyCode.E;
            }
        }

        private static float _anyListedCheckedAt = -100f;
        private static bool _anyListed;
        public static bool AnyListed
        {
            get
            {
                // Recomputed at most every ten seconds, and the -100 start makes the first read
                // compute.
                if (UnityEngine.Time.unscaledTime - _anyListedCheckedAt < 10f) return _anyListed;
                _anyListedCheckedAt = UnityEngine.Time.unscaledTime;
                // True when any method patched through Harmony lists this owner id among its patch
                // owners.
                try { _anyListed = HarmonyLib.Harmony.GetAllPatchedMethods().Any(m => HarmonyLib.Harmony.GetPatchInfo(m)?.Owners.Contains("EldeLio.AnyListed") == true); }
                catch { _anyListed = false; }
                return _anyListed;
            }
        }
    }
}
