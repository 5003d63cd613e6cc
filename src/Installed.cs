namespace VelvoTo;

using System.Linq;
using Internal;
using Il2CppInterop.Runtime;
using MelonLoader;

/// <summary>
/// What is on this machine. Ask this and reflect, instead of copying the lookup into your mod:
/// one implementation, one rule.
/// </summary>
public static class Installed
{
    /// <summary>Is S1API installed?</summary>
    public static bool S1API => Compat.S1Api;
    /// <summary>Is Fortify Your Base installed? On most machines it is not, and a EldeLio mod must still be a mod there.</summary>
    public static bool FortifyYourBase => Compat.Fyb != null;
    /// <summary>Is mod_settings_v1 installed?</summary>
    public static bool ModSettings => Compat.ModSettings;
    /// <summary>Do any built-in orders lists exist on this machine?</summary>
    public static bool AnyListedOrders => Compat.AnyListed;
    /// <summary>Is any registered mod called this? Our mods and other people's.</summary>
    public static bool Mod(string name) => MelonBase.RegisteredMelons.Any(m => m?.Info != null && string.Equals(m.Info.Name, name, StringComparison.OrdinalIgnoreCase));
    /// <summary>The EldeLio mods on this machine, by name.</summary>
    public static IReadOnlyList<string> EldeLioMods => Compat.EldeLioMods;
}
