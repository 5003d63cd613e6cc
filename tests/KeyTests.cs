using Il2CppScheduleOne;
using MelonLoader;
using MelonLoader.Utils;
using StandIn;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VelvoTo.Internal;
using Xunit;

namespace VelvoTo.Tests;

public class KeyTests
{
    /// <summary>Holds these keys down for one frame, reads what is asked while they are down, then lets go.</summary>
    static T WhileHeld<T>(Func<T> read, params KeyCode[] keys)
    {
        foreach (var k in keys) Input.Press(k);
        Host.Frame();
        var seen = read();
        foreach (var k in keys) Input.Release(k);
        Host.Frame();
        return seen;
    }

    static string StoredKeys() => File.ReadAllText(MelonPreferences.FilePath);

    [Fact]
    public void KeyFiresOnItsExactComboAndIsStoredAsText()
    {
        var mod = Game.NewMod("Key Test Stash", "keytest-stash");
        var open = mod.Key("open", "Open the stash", KeyCode.K, KeyMods.Ctrl);
        int fired = 0;
        open.Pressed += () => fired++;
        Game.Load();

        Host.Tap(KeyCode.K, KeyCode.LeftControl);
        Assert.Equal(1, fired);
        // Ctrl+Shift+K is not Ctrl+K, though the key is held with at least its modifiers.
        Assert.True(WhileHeld(() => open.Held, KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.K));
        Host.Tap(KeyCode.K);
        Assert.Equal(1, fired);

        open.Rebind(KeyCode.F2, KeyMods.Ctrl | KeyMods.Shift);
        // The entry's name joins the mod id, with '-' turned into '_', and the key's name:
        // "keytest_stash" plus "open".
        Assert.Contains("keytest_stash_open = \"Ctrl+Shift+F2\"", StoredKeys());
        // Right-hand modifiers count the same as the left-hand ones.
        Host.Tap(KeyCode.F2, KeyCode.RightShift, KeyCode.RightControl);
        Assert.Equal(2, fired);
        open.ResetToDefault();
        Assert.Contains("keytest_stash_open = \"Ctrl+K\"", StoredKeys());
    }

    [Fact]
    public void CtrlCombosFireWhereOnlyTheInputSystemReadsKeys()
    {
        var mod = Game.NewMod("Key Test Input System", "keytest-inputsystem");
        var quit = mod.Key("quit", "Quit the job", KeyCode.Q, KeyMods.Ctrl);
        int fired = 0;
        quit.Pressed += () => fired++;
        Game.Load();

        var keyboard = Keyboard.current;
        // With legacy input disabled, the combo can only be seen through the Input System
        // keyboard, pressed here with the right Ctrl.
        Input.Disabled = true;
        try
        {
            keyboard.Press(Key.RightCtrl);
            keyboard.Press(Key.Q);
            Host.Frame();
            Assert.Equal((1, true), (fired, quit.Held));
        }
        finally
        {
            keyboard.Release(Key.RightCtrl);
            keyboard.Release(Key.Q);
            Host.Frame();
            // The framework keeps reading the Input System once the legacy input has failed; the
            // other tests press keys through the legacy input.
            Input.Disabled = false;
            typeof(KeyInput).GetField("_legacyBroken", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, false);
        }
    }

    [Fact]
    public void KeysKeepQuietWhileTypingAndDevKeysWaitForTheSetting()
    {
        var mod = Game.NewMod("Key Test Quiet", "keytest-quiet");
        var jump = mod.Key("jump", "Jump", KeyCode.J, KeyMods.Alt);
        // Same combo as jump, but devOnly.
        var debug = mod.Key("debug", "Debug view", KeyCode.J, KeyMods.Alt, devOnly: true);
        int jumps = 0, debugs = 0;
        jump.Pressed += () => jumps++;
        debug.Pressed += () => debugs++;
        Game.Load();

        var events = new GameObject("KeyTestEvents").AddComponent<EventSystem>();
        var before = EventSystem.current;
        try
        {
            // The first tap is made while the game's typing flag is set.
            GameInput.IsTyping = true;
            Host.Tap(KeyCode.J, KeyCode.LeftAlt);
            GameInput.IsTyping = false;
            // Next, a legacy InputField and then a TMP input field are each selected and tapped.
            // The temporary EventSystem is made current so its selection is what the framework
            // sees, and the previous one comes back in finally.
            EventSystem.current = events;
            foreach (var field in new Component[] { new GameObject("Chat").AddComponent<InputField>(), new GameObject("Search").AddComponent<Il2CppTMPro.TMP_InputField>() })
            {
                events.SetSelectedGameObject(field.gameObject);
                Host.Tap(KeyCode.J, KeyCode.LeftAlt);
            }
        }
        finally { GameInput.IsTyping = false; EventSystem.current = before; }
        // None of the three taps reached jump.
        Assert.Equal(0, jumps);

        Host.Tap(KeyCode.J, KeyCode.LeftAlt);
        // Out of typing, jump fires, while the dev key stays silent because DevKeys is off.
        Assert.Equal((1, 0), (jumps, debugs));
        var devKeys = MelonPreferences.GetCategory("VelvoTo").GetEntry<bool>("DevKeys");
        // With DevKeys on, both keys fire on one tap; the setting is switched off again in
        // finally.
        devKeys.Value = true;
        try { Host.Tap(KeyCode.J, KeyCode.LeftAlt); }
        finally { devKeys.Value = false; }
        Assert.Equal((2, 1), (jumps, debugs));
        // A mod's dev key and its own plain key on the same combo don't clash.
        Assert.Empty(jump.Conflicts);
    }

    [Fact]
    public void ConflictsNameOtherModsAndSeededClaimsAndAreWarnedOnce()
    {
        var first = Game.NewMod("Key Test Clash One", "keytest-clash-one");
        var second = Game.NewMod("Key Test Clash Two", "keytest-clash-two");
        var mine = first.Key("map", "Map", KeyCode.J, KeyMods.Ctrl | KeyMods.Alt);
        var theirs = second.Key("map", "Big map", KeyCode.J, KeyMods.Ctrl | KeyMods.Alt);
        second.Key("map", "Big map", KeyCode.J, KeyMods.Ctrl | KeyMods.Alt);
        // Each side's conflict names the other mod and that key's description.
        Assert.Equal(new[] { "Key Test Clash Two (Big map)" }, mine.Conflicts);
        Assert.Equal(new[] { "Key Test Clash One (Map)" }, theirs.Conflicts);
        // Assert.Single shows that declaring the same key a second time did not warn again.
        lock (MelonLogger.Lines)
            Assert.Single(MelonLogger.Lines, l => l.Contains("Warning: Key Test Clash Two's key 'Big map' (Ctrl+Alt+J) is also used by: Key Test Clash One (Map)."));

        theirs.Rebind(KeyCode.R, KeyMods.None);
        // R alone is one of the game's default controls.
        Assert.Equal(new[] { "the game (default controls)" }, theirs.Conflicts);
        // F10 is free until a mod named "Performance Boost" is loaded; after that the framework
        // reports that mod's claim on F10 as "FPS counter".
        theirs.Rebind(KeyCode.F10, KeyMods.None);
        Assert.Empty(theirs.Conflicts);
        MelonHost.Load<OtherMod>("Performance Boost", "1.0.0", "Someone");
        Assert.Equal(new[] { "Performance Boost (FPS counter)" }, theirs.Conflicts);
        // Once theirs has moved away, mine has nothing left to clash with.
        Assert.Empty(mine.Conflicts);
    }

    [Fact]
    public void AStoredChoiceThatReadsReplacesTheDefaultAtTheNextStart()
    {
        // What a previous run kept in the preferences file for these keys, one of them mistyped by hand.
        Game.Start();
        // The entries are written before the mod declares its keys, as a previous run would have
        // left them.
        var stored = MelonPreferences.GetCategory("VelvoToKeys");
        stored.CreateEntry("keytest_next_open", "ctrl+shift+f2");
        stored.CreateEntry("keytest_next_close", "Ctrl+Nope");
        MelonPreferences.Save();
        var mod = Game.NewMod("Key Test Next", "keytest-next");
        var open = mod.Key("open", "Open", KeyCode.F6);
        var close = mod.Key("close", "Close", KeyCode.F7, KeyMods.Shift);
        // The lowercase text is read and shown in canonical form, while Default still reports the
        // declared F6.
        Assert.Equal(("Ctrl+Shift+F2", KeyCode.F6), (open.Text, open.Default));
        // "Ctrl+Nope" cannot be read, so the declared Shift+F7 stays.
        Assert.Equal("Shift+F7", close.Text);
    }

    /// <summary>
    /// The framework's own app is the one owned by Core.SelfMod; Single fails if there is none or
    /// more than one.
    /// </summary>
    static PhoneApp OwnApp => Phone.Apps.Single(a => a.Owner == Core.SelfMod);
    static string[] Page() => OwnApp.Content.GetComponentsInChildren<Text>().Select(t => t.text).ToArray();
    /// <summary>Clicks the page's button with this label, on the row that tells of this when one is named.</summary>
    static void Press(string label, string row = "") =>
        Host.Click(OwnApp.Content.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>().text == label
            && b.transform.parent.GetComponentsInChildren<Text>().Any(t => t.text.Contains(row))));

    [Fact]
    public void TheFrameworksOwnAppListsModsAndRebindsByCapture()
    {
        var mod = Game.NewMod("Key Test Torch", "keytest-torch", "3.2.1");
        var torch = mod.Key("torch", "Torch", KeyCode.G, KeyMods.Shift);
        Game.Load();
        Host.Phone.SetIsOpen(true);
        Host.Frame();
        // The framework's app icon is found on the phone by its "VelvoTo" label.
        var icon = Host.Phone.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>().text == "VelvoTo");
        Host.Click(icon);
        Assert.True(OwnApp.IsOpen);
        var page = string.Join("\n", Page());
        Assert.Contains("Key Test Torch 3.2.1", page);
        Assert.Contains("Key Test Torch: Torch   [Shift+G]", page);
        Assert.Contains(" places, ", page);

        Press("Change", "Key Test Torch: Torch");
        // Capture mode shows "Press a key..." on the page, and on the next frame an on-screen
        // prompt through GUI.
        Assert.Contains("Press a key...", Page());
        Host.Frame();
        Assert.Contains(GUI.Drawn, t => t.StartsWith("Press the new key for \"Torch\" (Key Test Torch)."));
        Host.Wait(0.3f);
        // Pressed as H with Alt and Ctrl, the binding is stored and shown in the order Ctrl+Alt+H.
        Host.Tap(KeyCode.H, KeyCode.LeftAlt, KeyCode.LeftControl);
        Assert.Equal("Ctrl+Alt+H", torch.Text);
        Assert.Contains("Key Test Torch: Torch   [Ctrl+Alt+H]", Page());
        Assert.Contains("keytest_torch_torch = \"Ctrl+Alt+H\"", StoredKeys());
        Host.Frame();
        // Once capture ends, the on-screen prompt is no longer drawn.
        Assert.Empty(GUI.Drawn);

        // Esc cancels (and, as the game's exit key, closes the app); Backspace clears.
        Press("Change", "Key Test Torch: Torch");
        Host.Wait(0.3f);
        // Esc leaves the binding unchanged; it also closes the app, so the icon is clicked again
        // to reopen it.
        Host.Tap(KeyCode.Escape);
        Assert.Equal("Ctrl+Alt+H", torch.Text);
        Host.Click(icon);
        Press("Change", "Key Test Torch: Torch");
        Host.Wait(0.3f);
        // Backspace clears the binding to "(none)" and ends capture.
        Host.Tap(KeyCode.Backspace);
        Assert.Equal("(none)", torch.Text);
        Assert.Contains("Key Test Torch: Torch   [(none)]", Page());
        Assert.DoesNotContain("Press a key...", Page());

        // The reset restores Shift+G and writes it to the preferences file.
        Press("Put every key back to its default");
        Assert.Equal("Shift+G", torch.Text);
        Assert.Contains("keytest_torch_torch = \"Shift+G\"", StoredKeys());
        Press("Show the list");
        Assert.Contains(Page(), t => t.StartsWith("Bayside: Bayside island town"));
        Press("Hide the list");
        Assert.DoesNotContain(Page(), t => t.StartsWith("Bayside: Bayside island town"));
        var report = Path.Combine(MelonEnvironment.UserDataDirectory, "VelvoTo", "SelfCheck.txt");
        // Deleting the report first makes sure the file read afterwards was written by this press.
        if (File.Exists(report)) File.Delete(report);
        Press("Run the self-check now");
        Assert.Contains("  Key Test Torch: Torch = Shift+G", File.ReadAllText(report));
        Assert.Contains(Page(), t => t.StartsWith("Items: "));
        // Putting the phone away also closes the app.
        Host.Phone.SetIsOpen(false);
        Assert.False(OwnApp.IsOpen);
    }
}
