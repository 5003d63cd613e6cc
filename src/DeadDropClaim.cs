namespace VelvoTo;

using Internal;
using UnityEngine;

/// <summary>
/// Where a mod's item sits in the WORLD: a mod's claim on one of the game's dead drops, with
/// what it is for, the drop it first wanted and the drop it has now.
/// </summary>
public sealed class DeadDropClaim
{
    public Mod Mod { get; internal set; }
    /// <summary>
    /// Free text shown by ToString; it plays no part in which drop is used.
    /// </summary>
    public string Purpose { get; internal set; }
    /// <summary>The guid the author first measured; what they would still like.</summary>
    public string Preferred { get; internal set; }
    /// <summary>The guid it is now mapped to. Equals <see cref="Preferred"/> until <see cref="DeadDrops.Resolve"/> moves it.</summary>
    public string Guid { get; internal set; }

    /// <summary>What the game calls it.</summary>
    public string Name => DeadDrops.NameOf(Guid);
    /// <summary>True once it has been given a new place.</summary>
    public bool Moved => !string.Equals(Guid, Preferred, StringComparison.OrdinalIgnoreCase);
    /// <summary>Put an item here.</summary>
    public bool Deliver(string itemId, int quantity) => DeadDrops.Deliver(Guid, itemId, quantity);

    /// <summary>
    /// Name is looked up from the current Guid on every call, so a moved claim prints its new drop.
    /// </summary>
    public override string ToString() => $"{Mod?.Name}: {Purpose} at {Name}";
}
