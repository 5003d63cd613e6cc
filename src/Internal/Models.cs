/*
 * Builds an item's visible object and sizes objects by their renderers' bounds. A mod's model
 * factory comes first, then an embedded glb loaded once per item as a Template under the hidden
 * holder and cloned for each use, and finally a coloured cube.
 */
using UnityEngine;

namespace VelvoTo.Internal;

internal static class Models
{
    public static GameObject Make(Item i, Transform? parent)
    {
        GameObject? go = null;
        if (i.ModelFactory != null)
            go = Guard.Get<GameObject>(i.Mod, $"building the model of '{i.Id}'", i.ModelFactory, null);
        else if (!string.IsNullOrEmpty(i.GlbResource))
        {
            if (i.Template == null)
            {
                // A failed load leaves Template null, so the next call tries to load again.
                i.Template = Guard.Get<GameObject>(i.Mod, $"loading model '{i.GlbResource}'",
                    () => Glb.LoadEmbedded(i.Mod.Assembly, i.GlbResource!, Items.Holder), null);
                if (i.Template != null) i.Template.name = $"{i.Id}_Model";
            }
            if (i.Template != null) go = UnityEngine.Object.Instantiate(i.Template);
        }
        if (go == null) go = Box(i.TileColor);

        go.transform.SetParent(parent, false);

        // Scaling the root is only an estimate (it doesn't know the orientation);
        // FitTo corrects once it's in the hand.
        if (i.Size > 0f && parent == null) FitTo(go, i.Size);
        return go;
    }

    public static GameObject Box(Color c)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.transform.localScale = Vector3.one * 0.3f;
        var r = go.GetComponent<Renderer>();
        if (r != null) r.sharedMaterial = Mats.Lit("box_" + ColorUtility.ToHtmlStringRGB(c), c, 0f, 0.3f);
        return go;
    }

    public static bool Bounds(GameObject go, out Bounds b)
    {
        b = default;
        bool any = false;
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            if (!any) { b = r.bounds; any = true; }
            else b.Encapsulate(r.bounds);
        return any;
    }

    public static void FitTo(GameObject go, float metres)
    {
        // This uses world-space bounds, so existing scale is included. For example, a largest side
        // of 0.6 with metres 0.3 multiplies localScale by 0.5.
        if (metres <= 0f || !Bounds(go, out var b)) return;
        var m = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
        if (m > 0.0001f) go.transform.localScale *= metres / m;
    }
}
