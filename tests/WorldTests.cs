/*
 * Tests products, shop listings, world claims, dead drops and the self-check on the test host.
 * Most tests load a save and wait set seconds, since products and the self-check are timed from
 * the load. Log checks first take a mark in the shared log, so that only lines written after it
 * can satisfy them.
 */
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using MelonLoader.Utils;
using StandIn;
using UnityEngine;
using Xunit;
using GameRegistry = Il2CppScheduleOne.Registry;
using GameDeadDrop = Il2CppScheduleOne.Economy.DeadDrop;

namespace VelvoTo.Tests;

/// <summary>Products, shop listings, world claims, dead drops and the self-check, played on the stand-in host.</summary>
public class WorldTests
{
    /// <summary>
    /// Returns how many log lines exist now. The lock on the shared list keeps this read from
    /// overlapping other code that locks the same list.
    /// </summary>
    static int Mark() { lock (MelonLogger.Lines) return MelonLogger.Lines.Count; }
    /// <summary>
    /// Looks only at lines after the mark, so text from earlier tests can't satisfy the check.
    /// </summary>
    static bool LoggedSince(int mark, string text) { lock (MelonLogger.Lines) return MelonLogger.Lines.Skip(mark).Any(l => l.Contains(text)); }

    [Fact]
    public void ProductIsMadeSixSecondsIntoASaveThenListedPricedAndGiven()
    {
        var mod = Game.NewMod("World Grower", "world_grower");
        var kush = mod.Product("world_kush").Name("World Kush").Kind(ProductKind.Weed).Effects("Calming", "world_bogus")
            .Colors(Color.red, Color.blue).Price(60).Register();
        var mark = Mark();
        Game.Load();
        // Loading takes 1.5 s and the product follows 6 s later, about 7.5 s after Load. At 4 s it
        // is still starting; at 8 s it exists.
        Host.Wait(4);   // the save is in 1.5 s after loading; the product comes 6 s after that
        Assert.Equal(("starting", false), (kush.State, kush.Exists));
        Host.Wait(4);
        Assert.Equal("made in this save", kush.State);
        var def = GameRegistry.GetItem<ProductDefinition>("world_kush");
        Assert.Equal(("World Kush", EDrugType.Marijuana), (def.Name, def.DrugType));
        // "Calming" is kept in lowercase and the unknown effect is dropped, with a log line
        // listing the known ones.
        Assert.Equal(new[] { "calming" }, def.Properties);
        // The first of the given colours becomes the weed's main colour.
        Assert.Equal((Color32)Color.red, ((WeedAppearanceSettings)def.Appearance).MainColor);
        Assert.True(LoggedSince(mark, "'world_bogus' isn't an effect the game knows; skipped. Known effects: calming, energizing"));
        Assert.True(kush.Listed);
        Assert.Contains(def, ProductManager.DiscoveredProducts);
        Assert.Equal(60f, ProductManager.Instance.Prices["world_kush"]);
        // Give puts the units into the player's inventory.
        Assert.True(kush.Give(2));
        Assert.Equal(2u, Host.Pockets.GetAmountOfItem("world_kush"));
    }

    [Fact]
    public void ProductKindsStatesAndRolesAndATakenIdIsRefused()
    {
        var mod = Game.NewMod("World Chemist", "world_chemist");
        var meth = mod.Product("world_ice").Kind(ProductKind.Meth).Register();
        var coke = mod.Product("world_snow").Kind(ProductKind.Cocaine).Register();
        var caps = mod.Product("world_caps").Kind(ProductKind.Shrooms).Colors(Color.white, Color.gray, Color.red).Price(0.5f).Register();
        var mark = Mark();
        // Ids are compared regardless of case, so "WORLD_ICE" clashes with "world_ice". The later
        // registration is skipped and the clash recorded.
        Game.NewMod("World Copycat", "world_copycat").Product("WORLD_ICE").Register();
        Assert.True(LoggedSince(mark, "World Copycat: the product id 'WORLD_ICE' is already used by World Chemist; skipped."));
        Assert.Contains("Product id clash 'WORLD_ICE'", SelfCheck.Problems);

        // A guest waits for the host's product and makes none of its own.
        Game.Load(play: Play.Guest);
        Host.Wait(9);
        Assert.Equal(("waiting for the host", false), (meth.State, meth.Exists));

        Game.Load(play: Play.HostWithGuest);
        Host.Wait(9);
        Assert.Equal(EDrugType.Methamphetamine, GameRegistry.GetItem<ProductDefinition>("world_ice").DrugType);
        Assert.Equal(EDrugType.Cocaine, GameRegistry.GetItem<ProductDefinition>("world_snow").DrugType);
        var spots = (ShroomAppearanceSettings)GameRegistry.GetItem<ProductDefinition>("world_caps").Appearance;
        // With three colours, the shroom gets spots, coloured with the third.
        Assert.Equal((true, (Color32)Color.red), (spots.HasSpots, spots.SpotsColor));
        // The asked price of 0.5 is stored as 1.
        Assert.Equal(1f, ProductManager.Instance.Prices["world_caps"]);

        // In the next save it is there already: listed again, its price left as the save has it.
        Game.Load();
        Host.Wait(9);
        Assert.Equal(("in the save", true), (caps.State, caps.Listed));
        Assert.False(ProductManager.Instance.Prices.ContainsKey("world_caps"));
        Game.Load(play: Play.Guest);
        Host.Wait(9);
        // On a guest the product counts as coming from the host.
        Assert.Equal("from the host", coke.State);
    }

    [Fact]
    public void ShopOffersAreListedWhereTheyAreNamedWithdrawnAndWait()
    {
        var mod = Game.NewMod("World Hardware", "world_hardware");
        mod.Item("world_lamp").Name("World Lamp").Register();
        Game.Load();
        // Shops.Hardware puts the lamp in every shop whose name contains "Hardware", with the
        // given price, stock, restock rate and no delivery.
        var lamp = Shops.Sell(mod, "world_lamp", Shops.Hardware, 12f, 4, Restock.Weekly, deliverable: false);
        var pills = Shops.Sell(mod, "paracetamol", Shops.Everywhere);
        var ghost = Shops.Sell(mod, "world_ghost", Shops.GasMarts);
        Host.Frame();
        var shops = Internal.Shops.AllShops();
        Assert.Equal(shops.Where(s => s.ShopName.Contains("Hardware")).Select(s => s.ShopName), lamp.InShops);
        var listing = shops.First(s => s.ShopName.Contains("Hardware")).Listings.Single(l => l.Item.ID == "world_lamp");
        Assert.Equal((12f, 4, ShopListing.ERestockRate.Weekly, false), (listing.Price, listing.DefaultStock, listing.RestockRate, listing.CanBeDelivered));
        Assert.Equal(Shops.Names, pills.InShops);
        // Without a price, paracetamol is listed at 5 in the first shop.
        Assert.Equal(5f, shops[0].Listings.Single(l => l.Item.ID == "paracetamol").Price);
        // An item the game doesn't know isn't listed anywhere; the report shows it as waiting for
        // the item.
        Assert.Empty(ghost.InShops);

        pills.Withdraw();
        // Withdrawing removes both the listings and their UI rows from every shop.
        Assert.DoesNotContain(shops, s => s.Listings.Any(l => l.Item.ID == "paracetamol") || s.listingUI.Any(u => u.Listing.Item.ID == "paracetamol"));
        var report = SelfCheck.Run();
        Assert.Contains($"Shop listings: {Internal.Shops.Placed} placed, {Internal.Shops.Waiting} waiting", report);
        Assert.Contains("world_ghost (World Hardware): waiting for the item", report);
        Assert.Contains("paracetamol (World Hardware): withdrawn", report);

        // Every save has new shops: the lamp goes in again, once a shop; the withdrawn offer never.
        Game.Load();
        var west = Shops.Sell(mod, "world_lamp", "Gas-Mart (West)");
        Host.Wait(3);
        // Three seconds into the new save there are exactly two lamp listings at 12, so the lamp
        // isn't listed twice in a shop.
        Assert.Equal(2, Internal.Shops.AllShops().Sum(s => s.Listings.Count(l => l.Item.ID == "world_lamp" && l.Price == 12f)));
        Assert.Equal(new[] { "Gas-Mart (West)" }, west.InShops);
        // A withdrawn offer stays out of later saves.
        Assert.Empty(pills.InShops);
    }

    [Fact]
    public void PlaceClaimsReportClashesWithinTheMarginAndAreReleased()
    {
        var mod = Game.NewMod("World Builder", "world_builder");
        var other = Game.NewMod("World Neighbour", "world_neighbour");
        mod.Key("world_build", "build", KeyCode.F3);
        var mark = Mark();
        // The 5 m shed is near a built-in Bayside claim, so the clash is returned, logged and
        // added to the self-check problems.
        var shed = mod.ClaimPlace("world shed", new Vector3(-100, 0, -140), 5);
        Assert.Equal("Bayside island town", Assert.Single(shed.Clashes).What);
        Assert.True(LoggedSince(mark, "World Builder's world shed is close to: Bayside: Bayside island town"));
        Assert.Contains("Place clash: World Builder's world shed vs Bayside Bayside island town", SelfCheck.Problems);

        // Claims.All lists places, keys (the game's built-in ones and each mod's own) and dead
        // drops together.
        var all = Claims.All;
        Assert.Contains(all, c => c.Kind == "place" && c.Mod == "World Builder" && c.What == "world shed");
        Assert.Contains(all, c => c.Kind == "key" && c.BuiltIn && c.Mod == "the game" && c.What == "hotbar");
        Assert.Contains(all, c => c.Kind == "key" && !c.BuiltIn && c.Mod == "World Builder" && c.What == "build");
        Assert.Contains(all, c => c.Kind == "deaddrop" && c.Value == DeadDrops.GuidOf("Gazebo"));

        var near = new Vector3(-100, 0, -130);
        // Clashing leaves out claims by the named mod, matching the name regardless of case.
        Assert.Contains(Claims.Clashing(near, 1, other.Name), c => c.What == "world shed");
        Assert.DoesNotContain(Claims.Clashing(near, 1, "world builder"), c => c.What == "world shed");   // never with its own
        // After release, the shed no longer shows up for anyone.
        Claims.Release(mod, shed.Claim.What);
        Assert.DoesNotContain(Claims.Clashing(near, 1), c => c.What == "world shed");
    }

    [Fact]
    public void PlaceClashesCountThePlanOnTheGroundAndHeightAboveAHundredMetres()
    {
        var mod = Game.NewMod("World Flyer", "world_flyer");
        // 60 m up is still the ground: in plan it is on the boxing club door.
        Assert.Contains(Claims.Clashing(new Vector3(-146, 60, 77), 1), c => c.What.StartsWith("Iron Bell Boxing Club door"));
        // 400 m up the height counts: neither the door below nor the arena 120 m above is near.
        Assert.DoesNotContain(Claims.Clashing(new Vector3(-146, 400, 74), 10), c => c.Mod == "Prize Fighter");
        // The margin is strict: 10 + 10 + 5 m apart is clear, a little closer is not.
        mod.ClaimPlace("world pad", new Vector3(500, 0, 500), 10);
        Assert.True(Claims.IsFree(new Vector3(525, 0, 500), 10));
        Assert.False(Claims.IsFree(new Vector3(524.9f, 0, 500), 10));
        // A place stated again under the same name is moved, not doubled.
        mod.ClaimPlace("world pad", new Vector3(800, 0, 800), 10);
        Assert.True(Claims.IsFree(new Vector3(500, 0, 500), 10));
    }

    [Fact]
    public void DeadDropsGoToThePreferredThenTheNextFreeAndTakeDeliveries()
    {
        var late = Game.NewMod("World Stash B", "world_stash_b");
        var early = Game.NewMod("World Stash A", "world_stash_a");
        var mark = Mark();
        // Dead-drop names are matched in any spelling: both forms become
        // BehindRandysBaitAndTackle.
        var b = late.ClaimDeadDrop("crates", "behind_randys_bait_and_tackle");
        var a = early.ClaimDeadDrop("crates", "Behind Randy's Bait and Tackle");
        // Claims are settled by mod id, not by who asked first.
        Assert.Equal(("BehindRandysBaitAndTackle", false), (a.Name, a.Moved));
        Assert.Equal(("BehindBank", true), (b.Name, b.Moved));
        Assert.True(LoggedSince(mark, "World Stash B: BehindRandysBaitAndTackle is used by World Stash A (crates), so crates is at BehindBank instead."));
        Assert.Equal("World Stash B (crates)", DeadDrops.InUse[b.Guid]);
        // GuidOf accepts a guid in any case and returns null for an unknown name.
        Assert.Equal(a.Guid, DeadDrops.GuidOf(a.Guid.ToUpperInvariant()));
        Assert.Null(DeadDrops.GuidOf("world nowhere"));

        Game.Load();
        var skate = DeadDrops.GuidOf("Skate Park");
        var storage = GameDeadDrop.DeadDrops.First(d => d.DeadDropName == "SkatePark").Storage;
        Assert.True(DeadDrops.Deliver(skate, "paracetamol", 3));
        Assert.Equal(3, storage.Contents.Amount("paracetamol"));
        // Sixty units fit, so 61 is refused and nothing is added; the stored 3 stay.
        Assert.False(DeadDrops.Deliver(skate, "paracetamol", 61));   // six stacks of ten hold sixty
        Assert.Equal(3, storage.Contents.Amount("paracetamol"));
        // Deliveries are refused on a guest and with no save loaded.
        Game.Load(play: Play.Guest);
        Assert.False(DeadDrops.Deliver(skate, "paracetamol", 1));
        Host.Leave();
        Assert.False(DeadDrops.Deliver(skate, "paracetamol", 1));
    }

    [Fact]
    public void WhenEveryDeadDropIsTakenAClaimSharesItsPreferredOne()
    {
        // Its id sorts after the others', so only its own claims are pushed along.
        var mod = Game.NewMod("World Hoarder", "world_zz_hoarder");
        DeadDropClaim last = null;
        // Claims until one lands unmoved, up to 26 tries. Once every drop is taken, the last claim
        // shares its preferred Gazebo, and both a log line and a self-check problem say so.
        for (int i = 0; i < 26 && (last == null || last.Moved); i++) last = mod.ClaimDeadDrop("world_pile" + i.ToString("00"), "Gazebo");
        Assert.Equal("Gazebo", last.Name);
        Assert.True(Game.Logged($"World Hoarder: every dead drop is taken; {last.Purpose} shares Gazebo with DMT Lab (supplier's stash)."));
        Assert.Contains($"No free dead drop for World Hoarder ({last.Purpose})", SelfCheck.Problems);
    }

    [Fact]
    public void SelfCheckGoesToTheLogAndTheFile25SecondsIntoASaveUnlessTurnedOff()
    {
        // The self-check file goes in VelvoTo under the loader's user data folder. It is deleted
        // first, so only this load can create it.
        var file = Path.Combine(MelonEnvironment.UserDataDirectory, "VelvoTo", "SelfCheck.txt");
        var prefs = MelonPreferences.GetCategory("VelvoTo");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.Delete(file);
        var mark = Mark();
        Game.Load();
        // The save starts half a second before Load returns, so this check runs at 23.5 s, before
        // the file appears, and the next at 25.5 s, after it is written.
        Host.Wait(23);   // the save is in half a second before Load returns
        Assert.False(File.Exists(file));
        Host.Wait(2);
        Assert.True(LoggedSince(mark, "[VelvoTo] Self-check: "));
        var text = File.ReadAllText(file);
        // The file holds exactly the self-check text, with every section listed below.
        Assert.Equal(SelfCheck.Text, text);
        foreach (var part in new[] { "Save: slot 1 (Westside Traders)", "Also installed:", "Mods on VelvoTo:", "Saved data:", "Items:", "Shop listings:", "Products:", "Dead drops", "Keys:", "Places claimed:", "Phone pages:" })
            Assert.Contains(part, text);

        try
        {
            // With both settings off, a full 26 s in a save produce neither the log line nor the
            // file.
            prefs.GetEntry<bool>("LogSelfCheck").Value = false;
            prefs.GetEntry<bool>("WriteSelfCheckFile").Value = false;
            File.Delete(file);
            mark = Mark();
            Game.Load();
            Host.Wait(26);
            Assert.False(LoggedSince(mark, "Self-check: "));
            Assert.False(File.Exists(file));
        }
        finally
        {
            // The defaults are restored even if an assertion fails, so other tests still get the
            // self-check.
            prefs.GetEntry<bool>("LogSelfCheck").Value = true;
            prefs.GetEntry<bool>("WriteSelfCheckFile").Value = true;
        }
    }
}
