/*
 * Starts the framework the way the loader would and checks the core melon's setup: the ready line,
 * its melon info, default preferences, the key category, the built-in place claims, the count of
 * related mods found, and its own phone app.
 */
using MelonLoader;
using VelvoTo.Internal;
using Xunit;

namespace VelvoTo.Tests;

public class StartTests
{
    [Fact]
    public void CoreLoadedByTheLoaderIsReadyWithItsSettingsAndOwnApp()
    {
        Game.Start();
        Assert.True(Game.Logged("[VelvoTo] VelvoTo 1.0.0 (API level 1) ready for mods to build on."));
        // Single fails the test unless exactly one Core melon is registered.
        var core = MelonBase.RegisteredMelons.OfType<Core>().Single();
        Assert.Equal(("VelvoTo", Frame.Version), (core.Info.Name, core.Info.Version));
        Assert.Contains("EldeLio", core.Info.Author);
        var prefs = MelonPreferences.GetCategory("VelvoTo");
        // Defaults: developer keys off, the self-check written both to the log and to a file.
        Assert.False(prefs.GetEntry<bool>("DevKeys").Value);
        Assert.True(prefs.GetEntry<bool>("LogSelfCheck").Value);
        Assert.True(prefs.GetEntry<bool>("WriteSelfCheckFile").Value);
        Assert.NotNull(MelonPreferences.GetCategory("VelvoToKeys"));
        // Built-in claims, such as the Bayside places, are present from startup.
        Assert.Contains(Claims.All, c => c.Kind == "place" && c.Mod == "Bayside");
        Assert.True(Game.Logged("[VelvoTo] Found 0 EldeLio mod(s). VelvoTo works alongside all of them."));
        // FirstMod registered in its own OnInitializeMelon, so the framework's app was added after it.
        Assert.Contains(Phone.Apps, a => a.Owner == Core.SelfMod && a.Title == "VelvoTo");
    }
}
