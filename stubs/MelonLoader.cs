// Stand-in for the mod loader (MelonLoader): finds melons in assemblies by their MelonInfo, logs to the
// console, keeps preferences in a file under UserData that is read back on the next run, and runs the
// frame calls and coroutines that the host's MelonHost drives.
using System.Collections;
using System.Reflection;
using System.Text.Json;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        { SystemType = type; Name = name; Version = version; Author = author; }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public sealed class MelonAssembly
    {
        internal MelonAssembly(Assembly a) => Assembly = a;
        public Assembly Assembly { get; }
    }

    public abstract class MelonBase
    {
        internal static readonly List<MelonBase> Loaded = new();
        public static IReadOnlyList<MelonBase> RegisteredMelons => Loaded;
        public MelonInfoAttribute Info { get; internal set; }
        public MelonAssembly MelonAssembly { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
    }

    public abstract class MelonMod : MelonBase
    {
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnApplicationQuit() { }
    }

    public static class MelonLogger
    {
        /// <summary>Every line written, for whoever wants to read the log back.</summary>
        public static readonly List<string> Lines = new();

        static void Write(string name, string kind, string text)
        {
            var line = "[" + name + "] " + (kind == null ? "" : kind + ": ") + text;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }

        public static void Msg(string text) => Write("MelonLoader", null, text);

        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) => _name = name;
            public void Msg(string text) => Write(_name, null, text);
            public void Warning(string text) => Write(_name, "Warning", text);
            public void Error(string text) => Write(_name, "Error", text);
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Description { get; internal set; }
        public bool IsHidden { get; internal set; }
        internal abstract object Boxed { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public T DefaultValue { get; internal set; }
        internal override object Boxed => Value;
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();
        public string Identifier { get; internal set; }
        public string DisplayName { get; internal set; }

        public MelonPreferences_Entry<T> GetEntry<T>(string identifier) =>
            Entries.FirstOrDefault(e => e.Identifier == identifier) as MelonPreferences_Entry<T>;

        /// <summary>Makes an entry; a value stored for it in the preferences file replaces the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
            string description = null, bool is_hidden = false)
        {
            var e = new MelonPreferences_Entry<T> { Identifier = identifier, DisplayName = display_name ?? identifier,
                Description = description, IsHidden = is_hidden, DefaultValue = default_value, Value = default_value };
            if (MelonPreferences.Stored(Identifier, identifier) is { } text)
                try { e.Value = JsonSerializer.Deserialize<T>(text); } catch { }
            Entries.RemoveAll(x => x.Identifier == identifier);
            Entries.Add(e);
            return e;
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new();
        private static Dictionary<string, Dictionary<string, string>> _file;
        /// <summary>Text is written as it reads ("Ctrl+K", not "Ctrl\u002BK"), as the loader's own file has it.</summary>
        private static readonly JsonSerializerOptions Plain = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category GetCategory(string identifier) => Categories.FirstOrDefault(c => c.Identifier == identifier);

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            var c = new MelonPreferences_Category { Identifier = identifier, DisplayName = display_name ?? identifier };
            Categories.Add(c);
            return c;
        }

        /// <summary>Writes every category to the file: "[Category]" lines, then "Key = json value" lines.</summary>
        public static void Save()
        {
            var file = Read();
            foreach (var c in Categories)
            {
                if (!file.TryGetValue(c.Identifier, out var values)) file[c.Identifier] = values = new();
                foreach (var e in c.Entries) values[e.Identifier] = JsonSerializer.Serialize(e.Boxed, Plain);
            }
            var lines = new List<string>();
            foreach (var c in file)
            {
                lines.Add("[" + c.Key + "]");
                foreach (var v in c.Value) lines.Add(v.Key + " = " + v.Value);
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, lines);
        }

        /// <summary>Forgets these categories (all when none is named) and what was read from the file, as a new run of the loader starts without them.</summary>
        public static void Forget(params string[] identifiers)
        {
            Categories.RemoveAll(c => identifiers.Length == 0 || identifiers.Contains(c.Identifier));
            _file = null;
        }

        internal static string Stored(string category, string key) =>
            Read().TryGetValue(category, out var values) && values.TryGetValue(key, out var text) ? text : null;

        private static Dictionary<string, Dictionary<string, string>> Read()
        {
            if (_file != null) return _file;
            _file = new();
            if (!File.Exists(FilePath)) return _file;
            Dictionary<string, string> current = null;
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) _file[line[1..^1]] = current = new();
                else if (current != null && line.IndexOf(" = ", StringComparison.Ordinal) is var at and > 0)
                    current[line[..at]] = line[(at + 3)..];
            }
            return _file;
        }
    }

    public static class MelonCoroutines
    {
        internal static readonly List<IEnumerator> Running = new();
        public static object Start(IEnumerator routine) { Running.Add(routine); return routine; }
        public static void Stop(object routine) => Running.Remove(routine as IEnumerator);
    }

    /// <summary>What the loader does for the host: load melons, and run their calls.</summary>
    public static class MelonHost
    {
        /// <summary>Loads the melon of each assembly from its MelonInfo, then runs every init, then every late init.</summary>
        public static List<MelonMod> Load(params Assembly[] assemblies)
        {
            var made = new List<MelonMod>();
            foreach (var a in assemblies)
                if (a.GetCustomAttribute<MelonInfoAttribute>() is { } info) made.Add(Create(info, a));
            Init(made);
            return made;
        }

        /// <summary>Loads one more melon of this type with this MelonInfo, as a mod file dropped in later would be.</summary>
        public static T Load<T>(string name, string version, string author) where T : MelonMod
        {
            var m = (T)Create(new MelonInfoAttribute(typeof(T), name, version, author), typeof(T).Assembly);
            Init(new List<MelonMod> { m });
            return m;
        }

        static MelonMod Create(MelonInfoAttribute info, Assembly a)
        {
            var m = (MelonMod)Activator.CreateInstance(info.SystemType, true);
            m.Info = info;
            m.MelonAssembly = new MelonAssembly(a);
            m.LoggerInstance = new MelonLogger.Instance(info.Name);
            MelonBase.Loaded.Add(m);
            MelonLogger.Msg(info.Name + " v" + info.Version + " by " + info.Author + " loaded.");
            return m;
        }

        static void Init(List<MelonMod> made)
        {
            foreach (var m in made) Safely(m, m.OnInitializeMelon);
            foreach (var m in made) Safely(m, m.OnLateInitializeMelon);
        }

        static IEnumerable<MelonMod> Mods => MelonBase.Loaded.OfType<MelonMod>().ToList();

        public static void SceneLoaded(string name) { foreach (var m in Mods) Safely(m, () => m.OnSceneWasLoaded(-1, name)); }

        /// <summary>One frame: every melon's OnUpdate, then a step of each coroutine, then OnGUI.</summary>
        public static void Update()
        {
            foreach (var m in Mods) Safely(m, m.OnUpdate);
            foreach (var r in MelonCoroutines.Running.ToArray())
            {
                bool more = false;
                try { more = r.MoveNext(); } catch (Exception e) { MelonLogger.Msg("Coroutine failed: " + e); }
                if (!more) MelonCoroutines.Running.Remove(r);
            }
            foreach (var m in Mods) Safely(m, m.OnGUI);
        }

        /// <summary>Quitting: every melon's OnApplicationQuit, then the preferences are saved.</summary>
        public static void Quit()
        {
            foreach (var m in Mods) Safely(m, m.OnApplicationQuit);
            MelonPreferences.Save();
        }

        static void Safely(MelonBase m, Action a)
        {
            try { a(); }
            catch (Exception e) { m.LoggerInstance.Error(e.ToString()); }
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>The loader's UserData folder; the host may point it elsewhere.</summary>
        public static string UserDataDirectory { get; set; } = Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}
