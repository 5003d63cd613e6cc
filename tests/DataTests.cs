/*
 * Checks how a mod's data outlives a session. Settings go into MelonPreferences categories, and
 * save and player data go into one JSON file per mod, under the save folder's VelvoTo directory.
 * Each test makes a mod with Game.NewMod and loads a save with Game.Load, which returns the save
 * folder. It then changes values, calls Host.Save and Host.Leave, and reads the JSON back with the
 * helpers below. Each test uses its own mod id, so each reads and writes its own file name.
 */
using System.Text.Json.Nodes;
using MelonLoader;
using StandIn;
using Xunit;

namespace VelvoTo.Tests;

/// <summary>
/// The type stored under the save keys; its public fields become the JSON properties checked later,
/// as in entries.purse.data.Coins.
/// </summary>
public sealed class DataPurse { public int Coins; public string Note = ""; }
/// <summary>
/// Matches the "old" entry that the migration test writes but never opens until the end, when it
/// reads "Kept" back.
/// </summary>
public sealed class DataOld { public string Kept; }

public class DataTests
{
    /// <summary>
    /// For example, folder/VelvoTo/data-saver.json; the .bak, .tmp and .unreadable-* names the
    /// tests look for are this path with a suffix.
    /// </summary>
    static string FileOf(string folder, string modId) => Path.Combine(folder, "VelvoTo", modId + ".json");
    /// <summary>
    /// The cast throws when the root isn't a JSON object, so a malformed file fails the test here
    /// rather than on a later lookup.
    /// </summary>
    static JsonObject Read(string file) => (JsonObject)JsonNode.Parse(File.ReadAllText(file));
    static void Write(string folder, string modId, string text)
    {
        // The folder must exist before WriteAllText, which throws otherwise; tests use this to
        // plant a file before Game.Load reads it.
        Directory.CreateDirectory(Path.Combine(folder, "VelvoTo"));
        File.WriteAllText(FileOf(folder, modId), text);
    }

    [Fact]
    public void ModSettingsHaveOneCategoryAndComeBackAfterARestart()
    {
        var mod = Game.NewMod("Data Settings!", "data-settings");
        // The identifier is the display name with its space and "!" removed: "Data Settings!"
        // gives "DataSettings".
        Assert.Equal("DataSettings", mod.Settings.Identifier);
        Assert.Equal("Data Settings!", mod.Settings.DisplayName);
        var volume = mod.Setting("Volume", 3, "Volume level");
        // Asking again for the same name returns the existing setting, and its second default of 9
        // is ignored.
        Assert.Same(volume, mod.Setting("Volume", 9));
        Assert.Equal((3, "Volume level"), (volume.Value, volume.DisplayName));
        volume.Value = 7;
        // A new run of the loader: the preferences are saved, and the category is read back from the file.
        MelonPreferences.Save();
        MelonPreferences.Forget("DataSettings");
        // The new id still carries the same display name and so the same category; the saved 7
        // comes back, while the default stays 3.
        var again = Game.NewMod("Data Settings!", "data-settings-run2").Setting("Volume", 3);
        Assert.NotSame(volume, again);
        Assert.Equal((7, 3), (again.Value, again.DefaultValue));
        // A name with fewer than three letters or digits names its category from the id.
        Assert.Equal("datashort", Game.NewMod("D.S", "data-short").Settings.Identifier);
    }

    [Fact]
    public void SaveDataIsReadWhenASaveLoadsAndWrittenWhenTheGameSaves()
    {
        var mod = Game.NewMod("Data Saver", "data-saver", "1.4.0");
        var purse = mod.SaveData<DataPurse>("purse");
        var loaded = new List<int>();
        purse.Loaded += p => loaded.Add(p.Coins);
        var folder = Game.Load();
        Assert.True(purse.Ready);
        // Loading fills the entry with its default, so Loaded fires once with 0 coins.
        Assert.Equal(new[] { 0 }, loaded);
        purse.Value.Coins = 5;
        var order = new List<string>();
        // These record whether the file exists at each event: it is still absent during Saving and
        // present by Saved.
        Action saving = () => order.Add("saving:" + File.Exists(FileOf(folder, "data-saver")));
        Action saved = () => order.Add("saved:" + File.Exists(FileOf(folder, "data-saver")));
        Events.Saving += saving; Events.Saved += saved;
        try { Host.Save(); } finally { Events.Saving -= saving; Events.Saved -= saved; }
        Assert.Equal(new[] { "saving:False", "saved:True" }, order);
        var file = Read(FileOf(folder, "data-saver"));
        // The file's header holds the format, the library version, the mod id, its name and its
        // version.
        Assert.Equal((1, "1.0.0", "data-saver", "Data Saver", "1.4.0"), ((int)file["format"], (string)file["velvoto"], (string)file["mod"], (string)file["modName"], (string)file["modVersion"]));
        Assert.True(DateTime.TryParse((string)file["savedUtc"], out _));
        Assert.Equal(1, (int)file["entries"]["purse"]["version"]);
        Assert.Equal(5, (int)file["entries"]["purse"]["data"]["Coins"]);
        purse.Value.Coins = 6;
        Host.Save();
        // The second save kept the previous file as .bak, with 5 coins, while the main file now
        // holds 6, and it left no .tmp behind.
        Assert.Equal(5, (int)Read(FileOf(folder, "data-saver") + ".bak")["entries"]["purse"]["data"]["Coins"]);
        Assert.False(File.Exists(FileOf(folder, "data-saver") + ".tmp"));

        Host.Leave();
        Assert.False(purse.Ready);
        // Leaving drops the loaded value back to a fresh default and clears Ready until the next
        // load.
        Assert.Equal(0, purse.Value.Coins);
        Game.Load(folder);
        Assert.Equal(6, purse.Value.Coins);
        Assert.Equal(new[] { 0, 6 }, loaded);
        // Opened while the save is in: filled at once. Reset puts the default back for the next save.
        var late = mod.SaveData<DataPurse>("  purse  ");
        Assert.Same(purse, late);
        purse.Reset();
        Assert.Equal(0, purse.Value.Coins);
        Host.Save();
        Assert.Equal(0, (int)Read(FileOf(folder, "data-saver"))["entries"]["purse"]["data"]["Coins"]);
        Host.Leave();
    }

    [Fact]
    public void SaveDataKeepsUnopenedAndNewerEntriesAndRunsMigrationsInOrder()
    {
        var mod = Game.NewMod("Data Migrator", "data-migrator");
        var steps = new List<string>();
        // The steps are registered out of order, but they run by number: file version 1 with
        // target 3 runs step 1 (4 gold gives 40 coins, Note "1") and then step 2 (Note "1+2").
        var upgraded = mod.SaveData<DataPurse>("upgraded", 3)
            .Migration(2, n => { steps.Add("2"); n["Note"] = (string)n["Note"] + "+2"; })
            .Migration(1, n => { steps.Add("1"); n["Coins"] = (int)n["Gold"] * 10; n["Note"] = "1"; });
        // The file gives this entry no version, yet step 1 runs, so it is read as version 1. Step
        // 1 throws, step 2 never runs, and the value keeps the file's 2 coins.
        var stopped = mod.SaveData<DataPurse>("stopped", 3)
            .Migration(1, n => { steps.Add("fail"); throw new InvalidOperationException("data-migrator step"); })
            .Migration(2, n => { steps.Add("after fail"); n["Coins"] = 99; });
        // The file's version 2 is above this entry's 1, so the value stays at its default and a
        // warning is logged.
        var newer = mod.SaveData<DataPurse>("newer", 1);
        var folder = Game.NewFolder();
        Write(folder, "data-migrator", """
            { "format": 1, "entries": {
              "upgraded": { "version": 1, "data": { "Gold": 4 } },
              "stopped": { "data": { "Coins": 2 } },
              "newer": { "version": 2, "data": { "Coins": 8, "Extra": true } },
              "old": { "version": 1, "data": { "Kept": "yes" } } } }
            """);
        Game.Load(folder);
        Assert.Equal(new[] { "1", "2", "fail" }, steps);
        Assert.Equal((40, "1+2"), (upgraded.Value.Coins, upgraded.Value.Note));
        Assert.Equal(2, stopped.Value.Coins);
        Assert.Equal(0, newer.Value.Coins);
        Assert.True(Game.Logged("'newer' was written by a newer version of Data Migrator"));
        Assert.Contains(SelfCheck.Problems, p => p.Contains("data-migrator step"));
        newer.Value.Coins = 1;
        Host.Save();
        var entries = Read(FileOf(folder, "data-migrator"))["entries"];
        // An entry no code opened, and the newer one, are written back exactly as they were read,
        // even though Coins was set to 1 on the newer one.
        Assert.Equal("yes", (string)entries["old"]["data"]["Kept"]);
        Assert.Equal(2, (int)entries["newer"]["version"]);
        Assert.Equal((8, true), ((int)entries["newer"]["data"]["Coins"], (bool)entries["newer"]["data"]["Extra"]));
        Assert.Equal(3, (int)entries["upgraded"]["version"]);
        Assert.Equal(40, (int)entries["upgraded"]["data"]["Coins"]);
        // A key opened while the save is in is filled from the file at once.
        Assert.Equal("yes", mod.SaveData<DataOld>("old").Value.Kept);
        Host.Leave();
    }

    [Fact]
    public void AnUnreadableFileFallsBackToTheBackupElseStartsFreshAndIsSetAside()
    {
        var mod = Game.NewMod("Data Broken", "data-broken");
        var purse = mod.SaveData<DataPurse>("purse");
        var folder = Game.NewFolder();
        Write(folder, "data-broken", "{ not json");
        // The backup has no "format" field but is still accepted, and supplies 3 coins when the
        // main file isn't JSON.
        File.WriteAllText(FileOf(folder, "data-broken") + ".bak", """{ "entries": { "purse": { "version": 1, "data": { "Coins": 3 } } } }""");
        Game.Load(folder);
        Assert.Equal(3, purse.Value.Coins);
        Assert.True(Game.Logged("Data Broken: its saved data file couldn't be read"));
        Host.Leave();

        File.Delete(FileOf(folder, "data-broken") + ".bak");
        // This parses as JSON but isn't an object. With no backup left, the save starts fresh with
        // Ready true and reports a problem.
        Write(folder, "data-broken", "[1, 2]");
        Game.Load(folder);
        Assert.True(purse.Ready);
        Assert.Equal(0, purse.Value.Coins);
        Assert.Contains(SelfCheck.Problems, p => p == "Data Broken: saved data unreadable (not a VelvoTo data file)");
        purse.Value.Coins = 4;
        Host.Save();
        // The bad file is moved aside at the next save with its text unchanged; a second save adds
        // no further copy.
        var aside = Directory.GetFiles(Path.Combine(folder, "VelvoTo"), "data-broken.json.unreadable-*");
        Assert.Equal("[1, 2]", File.ReadAllText(Assert.Single(aside)));
        Assert.Equal(4, (int)Read(FileOf(folder, "data-broken"))["entries"]["purse"]["data"]["Coins"]);
        Host.Save();
        Assert.Single(Directory.GetFiles(Path.Combine(folder, "VelvoTo"), "data-broken.json.unreadable-*"));
        Host.Leave();
    }

    [Fact]
    public void PlayerDataIsKeptPerPlayerInTheSameFile()
    {
        var mod = Game.NewMod("Data Players", "data-players");
        var kits = mod.PlayerData<DataPurse>("kit");
        var folder = Game.Load(play: Play.HostWithGuest);
        Assert.True(kits.Ready);
        // Local is the same object as the entry for the host's id.
        Assert.Same(kits.For("76561190000000001"), kits.Local);
        kits.Local.Coins = 11;
        kits.For("Bob").Coins = 2;
        // Player names match without regard to case; Players keeps the first spelling used.
        Assert.Same(kits.For("bob"), kits.For("BOB"));
        // Both an empty name and null map to the "local" player.
        Assert.Same(kits.For(""), kits.For("local"));
        kits.For(null).Note = "local";
        Assert.Equal(new[] { "76561190000000001", "Bob", "local" }, kits.Players.OrderBy(p => p, StringComparer.Ordinal));
        Host.Save();
        // Every player sits in the one entry "players/kit", with data keyed by player id.
        var entry = Read(FileOf(folder, "data-players"))["entries"]["players/kit"];
        Assert.Equal(11, (int)entry["data"]["76561190000000001"]["Coins"]);
        Host.Leave();
        // Leaving forgets every player until the next load.
        Assert.Empty(kits.Players);
        Game.Load(folder, Play.HostWithGuest);
        Assert.Equal(11, kits.Local.Coins);
        Assert.Equal(2, kits.For("bob").Coins);
        Assert.Equal("local", kits.For("").Note);
        Host.Leave();
    }
}
