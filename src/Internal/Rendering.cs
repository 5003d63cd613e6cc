/*
 * Makes cached lit materials and item icon sprites. Icons come from an embedded image, a drawn
 * colour tile, or a photo of the model from the game's IconGenerator. RenderAll runs as a
 * coroutine started by Items.Tick and writes each finished icon into the item's definition.
 */
using UnityEngine;

namespace VelvoTo.Internal;

internal static class Mats
{
    private static Shader? _lit;

    private static Shader LitShader()
    {
        if (_lit != null) return _lit;
        // Search order: URP Lit, Simple Lit, the shader of any loaded material whose name contains
        // "Lit", then Standard. Once found, the shader is cached.
        _lit = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Simple Lit");
        if (_lit == null)
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && m.shader != null && m.shader.name.Contains("Lit")) { _lit = m.shader; break; }
        return _lit ?? (_lit = Shader.Find("Standard"));
    }

    private static readonly Dictionary<string, Material> Cache = new();

    public static Material Lit(string key, Color color, float metallic = 0f, float smoothness = 0.3f, Color? emission = null)
    {
        // The cache goes by key only, so a later call with the same key but other values gets the
        // first material. A destroyed material is built again.
        if (Cache.TryGetValue(key, out var m) && m != null) return m;
        m = new Material(LitShader()) { name = "VelvoTo_" + key, color = color };
        // The color property alone does not reach URP shaders, which read _BaseColor, so both are
        // set.
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
        if (emission != null)
        {
            m.EnableKeyword("_EMISSION");
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", emission.Value);
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
        }
        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Cache[key] = m;
        return m;
    }
}

internal static class Icons
{
    public static Sprite? FromResource(Item i)
    {
        if (string.IsNullOrEmpty(i.IconResource)) return null;
        try
        {
            var asm = i.Mod.Assembly;
            // An exact name or a case-insensitive suffix matches, so "icon.png" finds
            // "MyMod.Assets.icon.png"; the first match wins.
            string? name = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n == i.IconResource || n.EndsWith(i.IconResource!, StringComparison.OrdinalIgnoreCase));
            if (name == null) { i.Mod.Warn($"Icon '{i.IconResource}' not found in {i.Mod.Name}'s resources."); return null; }
            using var s = asm.GetManifestResourceStream(name)!;
            using var ms  = new MemoryStream();
            s.CopyTo(ms);
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the image.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(tex, ms.ToArray())) return null;
            return Durable(tex, i.Id);
        }
        catch (Exception e)
        {
            i.Mod.Warn($"Icon for {i.Name}: {e.Message}");
            return null;
        }
    }

    /// <summary>Sprite/texture kept in a durable place so unused-asset cleanup doesn't destroy it.</summary>
    public static Sprite Durable(Texture2D tex, string name)
    {
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        tex.name = name + "_Icon";
        // The sprite covers the whole texture, with its pivot at the centre.
        var sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        sp.name = name + "_Icon";
        sp.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return sp;
    }

    /// <summary>A small icon in the game's look: a plate with the colour, for the days without a sprite.</summary>
    public static Sprite Tile(Color c, string? name)
    {
        // The distance d is measured from a central square reaching 28 pixels from the middle.
        // Pixels with d up to 8 get the full colour, d from 8 to 12 form a rim at c*0.6 (alpha
        // also scaled), and beyond that they are transparent. For example, x=85, y=48 gives d=9.5,
        // a rim pixel.
        var tex = new Texture2D(96, 96, TextureFormat.RGBA32, false);
        var clear = new Color(0, 0, 0, 0);
        for (int y = 0; y < 96; y++)
            for (int x = 0; x < 96; x++)
            {
                // plate with rounded corners
                float dx = Mathf.Max(0f, Mathf.Abs(x - 48 + 0.5f) - 28f), dy = Mathf.Max(0f, Mathf.Abs(y - 48 + 0.5f) - 28f);
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                Color px = d > 12 ? clear : d > 8 ? c * 0.6f : c;
                tex.SetPixel(x, y, px);
            }
        // Apply uploads the SetPixel changes to the GPU.
        tex.Apply();
        return Durable(tex, name ?? "item");
    }

    /// <summary>The items we still have no icon for get it rendered by the game's icon generator.</summary>
    public static System.Collections.IEnumerator RenderAll()
    {
        // wait a bit before the first attempt
        float wait = Time.unscaledTime + 5f;
        while (Time.unscaledTime < wait) yield return null;

        // Only registered items with no explicit sprite or image and with a model source are
        // rendered; items that would only get a plain box are left with their tile.
        var todo = Items.List
            .Where(i => i.Registered && i.IconSprite == null && string.IsNullOrEmpty(i.IconResource)
                        && (i.ModelFactory != null || !string.IsNullOrEmpty(i.GlbResource)))
            .ToList();
        // There are up to three passes, 4 seconds apart, with one item per frame. Going backwards
        // lets RemoveAt drop finished items without skipping any.
        for (int attempt = 0; attempt < 3 && todo.Count > 0; attempt++)
        {
            for (int k = todo.Count - 1; k >= 0; k--)
            {
                // Leaving the save ends the coroutine; items still waiting are tried again when a
                // save is next loaded.
                if (!Session.InSave) yield break;
                if (Render(todo[k])) todo.RemoveAt(k);
                yield return null;
            }
            wait = Time.unscaledTime + 4f;
            while (Time.unscaledTime < wait) yield return null;
        }
    }

    /// <summary>One icon: puts the model where the game puts its own items and takes the photo with its camera.</summary>
    private static bool Render(Item i)
    {
        GameObject? model = null;
        try
        {
            if (!Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.DevUtilities.IconGenerator>.InstanceExists) return false;
            var ig = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.DevUtilities.IconGenerator>.Instance;
            if (ig == null || ig.ItemContainer == null || ig.CameraPosition == null) return false;

            int layer = LayerMask.NameToLayer("IconGeneration");
            if (layer < 0) layer = LayerMask.NameToLayer("RuntimePreviewGeneration");
            // Returning true marks the item as done, so it is not retried.
            if (layer < 0) return true; // no layer to see it by: give up

            // A null parent makes Make apply the item's Size before it is re-parented.
            model = Models.Make(i, null);
            foreach (var c in model.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            var tr = model.transform;
            tr.SetParent(ig.ItemContainer, false);
            tr.localPosition = Vector3.zero;
            model.SetActive(true);
            // Every child moves to the icon layer, not just the root.
            foreach (var t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;

            // scale the model to take up 75% of the view
            var cam = ig.CameraPosition;
            if (Models.Bounds(model, out var b))
            {
                float m = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
                float dist = Vector3.Distance(cam.transform.position, ig.ItemContainer.position);
                // view is 75% of the vertical extent visible at the container's distance. For
                // example, dist 1 and fov 60 give about 0.87, so a model whose largest side is 0.5
                // is scaled by about 1.73.
                float view = 2f * dist * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 0.75f;
                if (m > 0.0001f) tr.localScale *= view / m;
                // centre it
                if (Models.Bounds(model, out b)) tr.position += ig.ItemContainer.position - b.center;
            }

            // Lighting is forced on for the shot and restored in finally, even if GetTexture
            // throws.
            bool oldLight = ig.ModifyLighting;
            ig.ModifyLighting = true;
            Texture2D? tex;
            try { tex = ig.GetTexture(tr, 256); }
            finally { ig.ModifyLighting = oldLight; }
            // An empty photo is destroyed and false asks for another attempt in a later pass.
            if (tex == null || !Visible(tex)) { if (tex != null) UnityEngine.Object.Destroy(tex); return false; }   // the photo came out empty: try later

            var sprite = Durable(tex, i.Id);
            if (i.Def != null) i.Def.Icon = sprite;
            Shops.RefreshIcons(i.Id);
            return true;
        }
        catch (Exception e)
        {
            i.Mod.Warn($"Icon for {i.Name} couldn't be rendered ({e.Message}); it keeps its tile.");
            // Returning true drops the item from the retry list.
            return true; // an error that repeating won't fix
        }
        finally
        {
            // The temporary model is destroyed on every path, including success.
            if (model != null) UnityEngine.Object.Destroy(model);
        }
    }

    private static bool Visible(Texture2D t)
    {
        try
        {
            var px = t.GetPixels32();
            int seen = 0;
            // Every 7th pixel is sampled, and more than 20 samples with alpha above 16 count as
            // visible. A 256x256 photo gives about 9,360 samples. If the pixels cannot be read,
            // the photo counts as visible.
            for (int i = 0; i < px.Length; i += 7)
                if (px[i].a > 16 && ++seen > 20) return true;
        }
        catch { return true; }
        return false;
    }
}
