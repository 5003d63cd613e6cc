/*
 * Registers VelvoTo's own phone app, once and only when at least one mod has registered, and
 * rebuilds its page whenever it is drawn. The page lists the registered mods. It lists the keys,
 * with a button per key that starts rebinding and highlights conflicts. It gives counts of world
 * claims with an optional list, and the latest self-check problems. Each button callback changes
 * state first and then refreshes the app so the page is rebuilt with the new values.
 */
using System;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace VelvoTo.Internal
{
    /// <summary>VelvoTo's own phone app: what it has and which mods it serves.</summary>
    internal static class FrameApp
    {
        static PhoneApp _app;
        static bool _showAllClaims;

        public static void Register()
        {
            // Once the app exists, later calls return early, so it is added only once.
            if (_app != null) return;
            // _app stays null on this path, so a later call to Register could still add the app.
            if (Frame.Mods.Count == 0)
            {
                Core.Log?.Msg("No mods use VelvoTo yet, so it adds nothing to the phone.");
                return;
            }
            _app = Phone.AddApp(Core.SelfMod, "VelvoTo", new Color(0.55f, 0.36f, 0.20f), Build);
        }

        /// <summary>
        /// The rebuild only happens while the app is open, and any exception from it is ignored.
        /// </summary>
        public static void Refresh() { try { if (_app != null && _app.IsOpen) _app.Refresh(); } catch { } }

        static void Build(AppPage p)
        {
            p.Title("VelvoTo " + Frame.Version);
            p.Text(Frame.Mods.Count + " mod(s) built on VelvoTo: " + string.Join(", ", Frame.Mods.Select(m => m.Name + " " + m.Version)));

            p.Space(12);
            p.Title("Keys");
            if (Keys.All.Count == 0) p.Text("No mod has a key here yet.");
            // Developer-only keys are listed only while Frame.DevKeys is true.
            foreach (var bind in Keys.All.Where(k => !k.DevOnly || Frame.DevKeys))
            {
                var conflicts = bind.Conflicts;
                var line = bind.Owner.Name + ": " + bind.Label + "   [" + bind.Text + "]" +
                    (bind.DevOnly ? " (developer)" : "") +
                    (conflicts.Count > 0 ? "\nAlso used by " + string.Join("; ", conflicts) : "");
                // While this key is the one being captured, its button reads "Press a key..."
                // instead of "Change". Clicking starts the capture and refreshes so that label
                // appears. Rows with conflicts get an orange colour, others the default (null).
                p.Row(line, Keys.Capturing == bind ? "Press a key..." : "Change",
                    () => { Keys.StartCapture(bind); _app?.Refresh(); }, conflicts.Count > 0 ? new Color(1f, 0.72f, 0.45f) : (Color?)null);
            }
            if (Keys.All.Count > 0)
                p.Button("Put every key back to its default", () => { foreach (var k in Keys.All) k.ResetToDefault(); _app?.Refresh(); });

            p.Space(12);
            p.Title("World claims");
            var claims = Claims.All;
            p.Text(claims.Count(x => x.Kind == "place") + " places, " + claims.Count(x => x.Kind == "deaddrop") +
                " dead drops and " + claims.Count(x => x.Kind == "key") + " keys are taken by mods (EldeLio mods included), so mods on VelvoTo keep clear of them.");
            // While the list is hidden, Take(0) yields nothing, so only the counts and the toggle
            // button show.
            foreach (var c in DeadDrops.AllClaims().Take(_showAllClaims ? 999 : 0))
                p.Text("Dead drop " + DeadDrops.NameOf(c.Value) + ": " + c.Mod, new Color(0.75f, 0.75f, 0.75f), 18);
            foreach (var c in Claims.All.Where(x => x.Kind == "place").Take(_showAllClaims ? 999 : 0))
                p.Text(c.ToString(), new Color(0.75f, 0.75f, 0.75f), 18);
            p.Button(_showAllClaims ? "Hide the list" : "Show the list", () => { _showAllClaims = !_showAllClaims; _app?.Refresh(); });

            p.Space(12);
            p.Title("Self-check");
            // Before any self-check has run, a placeholder is shown; afterwards only the first
            // report line starting with "Items".
            p.Text(string.IsNullOrEmpty(SelfCheck.Text) ? "Runs about half a minute after a save loads." :
                (SelfCheck.Text.Split('\n').FirstOrDefault(l => l.StartsWith("Items")) ?? ""));
            var problems = Report.Problems;
            p.Text(problems.Count == 0 ? "No problems found." : problems.Count + " problem(s):",
                problems.Count == 0 ? new Color(0.6f, 0.9f, 0.6f) : new Color(1f, 0.72f, 0.45f));
            // Only the last eight problems are shown: with 11 problems, the first 3 are skipped.
            foreach (var f in problems.Skip(Math.Max(0, problems.Count - 8))) p.Text(f, new Color(0.85f, 0.85f, 0.85f), 18);
            // Builds the report, writes it to its file, then refreshes so the new problems appear.
            p.Button("Run the self-check now", () => { Report.Build(); Report.WriteFile(); _app?.Refresh(); });
            p.Text("The full report is in UserData/VelvoTo/SelfCheck.txt.", new Color(0.7f, 0.7f, 0.7f), 17);
        }
    }
}
