namespace VelvoTo;

using System.Linq;
using Internal;
using KB = UnityEngine.KeyCode;
using UnityEngine;

/// <summary>
/// Traffic control.
///
/// WHERE a mod works is a claim: a building, a dead zone, a key, a message channel, a save name.
/// Two mods claiming the same place is a bug nobody can see until two restaurants open in the same
/// shell, so any mod may declare what it owns and the Problem report shows every clash - with the
/// mod names - on the player's own machine.
///
/// This is advice, not a lock. Mods are separate DLLs; nothing here can stop one walking into a
/// building. But a declared claim is what you and we use to coordinate.
/// </summary>
public sealed class Claim
{
    public string Mod { get; internal set; }
    /// <summary>"place", "key", "lane", "save" or "name".</summary>
    public string Kind { get; internal set; }
    /// <summary>What it is, in words: "bus stop", "local chat channel".</summary>
    public string What { get; internal set; }
    /// <summary>Where, in game co-ordinates (places only).</summary>
    public Vector3 Centre { get; internal set; }
    public float Radius { get; internal set; }
    /// <summary>The thing itself: a file name, a chat channel, a command.</summary>
    public string Value { get; internal set; }
    /// <summary>Not declared at runtime: a built-in the game owns (WASD, R, the hotbar), or a known mod's.</summary>
    public bool BuiltIn { get; internal set; }

    public override string ToString() => Kind == "place"
        ? $"{Mod}: {What} ({Centre.x:0}, {Centre.y:0}, {Centre.z:0}, {Radius:0} m)"
        : $"{Mod}: {What} [{Value}]";
}

/// <summary>What Place() found when it said where you were going to be.</summary>
public sealed class ClaimResult
{
    /// <summary>Empty? The place is yours. Anything in it? List the other people - and say so in the report.</summary>
    public IReadOnlyList<Claim> Clashes { get; internal set; } = System.Array.Empty<Claim>();
    /// <summary>True when nothing else claimed within the margin.</summary>
    public bool Ok => Clashes.Count == 0;
    /// <summary>What was recorded, so it can be handed to Release when you are done.</summary>
    public Claim Claim { get; internal set; }
}

public static class Claims
{
    /// <summary>Keep this far clear of anyone else's claim.</summary>
    public const float Margin = 5f;

    // ------------------------------------------------------------------
    //  Places.
    // ------------------------------------------------------------------

    /// <summary>Say a mod is working somewhere: a town, a shop's yard, an arena, a base.</summary>
    public static ClaimResult Place(Mod mod, string what, Vector3 centre, float radius)
    {
        // A null mod is recorded as "?", a null what as "a place", and a negative radius as 0.
        var c = new Claim { Mod = mod?.Name ?? "?", Kind = "place", What = what ?? "a place", Centre = centre, Radius = Mathf.Max(0, radius) };
        // Clashes are found before this claim is stored, and claims under the same mod name are
        // skipped, so a mod never clashes with its own places.
        var clashing = Clashing(centre, c.Radius, c.Mod);
        ClaimsData.Places.RemoveAll(p => p.Mod == c.Mod && p.What == c.What);   // restated for one place: the latest wins
        ClaimsData.Places.Add(c);

        // The claim stays recorded even when it clashes; the clash only goes to the log and to the
        // Problem report, once per call.
        if (clashing.Count > 0)
        {
            Core.Log?.Warning($"{c.Mod}'s {c.What} is close to: {string.Join("; ", clashing)}.");
            Report.Problem($"Place clash: {c.Mod}'s {c.What} vs {string.Join("; ", clashing.Select(x => x.Mod + " " + x.What))}");
        }
        return new ClaimResult { Claim = c, Clashes = clashing };
    }

    /// <summary>
    /// Matches the recorded mod name and What exactly, so pass the What from ClaimResult.Claim,
    /// since Place stores a null what as "a place".
    /// </summary>
    public static void Release(Mod mod, string what) =>
        ClaimsData.Places.RemoveAll(p => p.Mod == (mod?.Name ?? "?") && p.What == what);

    /// <summary>Will building here put you on someone else's toes? Ask before you build.</summary>
    public static bool IsFree(Vector3 centre, float radius, Mod mod = null) => Clashing(centre, radius, mod?.Name).Count == 0;

    /// <summary>Every claim within the margin of the given place. Asking "are we compatible?" is this.</summary>
    public static List<Claim> Clashing(Vector3 centre, float radius, string exceptMod = null)
    {
        // Live claims are refreshed on every call, so the answer reflects them as they are now.
        ClaimsData.RefreshLive();
        var clashes = new List<Claim>();
        foreach (var c in ClaimsData.Places.Concat(ClaimsData.Live))
        {
            // Claims of the asking mod are skipped, ignoring case; with no mod given, every claim
            // counts.
            if (exceptMod != null && string.Equals(c.Mod, exceptMod, StringComparison.OrdinalIgnoreCase)) continue;
            var d = c.Centre - centre;
            // The 100 m line is tested on either centre: if one of the two is above it, the full
            // 3D distance is used.
            if (!(c.Centre.y > 100f || centre.y > 100f)) d.y = 0;   // on the ground only the distance in plan counts; up in the sky the height counts too
            // Strict less-than: two 10 m claims whose centres are exactly 25 m apart (10 + 10 + 5)
            // do not clash.
            if (d.magnitude < c.Radius + radius + Margin) clashes.Add(c);
        }
        return clashes;
    }

    // ------------------------------------------------------------------
    //  Everything.
    // ------------------------------------------------------------------

    /// <summary>
    /// Every claim on the player's machine. For the Problem report and anyone writing a mod
    /// that wants to know what it may touch.
    /// </summary>
    public static IReadOnlyList<Claim> All
    {
        get
        {
            // Built fresh on each read from stored places, live claims, dead-drop claims, seeded
            // keys and runtime keys; changing the returned list changes nothing stored.
            ClaimsData.RefreshLive();
            var all = new List<Claim>(ClaimsData.Places);
            all.AddRange(ClaimsData.Live);
            all.AddRange(DeadDrops.AllClaims());

            // Seeded keys are marked BuiltIn; keys registered at runtime through Keys are not. A seeded
            // key with an install condition is listed only while that mod is installed.
            foreach (var k in KeyClaims.Where(k => k.OnlyWhenInstalled == null || Installed.Mod(k.OnlyWhenInstalled)))
                all.Add(new Claim { Mod = k.Mod, Kind = "key", What = k.What, Value = Keys.Describe(k.Key, k.Mods), BuiltIn = true });
            foreach (var k in Keys.All)
                all.Add(new Claim { Mod = k.Owner.Name, Kind = "key", What = k.Label, Value = k.Text });
            return all;
        }
    }

    // ------------------------------------------------------------------
    //  Seeds.
    //
    //  What we already know, so neither of us has to be told twice.
    // ------------------------------------------------------------------

    /// <summary>Kept as data: which keys the game owns, and which mods may use one when it is on your machine.</summary>
    internal sealed class KeyClaim { public string Mod, What, OnlyWhenInstalled; public KB Key; public KeyMods Mods; }
    /// <summary>
    /// Entries are never merged: the same key and modifiers may be listed for several mods, as F9
    /// is, so the overlap shows up.
    /// </summary>
    internal static readonly List<KeyClaim> KeyClaims = new();

    /// <summary>
    /// With no onlyWhen, the claim applies whether or not that mod is installed.
    /// </summary>
    internal static void ClaimKey(string mod, string what, KB k, KeyMods m = KeyMods.None, string onlyWhen = null) =>
        KeyClaims.Add(new KeyClaim { Mod = mod, What = what, Key = k, Mods = m, OnlyWhenInstalled = onlyWhen });

    internal static void SeedEldeLio()
    {
        static void P(string mod, string what, float x, float y, float z, float r) =>
            ClaimsData.Places.Add(new Claim { Mod = mod, Kind = "place", What = what, Centre = new Vector3(x, y, z), Radius = r, BuiltIn = true });
        // Seeding runs once per process; a second pass would add every seeded place and key again.
        if (ClaimsData.Seeded) return;
        ClaimsData.Seeded = true;

        // Places.
        P("Bayside", "Bayside island town", -112f, 0f, -150f, 65f);
        P("Bayside", "Bayside Drive turn-off from the coast road", -11.5f, 0f, -92.3f, 8f);
        P("Bayside", "BAYSIDE arch and walkway join", -19f, 0f, -97f, 15f);
        P("Bayside", "Bayside Drive and bridge (about the middle)", -37f, 0f, -121f, 15f);
        P("Copper Mesa", "bus stop to Copper Mesa", 156f, 4f, -104.5f, 15f);
        // Radius 1300 around a point far off the map: any place within 1305 m plus its own radius
        // of it clashes.
        P("Copper Mesa", "Copper Mesa town (far outside the map)", 4000f, 0f, -500f, 1300f);
        P("Prize Fighter", "Iron Bell Boxing Club door (Westville community center)", -146.7f, -3.9f, 80.9f, 6f);
        // At y = 520 the height counts, so this arena does not clash with the door below: the
        // centres are about 524 m apart, well over 6 + 25 + 5 = 36.
        P("Prize Fighter", "Iron Bell arena (in the sky above the community center)", -146f, 520f, 74f, 25f);

        // Keys the game owns. Any mod that wants one is asking for trouble.
        foreach (var k in new[] { KB.W, KB.A, KB.S, KB.D, KB.Space, KB.E, KB.R, KB.Tab, KB.Escape, KB.LeftShift, KB.LeftControl }) ClaimKey("the game", "default controls", k);
        // Alpha0 to Alpha9 are consecutive KeyCode values, so Alpha0 + i covers the keys 0 to 9.
        for (int i = 0; i <= 9; i++) ClaimKey("the game", "hotbar", KB.Alpha0 + i);

        // Keys Fortify Your Base owns. Only matters when it is installed.
        foreach (var k in new[] { KB.F4, KB.F5, KB.F6, KB.F7, KB.F8 }) ClaimKey("Fortify Your Base", "developer key", k, KeyMods.None, "Fortify Your Base");
        ClaimKey("Fortify Your Base", "developer: police raid", KB.RightBracket, KeyMods.None, "Fortify Your Base");
        // The same letters with KeyMods.Alt are separate claims from the bare letters.
        foreach (var k in new[] { KB.G, KB.N, KB.K, KB.L }) ClaimKey("Fortify Your Base", "Left Alt combo", k, KeyMods.Alt, "Fortify Your Base");

        // Keys owned by EldeLio' own mods.
        ClaimKey("EldeLio labs",  "developer: give everything",        KB.L, KeyMods.Ctrl);
        ClaimKey("Arsenal",            "developer: aim test",               KB.K, KeyMods.None, "Arsenal");
        ClaimKey("Bayside",            "developer: send into/out of Bayside", KB.Alpha1, KeyMods.Ctrl, "Bayside");
        // Ctrl+1 and Ctrl+Shift+1 are recorded as different claims because the modifiers differ.
        ClaimKey("Bayside",            "developer: resident to the Docks",  KB.Alpha1, KeyMods.Ctrl | KeyMods.Shift, "Bayside");
        foreach (var k in new[] { KB.Alpha2, KB.Alpha3, KB.Alpha4, KB.Alpha5, KB.Alpha6 }) ClaimKey("Bayside", "developer key", k, KeyMods.Ctrl, "Bayside");
        // No onlyWhen here: Prize Fighter's keys are listed even where it is not installed.
        ClaimKey("Prize Fighter",      "developer: boxing",                 KB.Slash, KeyMods.Alt);
        ClaimKey("Prize Fighter",      "developer: boxing",                 KB.Slash, KeyMods.Shift | KeyMods.Alt);
        ClaimKey("Street Talk",        "hold to talk",                      KB.T);
        ClaimKey("Street Talk",        "type to someone",                   KB.Y);
        ClaimKey("Supernova",          "developer: put the stations down",  KB.F2, KeyMods.Ctrl);
        ClaimKey("Copper Mesa",        "developer: bus",                    KB.BackQuote, KeyMods.Ctrl);
        ClaimKey("Copper Mesa",        "developer key",                    KB.BackQuote, KeyMods.Ctrl | KeyMods.Shift);
        ClaimKey("Copper Mesa",        "developer key",                    KB.BackQuote, KeyMods.Alt);
        ClaimKey("Copper Mesa",        "developer key",                    KB.BackQuote, KeyMods.Ctrl | KeyMods.Alt);
        ClaimKey("Copper Mesa",        "developer key",                    KB.BackQuote, KeyMods.Shift);
        ClaimKey("Street Map",         "show or hide the minimap",          KB.F9, KeyMods.None, "Street Map");
        ClaimKey("Performance Boost",  "cycle presets",                     KB.F9, KeyMods.None, "Performance Boost");
        ClaimKey("Performance Boost",  "FPS counter",                       KB.F10, KeyMods.None, "Performance Boost");
        foreach (var k in new[] { KB.F1, KB.F3, KB.F9, KB.F10, KB.F11, KB.F12, KB.Home, KB.Insert, KB.End, KB.Pause })
            ClaimKey("Fortify Your Base", "developer key", k, KeyMods.None, "Fortify Your Base");
        ClaimKey("Open For Business",  "developer key",                     KB.F11, KeyMods.Ctrl);
        ClaimKey("Arsenal",            "developer: give items",            KB.F12, KeyMods.Alt);
        ClaimKey("Cozy Furniture",     "developer key",                     KB.Home, KeyMods.Alt);
        // C and V are each listed for two mods; each mod gets its own entry.
        foreach (var k in new[] { ("Backpacks", KB.B), ("Zipline", KB.Z), ("Security Cameras", KB.C), ("Snitch", KB.C), ("Greenhouse", KB.O), ("Lumberjack", KB.H), ("Counterfeit Press", KB.U), ("House Builder", KB.P), ("Weekend Market", KB.M), ("Prison Time", KB.V), ("Pre-Roll Shop", KB.V) })
            ClaimKey(k.Item1, "may use this key", k.Item2, KeyMods.None, k.Item1);
    }
}
