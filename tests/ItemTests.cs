using System.IO.Compression;
using System.Reflection;
using System.Text;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using StandIn;
using UnityEngine;
using Xunit;
using GameRegistry = Il2CppScheduleOne.Registry;

namespace VelvoTo.Tests;

/// <summary>A mod shipping a model and an icon in its file; it registers its crate in its own OnInitializeMelon.</summary>
public sealed class ItemArtMod : MelonMod
{
    /// <summary>
    /// Set when MelonHost.Load runs OnInitializeMelon, and it stays set for the rest of the run;
    /// ArtMod relies on that to load the mod only once.
    /// </summary>
    public static Mod Mod;
    public static Item Crate;
    public override void OnInitializeMelon()
    {
        Mod = Frame.Register(this, "itemart");
        // The first test reads ItemCategory.Other with Illegal() back as the game's Tools category
        // and ControlledSubstance status, and sizes the equippable's model to Held's scale of 0.5.
        Crate = Mod.Item("itemart:crate").Name("Crate").Description("A wooden crate").Category(ItemCategory.Other).Price(40, 0.25f)
            .StackLimit(5).Illegal().Model("crate.glb").Held(new Vector3(0, 0.1f, 0), Vector3.zero, 0.5f).Register();
    }
}

/// <summary>The mod's file as the loader reads it: its MelonInfo and its embedded files.</summary>
sealed class ItemArtFile(Dictionary<string, byte[]> files) : Assembly
{
    /// <summary>
    /// Any query whose type MelonInfoAttribute can be assigned to, such as Attribute or
    /// MelonInfoAttribute itself, gets the info naming ItemArtMod; every other query gets an empty
    /// array.
    /// </summary>
    public override object[] GetCustomAttributes(Type type, bool inherit) => type.IsAssignableFrom(typeof(MelonInfoAttribute))
        ? new Attribute[] { new MelonInfoAttribute(typeof(ItemArtMod), "Item Art", "1.0.0", "A tester") } : Array.Empty<Attribute>();
    public override string[] GetManifestResourceNames() => files.Keys.ToArray();
    /// <summary>
    /// Each call hands out a new stream over the same bytes, so a resource can be read more than
    /// once; an unknown name gives null.
    /// </summary>
    public override Stream GetManifestResourceStream(string name) => files.TryGetValue(name, out var b) ? new MemoryStream(b) : null;
}

public class ItemTests
{
    /// <summary>
    /// Every test in the class calls this, and the static field limits loading to the first call.
    /// The resource names carry the "ItemArt.Assets." prefix, which bare names such as "crate.glb"
    /// are later resolved against.
    /// </summary>
    static Mod ArtMod()
    {
        Game.Start();
        if (ItemArtMod.Mod == null)
            MelonHost.Load(new ItemArtFile(new() { ["ItemArt.Assets.crate.glb"] = Glb(), ["ItemArt.Assets.sign.glb"] = Glb("0,1,0,1"), ["ItemArt.Assets.crate.png"] = Png(new Color32(0, 0, 255, 255)) }));
        return ItemArtMod.Mod;
    }

    static StorableItemDefinition Def(string id) => GameRegistry.GetItem<StorableItemDefinition>(id);

    /// <summary>
    /// Longest side of the model's combined bounds, or 0 when Bounds finds nothing to measure;
    /// tests compare it with the requested size to three decimals.
    /// </summary>
    static float Largest(GameObject model) => Internal.Models.Bounds(model, out var b) ? Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) : 0f;

    [Fact]
    public void AnItemRegisteredBeforeTheSaveIsInTheGameUsedFromThePlayersHandAndModelled()
    {
        ArtMod();
        var item = ItemArtMod.Crate;
        Game.Load();
        Assert.True(item.Registered, item.Problem);
        var def = Def(item.Id);
        // Values set on the builder arrive unchanged on the game's definition.
        Assert.Equal(("Crate", "A wooden crate", 5, 40f, 0.25f), (def.Name, def.Description, def.StackLimit, def.BasePurchasePrice, def.ResellMultiplier));
        Assert.Equal((EItemCategory.Tools, ELegalStatus.ControlledSubstance, EShopCategory.Tools), (def.Category, def.legalStatus, def.ShopCategories[0].Category));
        // The crate defines no stored item of its own and shares paracetamol's.
        Assert.Same(Def("paracetamol").StoredItem, def.StoredItem);
        // Held's scale of 0.5 makes the longest side of the equippable's "Model" child 0.5.
        Assert.Equal(0.5f, Largest(def.Equippable.transform.Find("Model").gameObject), 3);

        // Given all or nothing (eight pockets of five), taken back, held and used with a left click when free to act.
        Assert.True(item.Give(7));
        // Capacity is eight pockets of StackLimit 5, which is 40. With 7 already carried, giving
        // 34 would need 41, so the whole give is refused and nothing is added.
        Assert.False(item.Give(34));
        // Only 7 are carried, so taking 8 fails; taking 2 then leaves the 5 checked next.
        Assert.False(item.Take(8));
        Assert.True(item.Take(2));
        Assert.Equal(5, item.Carried);
        int used = 0;
        item.Used += () => used++;
        // Equips the hotbar slot that holds the crate; Equip(-1) further down empties the hand.
        Host.Pockets.Equip(Host.Pockets.Hotbar.Slots.FindIndex(s => s.ItemInstance?.ID == item.Id));
        Assert.True(item.InHand);
        // Only this first click may count. The next one is made while typing and the third while
        // the phone is open, and Used must stay silent for both.
        Host.LeftClick();
        Il2CppScheduleOne.GameInput.IsTyping = true;
        Host.LeftClick();
        Il2CppScheduleOne.GameInput.IsTyping = false;
        Host.Phone.SetIsOpen(true);
        Host.LeftClick();
        Host.Phone.SetIsOpen(false);
        Assert.Equal(1, used);
        Host.Pockets.Equip(-1);
        Assert.False(item.InHand);

        // A new model: the mod's factory, else its embedded GLB, else a box in the tile colour, at ModelSize.
        var built = item.Mod.Item("itemart:lamp").ModelSize(0.5f)
            .Model(() => Visuals.Part(null, PrimitiveType.Cube, Vector3.zero, new Vector3(2, 1, 1), Visuals.Material(new Color(1, 1, 0)), name: "Lamp")).Register().NewModel();
        Assert.Equal(("Lamp", 0.5f), (built.name, Largest(built)));
        // With no factory, NewModel copies the embedded crate.glb and keeps the Lid's converted
        // position and its scale of 2.
        var copied = item.NewModel().transform.Find("Body/Lid");
        Assert.Equal((new Vector3(0, 0.5f, -1), new Vector3(2, 2, 2)), (copied.localPosition, copied.localScale));
        // There is neither a factory nor a GLB for this id, so the model is a box in IconColor,
        // sized to 0.6.
        var box = item.Mod.Item("itemart:box").IconColor(Color.green).ModelSize(0.6f).Register().NewModel();
        Assert.Equal((Color.green, 0.6f), (box.GetComponent<Renderer>().sharedMaterial.color, Largest(box)));
    }

    [Fact]
    public void ClashingEmptyAndGameIdsAreProblemsInTheSelfCheckAndABareIdIsWarnedAbout()
    {
        var first = Game.NewMod("Item Clash One", "itemclash1");
        var second = Game.NewMod("Item Clash Two", "itemclash2");
        Host.Frame();
        // Ids match regardless of case, so the second mod's "ItemClash:Thing" clashes with this
        // one and is the one left unregistered.
        Assert.True(first.Item("itemclash:thing").Register().Registered);
        second.Item("ItemClash:Thing").Register();
        // The base game already has this id.
        second.Item("flumedicine").Register();
        // An id of whitespace only counts as no id; the self-check lists it with an empty id,
        // hence the expected line "  : NOT registered".
        second.Item("  ").Register();
        // A bare id still registers, with a warning that suggests the mod's own id as prefix.
        Assert.True(second.Item("itemclashbare").Register().Registered);

        Assert.Contains("Item id clash 'ItemClash:Thing': Item Clash One and Item Clash Two", SelfCheck.Problems);
        Assert.Contains("Item id 'flumedicine' already in the game", SelfCheck.Problems);
        Assert.True(Game.Logged("[Item Clash Two] Error: An item needs an id."));
        Assert.True(Game.Logged("Item id 'itemclashbare' has no prefix; use 'itemclash2:itemclashbare'"));
        var check = SelfCheck.Run();
        Assert.Contains("  ItemClash:Thing: NOT registered: id already used by Item Clash One", check);
        Assert.Contains("  : NOT registered: no id", check);
    }

    [Fact]
    public void IconsAreTheSpriteTheEmbeddedPngATileOrAPhotoFromTheGamesIconGenerator()
    {
        // Four icon sources are covered: a given sprite, an embedded PNG, a tile in IconColor when
        // the named PNG is missing, and a photo of the model when there is no icon at all.
        var mod = ArtMod();
        var pink = new Color(1, 0, 1);
        var sprite = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
        mod.Item("itemart:given").Icon(sprite).Register();
        mod.Item("itemart:painted").Icon("crate.png").Register();
        mod.Item("itemart:plain").Icon("missing.png").IconColor(Color.red).Register();
        mod.Item("itemart:modelled").Model(() => Visuals.Part(null, PrimitiveType.Sphere, Vector3.zero, Vector3.one, Visuals.Material(pink))).Register();
        // Listing the modelled item in the hardware shop lets the end of the test check that shop
        // rows get the photo as well.
        Shops.Sell(mod, "itemart:modelled", Shops.Hardware);
        Host.Frame();
        // crate.png is solid blue, so any pixel reads back blue.
        Assert.Equal(new Color(0, 0, 1, 1), Def("itemart:painted").Icon.texture.GetPixel(2, 2));
        Assert.True(Game.Logged("[Item Art] Warning: Icon 'missing.png' not found in Item Art's resources."));
        // The fallback tile is filled with IconColor, and (48, 48) is a pixel inside it.
        Assert.Equal(Color.red, Def("itemart:plain").Icon.texture.GetPixel(48, 48));

        // Once a save is in, the item with a model and no icon gets its photo, in the shop too.
        Game.Load();
        // The photo is taken only once a save is loaded; eight seconds gives the icon generator
        // time to finish.
        Host.Wait(8);
        var photo = Def("itemart:modelled").Icon;
        // The model is a pink sphere, so the photo's middle pixel is pink.
        Assert.Equal(pink, photo.texture.GetPixel(128, 128));
        // A sprite that was given directly is kept and not replaced by a photo.
        Assert.Same(sprite, Def("itemart:given").Icon);
        Assert.All(ShopInterface.AllShops.SelectMany(s => s.listingUI).Where(u => u.Listing.Item.ID == "itemart:modelled"), u => Assert.Same(photo, u.Icon.sprite));
    }

    [Fact]
    public void VisualsMakeCachedMaterialsPartsRootsAndModelsFromAnEmbeddedGlb()
    {
        var mod = ArtMod();
        var teal = new Color(0, 0.5f, 0.5f);
        // Materials are cached by their arguments: the same colour, metallic, smoothness and
        // emission return one instance.
        Assert.Same(Visuals.Material(teal, 0.5f, 0.2f, Color.red), Visuals.Material(teal, 0.5f, 0.2f, Color.red));
        var shiny = Visuals.Material(teal, 0.5f, 0.9f);
        // A material that differs only in smoothness is a separate instance.
        Assert.NotSame(Visuals.Material(teal, 0.5f), shiny);
        Assert.Equal((teal, 0.5f, 0.9f), (shiny.GetColor("_BaseColor"), shiny.GetFloat("_Metallic"), shiny.GetFloat("_Smoothness")));

        var root = Visuals.Root("ItemVisualsRoot");
        var leg = Visuals.Part(root.transform, PrimitiveType.Cylinder, new Vector3(0, 1, 0), new Vector3(0.1f, 0.5f, 0.1f), shiny, new Vector3(0, 90, 0));
        Assert.Equal((root.transform, new Vector3(0, 1, 0), new Vector3(0.1f, 0.5f, 0.1f), shiny), (leg.transform.parent, leg.transform.localPosition, leg.transform.localScale, leg.GetComponent<Renderer>().sharedMaterial));
        Assert.Equal(90f, leg.transform.localEulerAngles.y, 3);
        // A part gets a collider only when collider: true is passed.
        Assert.Null(leg.GetComponent<Collider>());
        Assert.NotNull(Visuals.Part(root.transform, PrimitiveType.Cube, Vector3.zero, Vector3.one, shiny, collider: true).GetComponent<Collider>());

        // The GLB, found by its bare name: glTF's +Z toward the viewer becomes Unity's -Z, and V runs upward.
        var lid = Visuals.LoadGlb(mod, "crate.glb").transform.Find("Body/Lid");
        Assert.Equal(new Vector3(0, 0.5f, -1), lid.localPosition);
        var mesh = lid.GetComponent<MeshFilter>().sharedMesh;
        // Each primitive gets its own copy of the three vertices, so vertex 5 is the second
        // primitive's third. Its position (0, 1, 2), normal (0, 0, 1) and UV (0, 0.25) become (0,
        // 1, -2), (0, 0, -1) and (0, 0.75), with V turned into 1 − 0.25.
        Assert.Equal((new Vector3(0, 1, -2), new Vector3(0, 0, -1), new Vector2(0, 0.75f)), (mesh.vertices[5], mesh.normals[5], mesh.uv[5]));
        Assert.Equal(2, mesh.subMeshCount);
        // Submesh 1 uses vertices 3 to 5; negating one axis mirrors the triangle, so the winding
        // is reversed to 3, 5, 4.
        Assert.Equal(new[] { 3, 5, 4 }, mesh.GetTriangles(1));
        var mats = (Material[])lid.GetComponent<Renderer>().sharedMaterials;
        // metallicFactor 0.25 is kept, and roughnessFactor 0.5 becomes smoothness 1 − 0.5.
        Assert.Equal((Color.red, 0.25f, 0.5f), (mats[0].color, mats[0].GetFloat("_Metallic"), mats[0].GetFloat("_Smoothness")));
        var glow = mats[1].GetColor("_EmissionColor");
        // The Glow material's emissiveFactor (1, 0.5, 0) is expected at half strength.
        Assert.Equal((0.5f, 0.25f, 0f), (glow.r, glow.g, glow.b));
        // Another file's material of the same name keeps its own colour.
        Assert.Equal(Color.green, Visuals.LoadGlb(mod, "sign.glb").transform.Find("Body/Lid").GetComponent<Renderer>().sharedMaterials[0].color);

        // A missing resource gives null plus a logged failure that names the exception; nothing is
        // thrown.
        Assert.Null(Visuals.LoadGlb(mod, "nothing.glb"));
        Assert.True(Game.Logged("[Item Art] loading nothing.glb failed: FileNotFoundException"));
    }

    // ---- the test's own art: a GLB and a PNG, made as an exporter would write them ----

    /// <summary>A triangle under a parent node, its mesh in two parts: the material "Red" (red unless another colour is given) and metallic, and glowing orange.</summary>
    static byte[] Glb(string red = "1,0,0,1")
    {
        // The binary chunk holds 24 floats (96 bytes) and then 4 ushorts (8 bytes), the 104 bytes
        // that the JSON's buffer declares.
        var bin = new MemoryStream();
        var w = new BinaryWriter(bin);
        // Positions (0,0,0), (1,0,0) and (0,1,2), three normals (0,0,1), and UVs (0,0), (1,0) and
        // (0,0.25). They fill bytes 0–36, 36–72 and 72–96, matching the first three buffer views.
        foreach (var f in new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 2, 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 0.25f }) w.Write(f);
        // Indices 0, 1 and 2 fill the 6-byte view at offset 96; the fourth ushort only pads the
        // chunk to 104, a multiple of four.
        foreach (ushort i in new ushort[] { 0, 1, 2, 0 }) w.Write(i);
        // Both primitives share the same accessors and differ only in material. Lid is a child of
        // Body, which gives the path "Body/Lid" that the tests look up.
        var json = $$$"""
            {"asset":{"version":"2.0"},"buffers":[{"byteLength":104}],
            "bufferViews":[{"buffer":0,"byteOffset":0,"byteLength":36},{"buffer":0,"byteOffset":36,"byteLength":36},
            {"buffer":0,"byteOffset":72,"byteLength":24},{"buffer":0,"byteOffset":96,"byteLength":6}],
            "accessors":[{"bufferView":0,"componentType":5126,"count":3,"type":"VEC3"},{"bufferView":1,"componentType":5126,"count":3,"type":"VEC3"},
            {"bufferView":2,"componentType":5126,"count":3,"type":"VEC2"},{"bufferView":3,"componentType":5123,"count":3,"type":"SCALAR"}],
            "materials":[{"name":"Red","pbrMetallicRoughness":{"baseColorFactor":[{{{red}}}],"metallicFactor":0.25,"roughnessFactor":0.5}},
            {"name":"Glow","emissiveFactor":[1,0.5,0]}],
            "meshes":[{"primitives":[{"attributes":{"POSITION":0,"NORMAL":1,"TEXCOORD_0":2},"indices":3,"material":0},
            {"attributes":{"POSITION":0,"NORMAL":1,"TEXCOORD_0":2},"indices":3,"material":1}]}],
            "nodes":[{"name":"Body","children":[1]},{"name":"Lid","mesh":0,"translation":[0,0.5,1],"scale":[2,2,2]}]}
            """;
        // Pads with spaces to a multiple of four bytes, since GLB chunks must be aligned; for
        // example, 1001 characters become 1004. Padding characters equals padding bytes only while
        // the JSON is ASCII.
        var text = Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) / 4 * 4));
        var glb = new MemoryStream();
        var o = new BinaryWriter(glb);
        // A 12-byte header: magic, container version 2, and the total length, which counts both
        // chunks with their 8-byte headers.
        o.Write(0x46546C67); o.Write(2); o.Write(12 + 8 + text.Length + 8 + (int)bin.Length);
        // Each chunk is written as its length, then its type, then its data.
        o.Write(text.Length); o.Write(0x4E4F534A); o.Write(text);
        o.Write((int)bin.Length); o.Write(0x004E4942); o.Write(bin.ToArray());
        return glb.ToArray();
    }

    /// <summary>A 4×4 PNG of one colour.</summary>
    static byte[] Png(Color32 c)
    {
        const int size = 4;
        var pixels = new MemoryStream();
        // leaveOpen keeps pixels usable after the zlib stream is disposed, and disposing writes
        // the end of the compressed data before ToArray reads it.
        using (var z = new ZLibStream(pixels, CompressionLevel.Fastest, true))
            for (int y = 0; y < size; y++) { z.WriteByte(0); for (int x = 0; x < size; x++) z.Write(new[] { c.r, c.g, c.b, c.a }); }
        var png = new MemoryStream();
        // The fixed PNG signature.
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        // Writes a chunk as the big-endian data length, then type and data, then a CRC-32 of type
        // and data.
        void Chunk(string type, byte[] data)
        {
            var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint crc = ~0u;
            // Bitwise CRC-32: each bit shifts right and XORs in the polynomial only when the low
            // bit was set. -(int)(crc & 1) is either all ones or zero, which turns that choice
            // into a mask.
            foreach (var b in body) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1)); }
            png.Write(BigEndian((uint)data.Length)); png.Write(body); png.Write(BigEndian(~crc));
        }
        // IHDR gives width and height of 4, bit depth 8 and colour type 6 (RGBA), then default
        // compression, default filtering and no interlace.
        Chunk("IHDR", BigEndian((uint)size).Concat(BigEndian((uint)size)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
        Chunk("IDAT", pixels.ToArray());
        Chunk("IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    /// <summary>
    /// Most significant byte first, so 4 becomes {0, 0, 0, 4}.
    /// </summary>
    static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
}
