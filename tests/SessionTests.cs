/*
 * Tests the mod registry, the session and clock readings, network roles, game events and the
 * installed-mods query. Each test loads or leaves a save through Game and Host, then checks what
 * Frame, Session, Clock, Events and SelfCheck report. Tests that subscribe to the static Events
 * unhook in a finally block, so later tests never run their handlers. The ids and log texts carry
 * names used only in this file, so matches can't come from another test's output.
 */
using MelonLoader;
using StandIn;
using UnityEngine;
using VelvoTo.Internal;
using Xunit;

namespace VelvoTo.Tests;

public class SessionTests
{
    [Fact]
    public void AModRegistersUnderItsMelonInfoWithACleanId()
    {
        var mod = Game.NewMod("Session Cool Mod", "  Session_Mod v2! ", "2.0.1", "Session author");
        // The requested id "  Session_Mod v2! " comes back as "session_mod.v2": trimmed and
        // lowercased, the space turned into a dot and the "!" dropped. Name, version and author
        // are kept exactly as given.
        Assert.Equal(("session_mod.v2", "Session Cool Mod", "2.0.1", "Session author"), (mod.Id, mod.Name, mod.Version, mod.Author));
        Assert.Same(mod, Frame.Find("session_mod.v2"));
        Assert.Contains(mod, Frame.Mods);
        // The same melon registering again gets its first Mod back, whatever id it asks for.
        Assert.Same(mod, Frame.Register(mod.Melon, "session.other"));

        // A second melon asking for an id that is already taken gets "-2" appended, and a
        // self-check problem names both the contested id and the newcomer.
        var second = Game.NewMod("Session Copy Mod", "session_mod.v2");
        Assert.Equal("session_mod.v2-2", second.Id);
        Assert.Same(second, Frame.Find("session_mod.v2-2"));
        Assert.Contains(SelfCheck.Problems, p => p.Contains("'session_mod.v2'") && p.Contains("Session Copy Mod"));

        // Each mod's log lines are prefixed with its display name; warnings and errors add
        // "Warning:" or "Error:" after the prefix.
        mod.Log("session says hello");
        mod.Warn("session warns");
        mod.Error("session fails");
        Assert.True(Game.Logged("[Session Cool Mod] session says hello"));
        Assert.True(Game.Logged("[Session Cool Mod] Warning: session warns"));
        Assert.True(Game.Logged("[Session Cool Mod] Error: session fails"));

        // Safely returns true when the action finishes and false when it throws. A throw also adds
        // one to Faults and logs a warning under the framework's prefix, with the mod name, the
        // task text, the exception type and its message.
        int faults = mod.Faults;
        Assert.True(mod.Safely("session calm work", () => { }));
        Assert.False(mod.Safely("session bad work", () => throw new InvalidOperationException("session boom")));
        Assert.Equal(faults + 1, mod.Faults);
        Assert.True(Game.Logged("[VelvoTo] Warning: [Session Cool Mod] session bad work failed: InvalidOperationException: session boom"));
    }

    [Fact]
    public void SessionAndClockAnswerFromTheGame()
    {
        // Game.Load returns the save folder. The loaded save is slot 1, its clock at 7:00 on day
        // 0, a Monday.
        var folder = Game.Load();
        Assert.True(Session.InSave);
        Assert.False(Session.InMenu);
        Assert.Equal((folder, 1, "Westside Traders"), (Session.SaveFolder, Session.SaveSlot, Session.SaveName));
        Assert.Equal(("76561190000000001", "Sam"), (Session.LocalPlayerId, Session.LocalPlayerName));
        Assert.Equal(new[] { "76561190000000001" }, Session.PlayerIds);
        // Time is the clock as hhmm, so 7:00 reads 700, and MinuteOfDay is 7 * 60 = 420.
        Assert.Equal((700, 7, 0, 420, 0), (Clock.Time, Clock.Hour, Clock.Minute, Clock.MinuteOfDay, Clock.Day));
        Assert.Equal(("Monday", false, "7:00 AM"), (Clock.Weekday, Clock.IsNight, Clock.Text));
        // Between takes hhmm bounds. 600 to 1200 holds 700, while 2300 to 600 runs across midnight
        // and leaves 7:00 out.
        Assert.True(Clock.Between(600, 1200));
        Assert.False(Clock.Between(2300, 600));

        // From 7:00 on Monday to 1:30 on Tuesday.
        Host.PassTime(18 * 60 + 30);
        // 7:00 plus 1110 minutes is 25:30, which rolls over to 1:30 on day 1, so Time reads 130.
        Assert.Equal((130, 1, 30, 1), (Clock.Time, Clock.Hour, Clock.Minute, Clock.Day));
        Assert.Equal(("Tuesday", true, "1:30 AM"), (Clock.Weekday, Clock.IsNight, Clock.Text));
        // The range that wraps past midnight now holds 130 and the daytime one doesn't. Equal
        // bounds make an empty range, false even at that exact time.
        Assert.True(Clock.Between(2300, 600));
        Assert.False(Clock.Between(600, 2300));
        Assert.False(Clock.Between(130, 130));

        // After leaving, the clock reads -1 and the folder null, so even the whole-day range 0 to
        // 2400 holds nothing.
        Host.Leave();
        Assert.False(Session.InSave);
        Assert.True(Session.InMenu);
        Assert.Equal((-1, -1, null), (Clock.Time, Clock.Hour, Session.SaveFolder));
        Assert.False(Clock.Between(0, 2400));
    }

    [Fact]
    public void TheRoleFollowsTheNetworkAndTheHostWritesModData()
    {
        var mod = Game.NewMod("Session Role Mod", "session.role");
        // The handle's Value is what a host save writes to the mod's JSON file.
        var data = mod.SaveData<RoleData>("role");

        Game.Load(play: Play.Solo);
        Assert.Equal((NetRole.SinglePlayer, true, false, false), (Session.Role, Session.IsHost, Session.IsGuest, Session.IsCoop));

        var folder = Game.Load(play: Play.HostWithGuest);
        Assert.Equal((NetRole.Host, true, false, true), (Session.Role, Session.IsHost, Session.IsGuest, Session.IsCoop));
        Assert.Equal(2, Session.PlayerIds.Count);
        // The self-check report names the save and the host role.
        Assert.Contains("(Westside Traders), Host,", SelfCheck.Run());
        data.Value.Note = "written by the co-op host";
        Host.Save();
        // The file is named after the mod id and sits in a VelvoTo folder inside the save folder.
        Assert.Contains("written by the co-op host", File.ReadAllText(Path.Combine(folder, "VelvoTo", "session.role.json")));

        // A guest has no save folder of its own, so the later save must leave no VelvoTo folder in
        // the folder this load returned.
        var guestFolder = Game.Load(play: Play.Guest);
        Assert.Equal((NetRole.Guest, false, true, true), (Session.Role, Session.IsHost, Session.IsGuest, Session.IsCoop));
        Assert.Null(Session.SaveFolder);
        Host.Save();
        Assert.False(Directory.Exists(Path.Combine(guestFolder, "VelvoTo")));

        // With no save loaded, the role is None and every role flag is false.
        Host.Leave();
        Assert.Equal((NetRole.None, false, false, false), (Session.Role, Session.IsHost, Session.IsGuest, Session.IsCoop));
    }

    /// <summary>
    /// Save data shape for the role test; the public Note field is the text the host save must put
    /// in the JSON file.
    /// </summary>
    public sealed class RoleData { public string Note; }

    [Fact]
    public void EventsFollowTheGameFromMenuToQuitting()
    {
        Game.Load();
        Host.PassTime(18 * 60); // to 1:00 at night, so the next save starts in the morning
        var heard = new List<string>();
        var at = new Dictionary<string, float>();
        // Note records each event's order and its unscaled time, so the gap between loading and
        // loaded can be measured.
        void Note(string what) { heard.Add(what); at[what] = Time.unscaledTime; }
        Action menu = () => Note("menu"), loading = () => Note("loading"), loaded = () => Note("loaded"),
            saving = () => Note("saving"), saved = () => Note("saved"), exited = () => Note("exited"),
            quitting = () => Note("quitting"), night = () => Note("night"), morning = () => Note("morning");
        Action<int> minute = t => Note("minute " + t), hour = h => Note("hour " + h), day = d => Note("day " + d);
        Events.MainMenu += menu; Events.SaveLoading += loading; Events.SaveLoaded += loaded;
        Events.Saving += saving; Events.Saved += saved; Events.SaveExited += exited; Events.Quitting += quitting;
        Events.MinutePassed += minute; Events.HourPassed += hour; Events.NewDay += day;
        Events.NightFell += night; Events.MorningCame += morning;
        try
        {
            // Leaving raises SaveExited before MainMenu.
            Host.Leave();
            Assert.Equal(new[] { "exited", "menu" }, heard);

            heard.Clear();
            Host.LoadSave(Game.NewFolder());
            // The first reading in the new save (7:00, day) raises nothing, though the last one was at night.
            Assert.Equal(new[] { "loading", "loaded" }, heard);
            // Loaded follows loading by 1.5 to 2 seconds of unscaled time.
            Assert.InRange(at["loaded"] - at["loading"], 1.5f, 2f);

            heard.Clear();
            Host.Save();
            Assert.Equal(new[] { "saving", "saved" }, heard);

            // The new save starts at 7:00. 659 minutes bring it to 17:59 with the events heard on
            // the way cleared, so only the step to 18:00 is checked: minute 1800, hour 18, then
            // NightFell.
            Host.PassTime(659);
            heard.Clear();
            Host.PassTime(1);
            Assert.Equal(new[] { "minute 1800", "hour 18", "night" }, heard);
            // 18:00 plus 359 minutes is 23:59. The step to midnight raises minute 0 and hour 0,
            // then NewDay with day 1.
            Host.PassTime(359);
            heard.Clear();
            Host.PassTime(1);
            Assert.Equal(new[] { "minute 0", "hour 0", "day 1" }, heard);
            // 0:00 plus 359 minutes is 5:59. At 6:00 the morning event follows the minute and hour
            // events.
            Host.PassTime(359);
            heard.Clear();
            Host.PassTime(1);
            Assert.Equal(new[] { "minute 600", "hour 6", "morning" }, heard);

            heard.Clear();
            Host.Leave();
            // Quitting comes after the exit and menu events raised by leaving.
            Host.Quit();
            Assert.Equal(new[] { "exited", "menu", "quitting" }, heard);
        }
        finally
        {
            // The handlers are unhooked even when an assertion fails, so the static events don't
            // keep calling into a finished test.
            Events.MainMenu -= menu; Events.SaveLoading -= loading; Events.SaveLoaded -= loaded;
            Events.Saving -= saving; Events.Saved -= saved; Events.SaveExited -= exited; Events.Quitting -= quitting;
            Events.MinutePassed -= minute; Events.HourPassed -= hour; Events.NewDay -= day;
            Events.NightFell -= night; Events.MorningCame -= morning;
        }
    }

    [Fact]
    public void AHandlerThatKeepsThrowingIsSwitchedOff()
    {
        Game.Load();
        int calls = 0;
        // It works once, on its 25th call, so the count of failures in a row starts again from there.
        Action<int> bad = _ => { if (++calls != 25) throw new InvalidOperationException("session clock broke"); };
        Events.MinutePassed += bad;
        try
        {
            // Sixty minute events pass. Calls 1 to 24 fail and call 25 succeeds, which resets the
            // run. Calls 26 to 50 fail, which is 25 in a row, so the handler is switched off and
            // minutes 51 to 60 never reach it.
            Host.PassTime(60);
            Assert.Equal(50, calls);
            // The message and the self-check problem both name First Mod as the handler's owner.
            Assert.True(Game.Logged("[First Mod] its minute passed handler failed 25 times in a row and has been switched off until the game restarts."));
            Assert.Contains("First Mod: minute passed handler switched off after 25 failures", SelfCheck.Problems);
        }
        finally { Events.MinutePassed -= bad; }
    }

    [Fact]
    public void InstalledReadsTheLoadedMelonsAndTheFrameworkKeepsItsOwnKeys()
    {
        Game.NewMod("Session Neighbour", "session.neighbour");
        // Mods are matched by display name regardless of case, and the framework's own melon
        // counts as installed.
        Assert.True(Installed.Mod("session neighbour"));
        Assert.True(Installed.Mod("VelvoTo"));
        Assert.False(Installed.Mod("Session Nobody"));
        // None of the named neighbouring mods is loaded here.
        Assert.False(Installed.S1API);
        Assert.False(Installed.FortifyYourBase);
        Assert.False(Installed.ModSettings);
        Assert.False(Installed.AnyListedOrders);
        Assert.Equal(1, Frame.InstalledApiLevel);
        Assert.Equal(KeyCode.E, Frame.UseKey);

        // DevKeys follows the preference entry as soon as it changes. The finally block puts it
        // back to false for later tests.
        var devKeys = MelonPreferences.GetCategory("VelvoTo").GetEntry<bool>("DevKeys");
        Assert.False(Frame.DevKeys);
        devKeys.Value = true;
        try { Assert.True(Frame.DevKeys); }
        finally { devKeys.Value = false; }
        Assert.False(Frame.DevKeys);
    }
}
