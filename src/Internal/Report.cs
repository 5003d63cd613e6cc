using System.Text;
using MelonLoader.Utils;
using UnityEngine;

namespace VelvoTo.Internal;

/// <summary>
/// VelvoTo being honest with the player about what is here and what is not:
/// what loaded, what failed and which keys are shared, in the log and in a
/// file, without digging through the log.
/// </summary>
internal static class Report
{
    internal static readonly List<string> Problems = new();
    /// <summary>
    /// Seen keeps every text ever reported. A problem pushed out by the cap is never added again.
    /// </summary>
    private static readonly HashSet<string> Seen = new();
    private static float _at = -1;

    /// <summary>The last check, for the code and the log to share.</summary>
    internal static string? Last;

    /// <summary>Something VelvoTo itself could not do cleanly; shown in the check.</summary>
    public static void Problem(string text)
    {
        // Exact duplicate texts are dropped.
        if (string.IsNullOrEmpty(text) || !Seen.Add(text)) return;
        Problems.Add(text);
        // Keeps the newest 200 and drops the oldest first.
        if (Problems.Count > 200) Problems.RemoveAt(0);
    }

    /// <summary>Schedules the check a few seconds from now, so the other mods have started and a host's copy has arrived.</summary>
    public static void Schedule() => _at = Time.unscaledTime + 25f;

    public static void Tick()
    {
        if (_at < 0 || Time.unscaledTime < _at) return;
        // Runs once per Schedule call.
        _at = -1;
        Build();
        bool log = true, file = true;
        // A missing or failing setting counts as on.
        try { log = Core.LogSelfCheck?.Value ?? true; file = Core.WriteSelfCheckFile?.Value ?? true; } catch { }
        if (log) foreach (var line in Summary()) Core.Log?.Msg(line);
        if (file) WriteFile();
    }

    /// <summary>Writes the check where people look for it.</summary>
    public static void WriteFile()
    {
        try
        {
            var dir = Path.Combine(MelonEnvironment.UserDataDirectory, "VelvoTo");
            Directory.CreateDirectory(dir);
            // After Tick has built the check, the file holds the same check as the log lines.
            Store.WriteAtomic(Path.Combine(dir, "SelfCheck.txt"), Last ?? Build());
        }
        catch (Exception ex) { Core.Log?.Warning("Couldn't write the self-check file: " + ex.Message); }
    }

    /// <summary>The few lines for the log.</summary>
    private static IEnumerable<string> Summary()
    {
        var mods = Frame.Mods;
        var faults = mods.Sum(m => m.Faults);
        var clashes = Keys.All.Count(b => b.Conflicts.Count > 0);
        yield return $"Self-check: {mods.Count} mod(s) on VelvoTo, {Items.Count} item(s) ({Items.Failed} failed), {Shops.Placed} shop listing(s), {Products.Count} product(s), {Keys.All.Count} key(s) ({clashes} shared), {Problems.Count} problem(s), {faults} hook error(s).";
        // Only the last five problems go to the log; the file lists them all.
        foreach (var p in Problems.Skip(Math.Max(0, Problems.Count - 5)))
            yield return "  - " + p;
        if (Problems.Count == 0 && faults == 0)
            yield return "  Everything checks out.";
    }

    /// <summary>The whole check, for the file and for anyone asking what is going on.</summary>
    public static string Build()
    {
        var sb = new StringBuilder();
        // Stamped with local time.
        sb.AppendLine($"VelvoTo {Frame.Version} self-check, {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Save: {(Session.InSave ? $"slot {Session.SaveSlot} ({Session.SaveName}), {Session.Role}, day {Clock.Day}, {Clock.Text}" : "not in a save")}");
        sb.AppendLine($"Also installed: {(Installed.S1API ? "S1API; " : "")}{(Installed.FortifyYourBase ? "Fortify Your Base; " : "")}{(Installed.ModSettings ? "Mod Settings; " : "")}{(Installed.AnyListedOrders ? "EldeLio customer orders (AnyListed); " : "")}{Installed.EldeLioMods.Count} EldeLio mod(s)");
        sb.AppendLine();

        sb.AppendLine("Mods on VelvoTo:");
        foreach (var m in Frame.Mods)
            sb.AppendLine($"  {m.Name} {m.Version} [{m.Id}]: {m.Faults} error(s)");
        if (Frame.Mods.Count == 0) sb.AppendLine("  (none yet)");
        sb.AppendLine();

        sb.AppendLine($"Saved data: {Store.SlotCount} slot(s), {Store.Writes} file write(s), {Store.WriteFailures} failure(s){(Store.LastWriteError != null ? " (last: " + Store.LastWriteError + ")" : "")}");
        sb.AppendLine($"Items: {Items.Count} registered, {Items.Failed} failed");
        foreach (var i in Items.List)
            sb.AppendLine($"  {i.Id}: {(i.Registered ? "ok" : "NOT registered: " + i.Problem)}{(i.Placeable ? ", placeable" : "")}");
        sb.AppendLine($"Shop listings: {Shops.Placed} placed, {Shops.Waiting} waiting");
        foreach (var line in Shops.Lines()) sb.AppendLine("  " + line);
        sb.AppendLine($"Products: {Products.Count}");
        foreach (var p in Products.List) sb.AppendLine($"  {p.Id}: {p.State}");
        sb.AppendLine("Dead drops held for suppliers:");
        foreach (var c in DeadDrops.AllClaims()) sb.AppendLine($"  {c.Mod}: {c.What} -> {DeadDrops.NameOf(c.Value)}");
        sb.AppendLine("Keys:");
        foreach (var b in Keys.All)
        {
            var clash = b.Conflicts;
            sb.AppendLine($"  {b.Owner.Name}: {b.Label} = {b.Text}{(b.DevOnly ? " (dev)" : "")}{(clash.Count > 0 ? "  SHARED WITH " + string.Join("; ", clash) : "")}");
        }
        sb.AppendLine("Places claimed:");
        foreach (var c in Claims.All.Where(x => x.Kind == "place")) sb.AppendLine("  " + c);
        sb.AppendLine($"Phone pages:");
        foreach (var a in Phone.Apps) sb.AppendLine($"  {a.Owner.Name}: {a.Title} ({(a.Built ? "on the phone" : "waiting for the phone")})");
        sb.AppendLine();

        sb.AppendLine($"Problems ({Problems.Count}):");
        foreach (var p in Problems) sb.AppendLine("  " + p);

        Last = sb.ToString();
        return Last;
    }
}
