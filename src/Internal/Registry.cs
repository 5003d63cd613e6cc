/*
 * Keeps the registered mods in three lookups: an ordered list, an id map that ignores case, and an
 * assembly map. Add returns the existing entry for a melon already registered. Otherwise it
 * derives an id, cleans it, makes it unique with a number suffix and stores the new mod in all
 * three. Store also uses CleanId to name each mod's data file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MelonLoader;

namespace VelvoTo.Internal
{
    /// <summary>
    /// The mods that have registered with VelvoTo, and the ids that keep their saved data apart.
    /// Mods can be looked up by id or by their assembly.
    /// </summary>
    internal static class Registry
    {
        static readonly List<Mod> List = new List<Mod>();
        static readonly Dictionary<string, Mod> Ids = new Dictionary<string, Mod>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<Assembly, Mod> Asms = new Dictionary<Assembly, Mod>();

        public static IReadOnlyList<Mod> All => List;
        public static Mod ById(string id) => id == null || !Ids.TryGetValue(id, out var m) ? null : m;
        public static Mod ByAssembly(Assembly a) => a == null || !Asms.TryGetValue(a, out var m) ? null : m;

        public static string CleanId(string id)
        {
            // Example: " My Mod " becomes "my mod", then "my.mod"; dots at either end are trimmed,
            // and null gives an empty string.
            return new string((id ?? "").Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' ? c : '.').ToArray()).Trim('.');
        }

        public static Mod Add(MelonBase melon, string id)
        {
            // The same melon instance gets back its first Mod, so registering twice does no harm.
            foreach (var m in List) if (ReferenceEquals(m.Melon, melon)) return m;

            if (string.IsNullOrWhiteSpace(id))
            {
                // Without an id, the assembly name is tried, then the melon's info name, then
                // "mod"; errors from the lookup are ignored.
                try { id = melon.MelonAssembly?.Assembly?.GetName().Name; } catch { }
                id = id ?? melon.Info?.Name ?? "mod";
            }
            id = CleanId(id);
            // An id made only of symbols cleans to empty, e.g. "!!" becomes ".." and then "".
            if (id.Length == 0) id = "mod";
            if (Ids.ContainsKey(id))
            {
                var wanted = id;
                // Example: if "tools" is taken, the new mod gets "tools-2", or "tools-3" if that
                // is taken too.
                int n = 2;
                while (Ids.ContainsKey(id)) id = wanted + "-" + n++;
                Core.Log?.Warning("Two mods want the id '" + wanted + "': " + Ids[wanted].Name + " has it, so " + melon.Info?.Name + " gets '" + id + "'. Please give your mod its own id.");
                Report.Problem("Duplicate mod id '" + wanted + "' (" + Ids[wanted].Name + " and " + melon.Info?.Name + ")");
            }

            var m2 = new Mod(melon, id);
            List.Add(m2);
            Ids[id] = m2;
            // The first mod from an assembly keeps the assembly mapping; a second mod from it is
            // found only by id.
            if (m2.Assembly != null && !Asms.ContainsKey(m2.Assembly)) Asms[m2.Assembly] = m2;
            Core.Log?.Msg(m2.Name + " " + m2.Version + " registered as '" + id + "'.");
            return m2;
        }
    }
}
