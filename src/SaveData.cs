namespace VelvoTo;

using System.Text.Json;
using System.Text.Json.Nodes;
using Internal;

/// <summary>
/// Save data, for one save. What you got dressed as is in THIS town and not the other; a bag you
/// earned is one of a save's things.
/// </summary>
/// <typeparam name="T">An ordinary class with parameterless properties the JSON serializer can handle.</typeparam>
public sealed class SaveData<T> : Internal.IDataSlot where T : class, new()
{
    /// <summary>What this save holds right now.</summary>
    public T Value { get; set; } = new();

    /// <summary>Saved data whose version is newer than ours, kept byte for byte so we never destroy it.</summary>
    private JsonNode _keptNewer;

    /// <summary>
    /// Upgrade steps keyed by the version they upgrade from, kept sorted; one step per version,
    /// since a later registration replaces an earlier one.
    /// </summary>
    private readonly SortedDictionary<int, Action<JsonNode>> _steps = new();

    internal SaveData(Mod mod, string key, int version)
    {
        Mod = mod;
        Key = key;
        // A version below 1 is taken as 1, matching a saved entry with no version field.
        Version = Math.Max(1, version);
    }

    public Mod Mod { get; }
    /// <summary>The key, as handed to <see cref="Mod.SaveData{T}(string, int)"/>.</summary>
    public string Key { get; }
    public int Version { get; }
    /// <summary>True once the save this belongs to has been read, and Value means something.</summary>
    public bool Ready { get; private set; }

    /// <summary>
    /// Fires when this save's data is in place, after the load.
    /// </summary>
    public event Action<T> Loaded;

    /// <summary>
    /// Register an upgrade from one version of the shape to the next, run before anyone reads the
    /// data. Chain as many as you need; they run in version order, each once. They rewrite the JSON
    /// nodes (<see cref="JsonNode.AsObject"/>, set a property, return nothing); no file type leaks
    /// out. A step that throws stops the chain.
    /// </summary>
    public SaveData<T> Migration(int fromVersion, Action<JsonNode> upgrade)
    {
        if (upgrade != null) _steps[fromVersion] = upgrade;
        return this;
    }

    /// <summary>Put the default value back. Call it before the game saves to wipe one save.</summary>
    public void Reset()
    {
        // Dropping the kept newer data makes the next save write Value instead of the preserved
        // entry.
        Value = new T();
        _keptNewer = null;
    }

    // ------------------------------------------------------------------
    //  Internal.IDataSlot
    // ------------------------------------------------------------------

    string IDataSlot.Key => Key;
    Mod IDataSlot.Owner => Mod;

    void IDataSlot.Load(JsonObject entry)
    {
        _keptNewer = null;
        Value = new T();
        if (entry is not null)
        {
            int v = entry["version"]?.GetValue<int>() ?? 1;
            var nodeRef = entry["data"];
            // Newer data is never read: Value stays the default and Save hands this entry back
            // unchanged.
            if (v > Version)
            {
                _keptNewer = Store.Clone(entry);
                Mod.Warn($"Saved data '{Key}' was written by a newer version of {Mod.Name} (data v{v}, this version reads v{Version}). It is kept unchanged; update {Mod.Name} to use it.");
            }
            else if (nodeRef != null)
            {
                var node = Store.Clone(nodeRef);
                // Example: data v1 with Version 3 runs steps 1 and 2 in turn. A missing step is
                // skipped; a failing one stops the rest, and the partly upgraded node is still
                // read.
                for (int i = v; i < Version; i++)
                    if (_steps.TryGetValue(i, out var step))
                        if (!Guard.Run(Mod, $"upgrading saved data '{Key}' from v{i}", () => step(node))) break;
                // A failed read leaves Value at new T().
                var nowLoaded = Guard.Get(Mod, $"reading saved data '{Key}'", () => node.Deserialize<T>(Store.Json), default(T));
                if (nowLoaded != null) Value = nowLoaded;
            }
        }

        // Ready is set and Loaded fires even with no entry or a failed read, so handlers then see
        // the default.
        Ready = true;
        var handlers = Loaded;
        // Each handler runs guarded on its own, so one that throws does not stop the others.
        if (handlers != null) foreach (Action<T> h in handlers.GetInvocationList())
            Guard.Run(Guard.OwnerOf(h) ?? Mod, $"'{Key}' loaded", () => h(Value));
    }

    JsonObject IDataSlot.Save()
    {
        // A clone is returned so the kept node is not shared with whatever the caller builds from
        // it.
        if (_keptNewer != null) return (JsonObject)Store.Clone(_keptNewer);
        var node = Guard.Get<JsonNode>(Mod, $"writing saved data '{Key}'", () => JsonSerializer.SerializeToNode(Value ?? new T(), Store.Json), null);
        // Null when writing Value failed.
        return node is null ? null : new JsonObject { ["version"] = Version, ["data"] = node };
    }

    void IDataSlot.Unload()
    {
        Ready = false;
        Value = new T();
        _keptNewer = null;
    }
}
