using MelonLoader;
using MelonLoader.Utils;
using StandIn;
using VelvoTo;
using Xunit;

// The framework keeps static state, as it does in the game, so the tests share one host and run in turn.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: MelonInfo(typeof(VelvoTo.Tests.FirstMod), "First Mod", "2.1.0", "A tester")]

namespace VelvoTo.Tests;

/// <summary>A mod that registers in its own OnInitializeMelon, loaded with VelvoTo by the loader.</summary>
public sealed class FirstMod : MelonMod
{
    public static Mod Mod;
    public override void OnInitializeMelon() => Mod = Frame.Register(this, "first");
}

/// <summary>Another mod for a test: its own name, registered with the id it is given.</summary>
public sealed class OtherMod : MelonMod { }

/// <summary>The one host of the test run: VelvoTo and FirstMod loaded from the start, the menu showing.</summary>
public static class Game
{
    static readonly object Gate = new();
    static bool _started;
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "velvoto-tests-" + Environment.ProcessId);

    public static void Start()
    {
        lock (Gate)
        {
            if (_started) return;
            _started = true;
            MelonEnvironment.UserDataDirectory = Path.Combine(Root, "UserData");
            Host.Start(typeof(Frame).Assembly, typeof(FirstMod).Assembly);
        }
    }

    /// <summary>Loads a new mod with its own MelonInfo, registered under this id.</summary>
    public static Mod NewMod(string name, string id, string version = "1.0.0", string author = "A tester")
    {
        Start();
        return Frame.Register(MelonHost.Load<OtherMod>(name, version, author), id);
    }

    /// <summary>A new, empty save folder.</summary>
    public static string NewFolder() => Path.Combine(Root, "save-" + Guid.NewGuid().ToString("N")[..8]);

    /// <summary>Loads a save (leaving any that is in first) and returns its folder.</summary>
    public static string Load(string folder = null, Play play = Play.Solo)
    {
        Start();
        if (Session.InSave) Host.Leave();
        folder ??= NewFolder();
        Host.LoadSave(folder, play: play);
        return folder;
    }

    public static bool Logged(string text) { lock (MelonLogger.Lines) return MelonLogger.Lines.Any(l => l.Contains(text)); }
}
