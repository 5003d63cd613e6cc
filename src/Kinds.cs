namespace VelvoTo;

/// <summary>Modifier keys held with a key.</summary>
[Flags]
public enum KeyMods { None = 0, Ctrl = 1, Shift = 2, Alt = 4 }

/// <summary>This machine's part in the game being played.</summary>
public enum NetRole { None, SinglePlayer, Host, Guest, Server }

/// <summary>Which of the game's drugs a product is made as.</summary>
public enum ProductKind { Weed, Meth, Cocaine, Shrooms }

/// <summary>What an item is, for the game's category and its shop tab.</summary>
public enum ItemCategory { Other, Furniture, Decoration, Lighting, Growing, Ingredient, Packaging }

/// <summary>How often a shop listing is stocked again.</summary>
public enum Restock { Daily, Weekly, Never }
