// The host's part: the stand-in loader loads VelvoTo's melon and this example mod, the stand-in game shows
// the menu, loads the save kept in the folder named on the command line, plays until the save is in and
// the mod's phone app is on the home screen, saves, leaves and quits. What it prints is the log.
using MelonLoader;
using StandIn;
using VelvoTo;

[assembly: MelonInfo(typeof(Example.ExampleMod), "Example Mod", "1.0.0", "A modder")]

var folder = Path.GetFullPath(args.Length > 0 ? args[0] : "ExampleSave");
Host.Start(typeof(Frame).Assembly, typeof(Example.ExampleMod).Assembly);
Host.LoadSave(folder);
for (int i = 0; i < 100 && !Phone.Apps.All(a => a.Built); i++) Host.Frame();
Host.Save();
Host.Leave();
Host.Quit();

namespace Example
{
    public sealed class Visits { public int Count; }

    /// <summary>A short mod on VelvoTo: one saved value, one key, one item and one phone app.</summary>
    public sealed class ExampleMod : MelonMod
    {
        Mod _mod;

        public override void OnInitializeMelon()
        {
            _mod = Frame.Register(this, "example");
            var visits = _mod.SaveData<Visits>("visits");
            visits.Loaded += v => _mod.Log($"This save has been visited {v.Count} time(s) before.");
            Events.Saving += () => visits.Value.Count++;
            _mod.Key("hello", "Say hello", UnityEngine.KeyCode.F6).Pressed += () => _mod.Log("Hello!");
            _mod.Item("example:crate").Name("Crate").Description("A wooden crate.").Price(20f).Register();
            _mod.PhoneApp("Example", new UnityEngine.Color(0.2f, 0.5f, 0.8f), page =>
            {
                page.Title("Example");
                page.Text($"Visits to this save: {visits.Value.Count}");
            });
        }
    }
}
