namespace VelvoTo;

using System.Text.Json;
using System.Text.Json.Nodes;
using Internal;

/// <summary>
/// Data that belongs to one player INSIDE a save. Per-save alone leaves this wrong on a host:
/// with two friends it is ONE file and whichever line you hit first overwrites the other's kit.
/// Keyed by a stable per-player id you supply.
/// </summary>
public sealed class PlayerData<T> : Internal.IDataSlot where T : class, new()
{
    private JsonObject _keptNewer;
    /// <summary>
    /// Player ids ignore case: "Bob" and "bob" share one entry.
    /// </summary>
    private Dictionary<string, T> _byPlayer = new(StringComparer.OrdinalIgnoreCase);
    private readonly SortedDictionary<int, Action<JsonNode>> _steps = new();

    internal PlayerData(Mod mod, string key, int version)
    {
        Mod = mod;
        Key = key;
        Version = Math.Max(1, version);
    }

    public Mod Mod { get; }
    public string Key { get; }
    public int Version { get; }
    public bool Ready { get; private set; }

    /// <summary>Data for a player in the current session, created on first touch.</summary>
    public T For(string playerId)
    {
        // A null or empty id maps to "local".
        playerId = string.IsNullOrEmpty(playerId) ? "local" : playerId;
        // A stored null is replaced with a fresh value too.
        if (!_byPlayer.TryGetValue(playerId, out var v) || v is null) _byPlayer[playerId] = v = new T();
        return v;
    }
    /// <summary>The local player. Same as For(Session.LocalPlayerId).</summary>
    public T Local => For(Session.LocalPlayerId);
    /// <summary>Every player this save has data for.</summary>
    public IEnumerable<string> Players => _byPlayer.Keys;

    public PlayerData<T> Migration(int fromVersion, Action<JsonNode> upgrade)
    {
        if (upgrade != null) _steps[fromVersion] = upgrade;
        return this;
    }

    /// <summary>
    /// Prefixed so a SaveData and a PlayerData with the same key use different slots.
    /// </summary>
    string IDataSlot.Key => $"players/{Key}";
    Mod IDataSlot.Owner => Mod;

    void IDataSlot.Load(JsonObject entry)
    {
        _byPlayer = new(StringComparer.OrdinalIgnoreCase);
        _keptNewer = null;
        if (entry is not null)
        {
            int v = entry["version"]?.GetValue<int>() ?? 1;
            // While newer data is kept, Save returns it unchanged, so values set through For in
            // this session are not written.
            if (v > Version) { _keptNewer = (JsonObject)Store.Clone(entry); Mod.Warn($"Player data '{Key}' was written by a newer version of {Mod.Name}; it is kept unchanged."); }
            else if (entry["data"] is JsonObject per)
            {
                foreach (var kv in per)
                    if (kv.Value != null)
                    {
                        var node = Store.Clone(kv.Value);
                        // Each player's node is upgraded on its own, all from the same saved
                        // version; a failed step stops only that player's chain.
                        for (int i = v; i < Version; i++) if (_steps.TryGetValue(i, out var s) && !Guard.Run(Mod, $"upgrading player data '{Key}' from v{i}", () => s(node))) break;
                        var x = Guard.Get(Mod, $"reading player data '{Key}'", () => node.Deserialize<T>(Store.Json), default(T));
                        // A player whose data cannot be read is dropped; For gives them a fresh
                        // value later.
                        if (x != null) _byPlayer[kv.Key] = x;
                    }
            }
        }
        // Unlike SaveData there is no Loaded event; Ready is the only signal.
        Ready = true;
    }

    JsonObject IDataSlot.Save()
    {
        if (_keptNewer != null) return (JsonObject)Store.Clone(_keptNewer);
        var per = new JsonObject();
        foreach (var kv in _byPlayer)
        {
            var node = Guard.Get<JsonNode>(Mod, $"writing player data '{Key}'", () => JsonSerializer.SerializeToNode(kv.Value ?? new T(), Store.Json), null);
            // A player whose data cannot be written is left out of the entry.
            if (node != null) per[kv.Key] = node;
        }
        // Always returns an entry, even with no players.
        return new JsonObject { ["version"] = Version, ["data"] = per };
    }

    void IDataSlot.Unload() { Ready = false; _byPlayer = new(StringComparer.OrdinalIgnoreCase); _keptNewer = null; }
}
