using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using VelvoTo.Internal;
using Il2CppDeadDrop = Il2CppScheduleOne.Economy.DeadDrop;

namespace VelvoTo;

/// <summary>
/// Hands the game's dead drops out to the mods that want a stash of their own. Each claim names its purpose and,
/// optionally, the drop it would rather have. Resolve goes through the claims in a fixed order, by mod id and then
/// by purpose, so the result does not depend on the order the mods were loaded in. A claim gets its preferred drop
/// if nothing else uses it, otherwise the next free one along the table; with none free it shares its preferred
/// one and says so.
/// </summary>
public static class DeadDrops
{
    /// <summary>The dead drops the game has, by name and guid.</summary>
    private static readonly (string Name, string Guid)[] Table =
    [
        ("BehindSupermarket", "fe1782b0-64e5-4ae6-a3f9-56af509af104"),
        ("BehindMotelOffice", "d66b3fd6-7b7f-4e98-b000-6d5a197f7437"),
        ("SkatePark", "eda8c6a4-07be-4d8f-97f4-ddd6dfca19df"),
        ("BehindGasMart", "64d10032-64a9-4cd9-8750-8048d71c5029"),
        ("UnderWestBridge", "0fd91cf3-ac6a-41ce-968f-1f356f996a83"),
        ("BehindCasino", "f5614c42-2c74-42d5-bee2-025e84718792"),
        ("TacoTicklersExteriorWall", "79200bb6-7d39-44d9-ab22-c63f136d8cdf"),
        ("TownHallFountain", "d28c727e-5175-4989-8c33-2a36c159c817"),
        ("PawnShopWestWall", "fde97bca-d21a-476c-bf03-b00768a45030"),
        ("BehindSlopShop", "58ec86b5-647e-456d-9266-4cd77413e9c3"),
        ("Gazebo", "94eef741-d688-4380-ac64-cf190e812b10"),
        ("BehindRandysBaitAndTackle", "baf08ceb-a0e7-4e4a-baa8-6b4cc992cb15"),
        ("BehindBank", "e5399b56-22a5-4a2c-a254-cc81e3ab2f75"),
        ("BehindCrimsonCanary", "51e8f8ec-adcb-4800-8020-55cc24f9ba40"),
        ("BehindThompsonConstruction", "766389cd-b2e3-44ec-84fe-9c59eccfcdd7"),
        ("CentralCanal", "4ac50ff1-ad3c-415b-aa77-c80249dfa473"),
        ("NorthArcadeWall", "dd3d22f1-da56-4673-9203-640eeaf915fc"),
        ("BrownApartmentBlock", "b77ed1a0-c729-41d5-b8a2-81b480ca971f"),
        ("BehindMedicalPractice", "683fa5b9-c55d-4b3f-8026-6f29857d09d1"),
        ("BehindLaundromat", "555e565d-2f65-4882-9edb-7167168b2e00"),
        ("BehindAutoShop", "aaea12a7-ee38-47ba-aeb8-fb0d45a03957"),
        ("GreyDocksBuilding", "eff8fff2-0f89-4936-aef5-c4d383ea4f50"),
        ("BehindGroceryStore", "5aeef10c-955d-4fdb-9061-38f4ad7a6289"),
        ("BehindFireStation", "86835825-f5f8-454d-9c74-c31e257f9cc2"),
        ("BehindTopTattoo", "3ed706ba-458d-44b5-95cd-d65e4a699043"),
    ];

    /// <summary>Stashes other mods use without claiming them: who, what for, and which drop.</summary>
    private static readonly (string Name, string What, string Drop)[] EldeLio =
    [
        ("Angel Dust Lab", "supplier's stash", "BehindMedicalPractice"),
        ("DMT Lab", "supplier's stash", "Gazebo"),
        ("Edibles Kitchen", "supplier's stash", "BehindSupermarket"),
        ("LSD Lab", "supplier's stash", "BrownApartmentBlock"),
        ("Pill Press", "supplier's stash", "BehindCrimsonCanary"),
        ("Poppy Lab", "supplier's stash", "GreyDocksBuilding"),
        ("Pre-Roll Shop", "supplier's stash", "BehindLaundromat"),
        ("Vape Lab", "supplier's stash", "BehindTopTattoo"),
        ("Supernova", "Dr. Vesper Lane's stash", "BehindCasino"),
    ];

    /// <summary>
    /// This is the same table Resolve walks, so its order is the order a displaced claim moves
    /// along.
    /// </summary>
    public static IReadOnlyList<(string Name, string Guid)> All => Table;

    /// <summary>Files or updates this mod's claim for a purpose and resolves all claims again.</summary>
    public static DeadDropClaim Claim(Mod mod, string purpose, string preferred = null)
    {
        // A null purpose becomes "stash", so two null-purpose claims from one mod are the same
        // claim.
        purpose ??= "stash";
        // An unknown or blank preference falls back to the first table entry. Preferred is
        // therefore never null and always names a drop in the table.
        var guid = GuidOf(preferred) ?? Table[0].Guid;
        // Mod is matched by reference and purpose ordinally, so a repeat call updates the
        // preference instead of adding a second claim.
        var c = ModClaims.FirstOrDefault(x => x.Mod == mod && x.Purpose == purpose);
        if (c == null)
        {
            c = new DeadDropClaim { Mod = mod, Purpose = purpose };
            ModClaims.Add(c);
        }
        c.Preferred = guid;
        // Any claim may move here, not only this one, because the order of all claims decides who
        // keeps a contested drop.
        Resolve();
        return c;
    }

    public static string NameOf(string guid)
    {
        foreach (var x in Table)
            if (string.Equals(x.Guid, guid, StringComparison.OrdinalIgnoreCase)) return x.Name;
        // An unknown guid comes back as itself and null as "", so a log line always has something
        // to show.
        return guid ?? "";
    }

    public static string GuidOf(string nameOrGuid)
    {
        if (string.IsNullOrWhiteSpace(nameOrGuid)) return null;
        // Names compare by letters and digits only, case ignored: "Behind Motel Office" and
        // "behind_motel_office" both reduce to "behindmoteloffice". Guids compare trimmed and
        // case-insensitively.
        var n = Key(nameOrGuid);
        foreach (var x in Table) if (Key(x.Name) == n || string.Equals(x.Guid, nameOrGuid.Trim(), StringComparison.OrdinalIgnoreCase)) return x.Guid;
        return null; // not one the game knows: say so rather than guessing
    }

    private static readonly List<DeadDropClaim> ModClaims = new();

    /// <summary>Moves and shortages already logged, so each is said once.</summary>
    private static readonly System.Collections.Generic.HashSet<string> Told =
        new(System.StringComparer.Ordinal);

    /// <summary>
    /// Resolves first, so the answer reflects the S1API suppliers and claims as they stand now.
    /// </summary>
    public static IReadOnlyDictionary<string, string> InUse { get { Resolve(); return Users(null); } }

    public static bool Deliver(string guid, string itemId, int quantity)
    {
        // Only the host in a loaded save changes stash contents, and a zero or negative quantity
        // is refused up front.
        if (!Session.InSave || !Session.IsHost || quantity <= 0) return false;
        try
        {
            var drops = Il2CppDeadDrop.DeadDrops;
            for (int i = 0; drops != null && i < drops.Count; i++)
            {
                var dd = drops[i];
                if (dd == null) continue;
                if (!string.Equals(dd.GUID.ToString(), guid, StringComparison.OrdinalIgnoreCase)) continue;
                var def = Il2CppScheduleOne.Registry.GetItem(itemId);
                // An unknown item id or a drop without storage ends the search with false instead
                // of trying another drop.
                if (def == null || dd.Storage == null) break;
                var carried = def.GetDefaultInstance(quantity);
                // Checked before inserting, so a full stash returns false and takes nothing.
                if (!dd.Storage.CanItemFit(carried, quantity)) return false;
                dd.Storage.InsertItem(carried, true);
                return true;
            }
        }
        catch (Exception e) { Core.Log?.Warning($"Delivering {itemId} to {NameOf(guid)}: {e.Message}"); }
        // Also reached when no drop has this guid or the game has no drop list.
        return false;
    }

    /// <summary>Every drop in use and by whom, leaving out one claim.</summary>
    private static Dictionary<string, string> Users(DeadDropClaim except)
    {
        // Sources are added in a fixed order and the first to name a drop keeps it: unclaimed
        // stashes from EldeLio, then S1API suppliers, then claims.
        var taken = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var w in EldeLio)
        {
            var guid = GuidOf(w.Drop);
            if (guid != null && !taken.ContainsKey(guid)) taken[guid] = w.Name + " (" + w.What + ")";
        }
        foreach (var kv in S1ApiSuppliers())
            if (!taken.ContainsKey(kv.Key)) taken[kv.Key] = kv.Value;
        // A claim with no Guid yet, one later in Resolve's order, is not counted, so it cannot
        // block a claim before it.
        foreach (var c in ModClaims)
            if (!ReferenceEquals(c, except) && c.Guid != null && !taken.ContainsKey(c.Guid))
                taken[c.Guid] = c.Mod?.Name + " (" + c.Purpose + ")";
        return taken;
    }

    private static Dictionary<string, string> S1ApiSuppliers()
    {
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!Installed.S1API) return found;
        try
        {
            // Found by reflection, so no reference to S1API is needed. The assembly must also
            // carry the NPC type, so another assembly whose name merely starts with S1API is
            // passed over.
            var api = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => (a.GetName().Name ?? "").StartsWith("S1API", StringComparison.OrdinalIgnoreCase) && a.GetType("S1API.Entities.NPC") != null);
            var field = api?.GetType("S1API.Entities.NPC")?.GetField("TypeToBuiltSupplierDefaults", BindingFlags.NonPublic | BindingFlags.Static);
            // With the field missing or not a dictionary, no suppliers are counted. Any exception
            // below likewise yields only what was found before it.
            if (field?.GetValue(null) is not IDictionary defaults) return found;
            foreach (DictionaryEntry kv in defaults)
            {
                var guid = kv.Value?.GetType().GetProperty("StashDeadDropGuid", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(kv.Value) as string;
                if (!string.IsNullOrEmpty(guid) && !found.ContainsKey(guid)) found[guid] = ((kv.Key as Type)?.Name ?? "an S1API supplier") + " (S1API supplier)";
            }
        }
        catch { }
        return found;
    }

    /// <summary>Gives every claim its drop: its preferred one when free, otherwise the next free one in the table.</summary>
    internal static void Resolve()
    {
        // Cleared first so a claim's old drop cannot block a claim earlier in the order, and the
        // result depends only on the current claims.
        foreach (var c in ModClaims) c.Guid = null;
        // Ordinal order by mod id, then purpose, makes the outcome independent of load order.
        foreach (var c in ModClaims.OrderBy(x => x.Mod?.Id, StringComparer.Ordinal).ThenBy(x => x.Purpose, StringComparer.Ordinal))
        {
            var taken = Users(c);
            // who holds the preferred drop and is named in both messages below.
            if (!taken.TryGetValue(c.Preferred, out var who)) { c.Guid = c.Preferred; continue; }
            // at is never -1 for claims filed through Claim, since Preferred always comes from the
            // table. Math.Max keeps the walk in range if it were.
            int at = Array.FindIndex(Table, d => string.Equals(d.Guid, c.Preferred, StringComparison.OrdinalIgnoreCase));
            // Walks forward with wraparound. With 25 entries and a taken preference at index 23,
            // it tries 24, 0, 1 and so on, reaching 23 itself at step 25, which is taken.
            for (int step = 1; step <= Table.Length && c.Guid == null; step++)
            {
                var next = Table[(Math.Max(at, 0) + step) % Table.Length];
                if (!taken.ContainsKey(next.Guid)) c.Guid = next.Guid;
            }
            // Keyed by the drop the claim ended on, so a move to a different drop is logged again.
            // The shortage key is built while Guid is still null, so a shortage is logged once per
            // mod and purpose.
            var said = c.Mod?.Id + "|" + c.Purpose + "|" + c.Guid;
            if (c.Guid == null)
            {
                // With no free drop, the claim shares its preference instead of going without.
                c.Guid = c.Preferred;
                if (Told.Add(said))
                {
                    Core.Log?.Warning($"{c.Mod?.Name}: every dead drop is taken; {c.Purpose} shares {NameOf(c.Preferred)} with {who}.");
                    Report.Problem($"No free dead drop for {c.Mod?.Name} ({c.Purpose})");
                }
            }
            else if (Told.Add(said))
                Core.Log?.Msg($"{c.Mod?.Name}: {NameOf(c.Preferred)} is used by {who}, so {c.Purpose} is at {NameOf(c.Guid)} instead.");
        }
    }

    /// <summary>
    /// Mod here holds the user's description, not a mod id, because unclaimed and S1API stashes
    /// have no Mod.
    /// </summary>
    internal static IEnumerable<Claim> AllClaims()
    {
        Resolve();
        foreach (var kv in Users(null))
            yield return new Claim { Mod = kv.Value, Kind = "deaddrop", What = "stash", Value = kv.Key };
    }

    internal static string Key(string s) => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
}
