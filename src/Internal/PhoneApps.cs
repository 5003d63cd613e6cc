/*
 * Builds mod apps into the in-game phone and runs them. While a save is loaded, Tick tries once a
 * second to make every unbuilt app, waiting until the HomeScreen singleton exists. Make clones an
 * icon, builds a hidden page and hooks the phone's close events. Open swaps the AppsCanvas in,
 * registers one exit-key listener per app and calls Fill. Fill clears the content and hands a
 * fresh AppPage to the app's builder, whose Label and Button calls stack rows downward by
 * advancing page.Y. The apps list, the sprite cache and the font taken from the game's first icon
 * label are shared by all apps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using AppsCanvasNative = Il2CppScheduleOne.UI.Phone.AppsCanvas;
using Event = UnityEngine.Event;
using Object = UnityEngine.Object;

namespace VelvoTo.Internal;

using Phone = Il2CppScheduleOne.UI.Phone.Phone;

/// <summary>
/// Phone apps. Each app gets an icon copied from the game's own app-icon prefab
/// on the home screen, relabelled and given its own image, opening a page built
/// under the phone's AppsCanvas: a full-screen panel with a colour header and a
/// scrolling content area, filled by the app's builder on every open. Built
/// once the home screen exists.
/// </summary>
internal static class PhoneApps
{
    /// <summary>
    /// Registered apps; Tick builds each one that isn't Built, and the static helpers below all
    /// work on entries of this list.
    /// </summary>
    internal static readonly List<PhoneApp> Apps = new();
    /// <summary>
    /// Keyed by title plus the colour's RGB hex, so alpha isn't part of the key and two apps with
    /// the same title and colour share one sprite.
    /// </summary>
    private static readonly Dictionary<string, Sprite> IconCache = new();

    /// <summary>
    /// Earliest unscaled time for the next build attempt, so a missing home screen is looked for
    /// once a second, not every frame.
    /// </summary>
    private static float _next;
    /// <summary>
    /// Font of the game's own icon label, captured in Make; until then MakeText falls back to
    /// Unity's built-in LegacyRuntime font.
    /// </summary>
    private static Font _font;

    public static void Tick()
    {
        // Leaving a save drops each app's references to that save's icon, page and content
        // objects.
        if (!Session.InSave)
        {
            foreach (var app in Apps) { app.Icon = null; app.Panel = null; app.Content = null; }
            return;
        }
        // Once every app is built Tick returns here at once; the one-second throttle only matters
        // while some app still needs building.
        if (Time.unscaledTime < _next || Apps.All(a => a.Built)) return;
        _next = Time.unscaledTime + 1f;

        HomeScreen home = null;
        // InstanceExists is checked first so Instance isn't read before the home screen is
        // spawned; any exception just means trying again a second later.
        try { if (PlayerSingleton<HomeScreen>.InstanceExists) home = PlayerSingleton<HomeScreen>.Instance; }
        catch { }
        if (home == null) return;

        // Each unbuilt app is made through Guard.Run under its own owner and a description naming
        // the app.
        foreach (var app in Apps)
            if (!app.Built)
                Guard.Run(app.Owner, "adding the '" + app.Title + "' app", () => Make(app, home));
    }

    /// <summary>Finds a child of a transform by name, searching all the way down.</summary>
    private static Transform Find(Transform t, string name)
    {
        if (t == null) return null;
        if (t.name == name) return t;
        // Depth-first: the transform itself is tested first, then each child's whole subtree in
        // order, and the first match wins.
        for (int i = 0; i < t.childCount; i++)
        {
            var r = Find(t.GetChild(i), name);
            if (r != null) return r;
        }
        return null;
    }

    private static void Make(PhoneApp app, HomeScreen home)
    {
        // The icon grid is searched at any depth, but AppsCanvas only among the direct children of
        // the home screen's parent; the check runs before anything is instantiated, so a mismatch
        // creates no objects.
        var grid = Find(home.transform, "AppIcons");
        var canvas = home.transform.parent != null ? home.transform.parent.Find("AppsCanvas") : null;
        if (grid == null || canvas == null || home.appIconPrefab == null)
            throw new Exception("the phone's home screen isn't laid out as expected");

        // ---- the icon: the game's own AppIcon prefab, relabelled --------------
        var obj = Object.Instantiate(home.appIconPrefab, grid);
        obj.name = "VelvoToApp_" + app.Title;
        // Hides the cloned icon's notification badge.
        obj.transform.Find("Notifications")?.gameObject.SetActive(false);

        var label = obj.transform.Find("Label")?.GetComponent<Text>();
        if (label != null)
        {
            label.text = app.Title;
            // Only the first label seen sets the font, and every text built afterwards uses it so
            // pages match the game's lettering.
            if (_font is null) _font = label.font;
        }

        var icon = obj.transform.Find("Mask/Image")?.GetComponent<Image>();
        if (icon != null) icon.sprite = IconFor(app.Title, app.Color);

        // the prefab's button is kept; its listeners are replaced by one that
        // opens this app.
        var btn = obj.GetComponent<Button>();
        if (btn != null)
        {
            // Listeners are cleared before the open action is added, so a click opens this app
            // through Guard.Run.
            btn.onClick.RemoveAllListeners();
            btn.onClick.AddListener((UnityAction)new Action(() =>
                Guard.Run(app.Owner, "opening '" + app.Title + "'", () => Open(app))));
            // Also adds the button to the home screen's icon list; a failure there is ignored,
            // since the click listener is already attached.
            try { home.appIcons.Add(btn); } catch { }
        }
        app.Icon = obj;

        // ---- the page: a panel with a header and a scroll view ----------------
        var panel = new GameObject("VelvoToApp_" + app.Title + "_Page");
        var panelRt = panel.AddComponent<RectTransform>();
        // With full-stretch anchors and zero offsets the page covers the whole AppsCanvas.
        panelRt.SetParent(canvas, false);
        panelRt.anchorMin = Vector2.zero;
        panelRt.anchorMax = Vector2.one;
        panelRt.offsetMin = Vector2.zero;
        panelRt.offsetMax = Vector2.zero;
        panel.AddComponent<Image>().color = new Color(0.09f, 0.09f, 0.10f, 1f);

        var header = new GameObject("Header");
        var hRt = header.AddComponent<RectTransform>();
        hRt.SetParent(panelRt, false);
        // The header is pinned to the top edge at full width and 70 units tall; the top pivot lets
        // anchoredPosition zero sit it flush with the top.
        hRt.anchorMin = new Vector2(0f, 1f);
        hRt.anchorMax = new Vector2(1f, 1f);
        hRt.pivot = new Vector2(0.5f, 1f);
        hRt.sizeDelta = new Vector2(0f, 70f);
        hRt.anchoredPosition = Vector2.zero;
        header.AddComponent<Image>().color = app.Color;
        var title = MakeText(hRt, app.Title, 30, Color.white, FontStyle.Bold, TextAnchor.MiddleLeft).rectTransform;
        title.anchorMin = Vector2.zero; title.anchorMax = Vector2.one;
        // Title text is inset 24 units from each side of the header.
        title.offsetMin = new Vector2(24, 0); title.offsetMax = new Vector2(-24, 0);

        var view = new GameObject("View");
        var vRt = view.AddComponent<RectTransform>();
        vRt.SetParent(panelRt, false);
        vRt.anchorMin = Vector2.zero; vRt.anchorMax = Vector2.one;
        // The -70 top offset matches the header height, so the view fills exactly the space below
        // it.
        vRt.offsetMin = new Vector2(0, 0); vRt.offsetMax = new Vector2(0, -70f);
        // A nearly transparent image gives the view a graphic that receives pointer events, so the
        // ScrollRect responds over empty space too.
        view.AddComponent<Image>().color = new Color(0, 0, 0, 0.01f);
        view.AddComponent<RectMask2D>();

        var contentObj = new GameObject("Content");
        var content = contentObj.AddComponent<RectTransform>();
        content.SetParent(vRt, false);
        // Content hangs from the top of the view; its 100 height is only a start, since Fill
        // resets it after every build.
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.sizeDelta = new Vector2(0f, 100f);
        content.anchoredPosition = Vector2.zero;
        var scroll = view.AddComponent<ScrollRect>();
        scroll.content = content;
        scroll.viewport = vRt;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.scrollSensitivity = 30f;
        // Clamped stops the content from being dragged past either end.
        scroll.movementType = ScrollRect.MovementType.Clamped;

        panel.SetActive(false);
        app.Panel = panel;
        app.Content = content;

        // shut the app when the phone closes or closes its apps.
        var ph = PlayerSingleton<Phone>.Instance;
        if (ph != null)
        {
            // One stored action is added to both closeApps and onPhoneClosed; it is only hooked if
            // the Phone singleton exists when the app is made.
            app.CloseAction = new Action(() => Close(app));
            ph.closeApps += app.CloseAction;
            ph.onPhoneClosed += app.CloseAction;
        }
    }

    /// <summary>Opens an app as the phone's active app, closing whatever else
    /// was open and listening for the exit key to close it again.</summary>
    public static void Open(PhoneApp app)
    {
        // Does nothing before Make has given the app a page.
        if (!app.Built) return;
        var ph = PlayerSingleton<Phone>.Instance;
        var active = Phone.ActiveApp;
        // Only a different active app is asked to close; reopening the app already shown skips the
        // request.
        if (active != null && active != app.Panel && ph != null)
            ph.RequestCloseApp(); // let whatever's open close first
        // light the AppsCanvas and drop the home screen.
        try { PlayerSingleton<AppsCanvasNative>.Instance?.SetIsOpen(true); } catch { }
        try { PlayerSingleton<HomeScreen>.Instance?.SetIsOpen(false); } catch { }
        app.Panel.SetActive(true);
        // Marks this page as the phone's active app; Close clears it only if it is still this
        // page.
        Phone.ActiveApp = app.Panel;

        // The exit delegate is made and registered once per app and kept on it, so later opens
        // reuse the same listener rather than stacking new ones.
        if (app.ExitDelegate == null)
        {
            app.ExitDelegate = DelegateSupport.ConvertDelegate<Il2CppScheduleOne.GameInput.ExitDelegate>(
                new Action<Il2CppScheduleOne.ExitAction>(exit =>
                {
                    try
                    {
                        // The listener stays registered while the app is closed, so it ignores
                        // exits when the app isn't open or when the exit is already used, and
                        // marks the exit used when it closes the app.
                        if (exit == null || exit.Used || !app.IsOpen) return;
                        exit.Used = true;
                        Close(app);
                    }
                    catch { }
                }));
            try { Il2CppScheduleOne.GameInput.RegisterExitListener(app.ExitDelegate, 2); } catch { }
        }
        Fill(app);
    }

    public static void Close(PhoneApp app)
    {
        // Returns early if the page is missing or already hidden, so when both close events fire,
        // or exit comes after a close, the second call does nothing.
        if (app.Panel == null || !app.Panel.activeSelf) return;
        app.Panel.SetActive(false);
        if (Phone.ActiveApp == app.Panel) Phone.ActiveApp = null;
        // back down: the AppsCanvas hides and the home screen returns.
        try { PlayerSingleton<AppsCanvasNative>.Instance?.SetIsOpen(false); } catch { }
        try { PlayerSingleton<HomeScreen>.Instance?.SetIsOpen(true); } catch { }
    }

    /// <summary>Throws an app's page away and builds it again from its builder.</summary>
    public static void Fill(PhoneApp app)
    {
        if (app.Content == null) return;
        // Every row from the last build is destroyed, walking children from the end backwards.
        for (int i = app.Content.childCount - 1; i >= 0; i--)
            Object.Destroy(app.Content.GetChild(i).gameObject);

        // Y starts at 16 as top padding; each Label or Button places its row at Y and then adds
        // its height plus a gap.
        var page = new AppPage(app) { Y = 16f };
        Guard.Run(app.Owner, "filling the '" + app.Title + "' app", () => app.Build?.Invoke(page));
        // Height is the final Y plus 24 of bottom padding: one single-line Label at size 20 is 32
        // tall, so Y ends at 16+32+6=54 and the content is 78.
        app.Content.sizeDelta = new Vector2(0f, page.Y + 24f);
    }

    // ---- instruments ----------------------------------------------------------

    private static Text MakeText(Transform parent, string s, int size, Color c, FontStyle style, TextAnchor anchor)
    {
        var o = new GameObject("Text");
        o.AddComponent<RectTransform>().SetParent(parent, false);
        var t = o.AddComponent<Text>();
        t.font = _font ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        t.text = s ?? "";
        t.fontSize = size;
        t.color = c;
        t.fontStyle = style;
        t.alignment = anchor;
        t.horizontalOverflow = HorizontalWrapMode.Wrap;
        t.verticalOverflow = VerticalWrapMode.Overflow;
        t.raycastTarget = false;
        return t;
    }

    /// <summary>
    /// Rows stretch across the content less 24 on each side, with their top edge page.Y below the
    /// content's top; Row itself doesn't advance Y, its callers do.
    /// </summary>
    private static RectTransform Row(AppPage page, float height)
    {
        var rt = new GameObject("Row").AddComponent<RectTransform>();
        rt.SetParent(page.App.Content, false);
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.sizeDelta = new Vector2(-48f, height);
        rt.anchoredPosition = new Vector2(0f, -page.Y);
        return rt;
    }

    public static void Label(AppPage page, string text, int size, Color c, FontStyle style)
    {
        // Height is estimated, not measured: the width falls back to 900 before layout, less the
        // 48 margin, with each character taken as 0.52 of the font size. At 900 and size 20 that
        // gives 852/10.4, which is 81 characters a line, so a 100-character line wraps to 2 lines
        // and h = 2*20*1.3+6 = 58.
        float innerW = Mathf.Max(200f, (page.App.Content.rect.width > 1f ? page.App.Content.rect.width : 900f) - 48f);
        int charsPer = Mathf.Max(10, (int)(innerW / (size * 0.52f)));
        int lines = 0;
        foreach (var l in (text ?? "").Split('\n'))
            lines += Mathf.Max(1, (l.Length + charsPer - 1) / charsPer);
        float h = lines * size * 1.3f + 6f;
        var rt = MakeText(Row(page, h), text, size, c, style, TextAnchor.UpperLeft).rectTransform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        page.Y += h + 6f;
    }

    public static void Button(AppPage page, string text, string label, Action onClick, Color? color, Color? textColor = null)
    {
        // A button with a description beside it grows to fit what it says,
        // wrapped to the width left beside the button.
        float h = 54f;
        if (text != null)
        {
            // The 200 left for the button column comes off the width, and 10.4 is 0.52 times the
            // size-20 text used here. At 900 a 130-character description gets 62 per line, so 3
            // lines and h = 90; newlines aren't counted, unlike in Label.
            float w = Mathf.Max(200f, (page.App.Content.rect.width > 1f ? page.App.Content.rect.width : 900f) - 48 - 200);
            int charsPer = Mathf.Max(10, (int)(w / 10.4f));
            int lines = Mathf.Max(1, (text.Length + charsPer - 1) / charsPer);
            h = Mathf.Max(54f, lines * 26f + 12f);
        }

        var row = Row(page, h);
        if (text != null)
        {
            var txt = MakeText(row, text, 20, textColor ?? new Color(0.9f, 0.9f, 0.9f), FontStyle.Normal, TextAnchor.MiddleLeft).rectTransform;
            txt.anchorMin = Vector2.zero;
            txt.anchorMax = Vector2.one;
            txt.offsetMin = Vector2.zero;
            // The description stops 200 short of the right edge, leaving room for the 186-wide
            // button.
            txt.offsetMax = new Vector2(-200f, 0f);
        }
        var obj = new GameObject("Button");
        var rt = obj.AddComponent<RectTransform>();
        rt.SetParent(row, false);
        if (text != null)
        {
            rt.anchorMin = new Vector2(1f, 0.5f);
            rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(186f, 46f);
            rt.anchoredPosition = Vector2.zero;
        }
        else
        {
            // With no description the button fills the whole row.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
        var img = obj.AddComponent<Image>();
        // The default darkens the app colour to 85%; adding 1 to alpha keeps the scaled alpha at
        // full opacity.
        img.color = color ?? page.App.Color * 0.85f + new Color(0f, 0f, 0f, 1f);

        var btn = obj.AddComponent<Button>();
        btn.targetGraphic = img;
        var app = page.App;
        btn.onClick.AddListener((UnityAction)new Action(() =>
            Guard.Run(app.Owner, "'" + label + "' in " + app.Title, () => onClick?.Invoke())));

        var txt2 = MakeText(rt, label, 20, Color.white, FontStyle.Bold, TextAnchor.MiddleCenter).rectTransform;
        txt2.anchorMin = Vector2.zero;
        txt2.anchorMax = Vector2.one;
        txt2.offsetMin = Vector2.zero;
        txt2.offsetMax = Vector2.zero;
        // Buttons leave an 8 gap below, Labels 6.
        page.Y += h + 8f;
    }

    /// <summary>A mod's default icon, generated from its name.</summary>
    internal static Sprite DefaultIcon(Mod mod) => IconFor(mod?.Name ?? "VelvoTo", new Color(0.55f, 0.36f, 0.20f));

    /// <summary>
    /// A plain icon drawn in code: a rounded square with a lighter band across
    /// it, tinted by the app's colour and varied a little by its name so the
    /// mods don't all look alike. Cached by title and colour.
    /// </summary>
    internal static Sprite IconFor(string title, Color c)
    {
        string key = title + ColorUtility.ToHtmlStringRGB(c);
        // A cached sprite that has since become null is drawn again and replaces the entry.
        if (IconCache.TryGetValue(key, out var hit) && hit != null) return hit;

        const int w = 128, h = 128;
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        int seed = 0;
        // A hash of the title, used only as a phase offset in the wave so different titles shade a
        // little differently.
        foreach (var ch in title ?? "") seed = seed * 31 + ch;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // a rounded square, so the icon reads as the rest of the grid's do
                float dx = Mathf.Max(0f, Mathf.Abs(x - 63.5f) - 40f);
                float dy = Mathf.Max(0f, Mathf.Abs(y - 63.5f) - 40f);
                if (Mathf.Sqrt(dx * dx + dy * dy) > 22f) { tex.SetPixel(x, y, new Color(0, 0, 0, 0)); continue; }

                // A shading ripple of at most ±6%, whose phase shifts with x and the seed.
                float wave = Mathf.Sin((y + Mathf.Sin(x * 0.07f + seed) * 6f) * 0.35f) * 0.06f;
                // Rows 53 to 75 form the band, lightened 55% toward white; alpha is reset after
                // the multiply, which also scaled it.
                var px = (y > 52 && y < 76 ? Color.Lerp(c, Color.white, 0.55f) : c) * (1f + wave);
                px.a = 1f;
                tex.SetPixel(x, y, px);
            }
        // Apply is needed for the SetPixel writes to reach the texture used by the sprite.
        tex.Apply();
        var sprite = Icons.Durable(tex, "VelvoToApp_" + title);
        IconCache[key] = sprite;
        return sprite;
    }
}
