using Il2CppScheduleOne.UI;
using StandIn;
using UnityEngine;
using VelvoTo.Internal;
using Xunit;

namespace VelvoTo.Tests;

/// <summary>Placeable items, played as a player would: hold one, aim, turn, click, save, leave, load, pick up.</summary>
public class PlacementTests
{
    static Mod _mod;
    static Mod PlacementMod => _mod ??= Game.NewMod("Placement Mod", "placement");

    /// <summary>The ghost, or a placed copy, as the scene has it (null when there is none).</summary>
    static GameObject Find(string name) => Resources.FindObjectsOfTypeAll<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == name);

    /// <summary>Gives the player some of the item and takes it in hand.</summary>
    static void HoldInHand(Item item, int quantity)
    {
        Assert.True(item.Give(quantity));
        Host.Pockets.Equip(Host.Pockets.Hotbar.Slots.FindIndex(s => s.ItemInstance?.ID == item.Id));
        Host.Frame();
    }

    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 0.001f, $"expected {expected}, got {actual}");

    static string SavedData(string folder) => File.ReadAllText(Path.Combine(folder, "VelvoTo", "velvoto.json"));

    [Fact]
    public void HeldItemIsPlacedWhereTheGhostShowsKeptInTheSaveAndPickedUp()
    {
        var lamp = PlacementMod.Item("placement:lamp").Name("Placement Lamp").Placeable().Register();
        int placed = 0, picked = 0;
        lamp.Placed += _ => placed++;
        lamp.PickedUp += _ => picked++;
        var folder = Game.Load();
        HoldInHand(lamp, 2);

        // The camera is 1.7 m up looking ahead along z: the ghost rests on the floor, facing the player.
        Host.Aim(new Vector3(0, 0, 2));
        var ghost = Find("VelvoTo_Ghost");
        Assert.True(ghost.activeSelf);
        Assert.True(Models.Bounds(ghost, out var b));
        Assert.Equal(0f, b.min.y, 3);
        Near(new Vector3(0, 0.15f, 2), ghost.transform.position);
        Assert.Equal(180f, ghost.transform.eulerAngles.y, 2);
        Assert.Contains("Left click: place Placement Lamp    R / mouse wheel: turn", GUI.Drawn);

        Host.Tap(KeyCode.R);
        Assert.Equal(195f, ghost.transform.eulerAngles.y, 2);
        Host.Scroll(3);
        Assert.Equal(210f, ghost.transform.eulerAngles.y, 2);
        Host.Scroll(-1);
        Assert.Equal(195f, ghost.transform.eulerAngles.y, 2);

        Host.LeftClick();
        var copy = Assert.Single(lamp.PlacedCopies);
        Assert.Equal((1, 1), (placed, lamp.Carried));
        Near(new Vector3(0, 0.15f, 2), copy.Position);
        Assert.Equal(195f, copy.Yaw, 2);
        Assert.NotNull(copy.GameObject.GetComponentInChildren<Collider>());
        copy.Data["colour"] = "red";

        Host.Save();
        Assert.Contains("\"placement:lamp\"", SavedData(folder));
        Host.Leave();
        Assert.Empty(lamp.PlacedCopies);
        Assert.Null(Find("VelvoTo_placement:lamp_" + copy.Uid));

        Game.Load(folder);
        var back = Assert.Single(lamp.PlacedCopies);
        Assert.Equal((copy.Uid, copy.Position, "red"), (back.Uid, back.Position, back.Data["colour"]));
        Assert.Equal(195f, back.GameObject.transform.eulerAngles.y, 2);
        Assert.NotNull(Find("VelvoTo_placement:lamp_" + copy.Uid));

        // Empty-handed, aiming at it and holding the use key for 0.7 s gives it back.
        Host.Aim(back.Position);
        Assert.Contains("Hold E to pick up Placement Lamp", GUI.Drawn);
        Host.Hold(Frame.UseKey, 0.5f);
        Assert.Single(lamp.PlacedCopies);
        Host.Hold(Frame.UseKey, 1f);
        Assert.Empty(lamp.PlacedCopies);
        Assert.Equal((1, 1), (picked, lamp.Carried));
        Assert.Null(Find("VelvoTo_placement:lamp_" + copy.Uid));
        Host.Save();
        Assert.DoesNotContain("\"placement:lamp\"", SavedData(folder));
    }

    [Fact]
    public void WallsOnlyWhenAllowedAndNothingPlacedWithoutASpotOrAnItem()
    {
        // Models with no collider of their own: a placed copy is given one, shaped to the model.
        GameObject Model(Vector3 size) { var root = Visuals.Root("Model"); Visuals.Part(root.transform, PrimitiveType.Cube, new Vector3(0, size.y / 2, 0), size, Visuals.Material(Color.blue)); return root; }
        var bench = PlacementMod.Item("placement:bench").Name("Placement Bench").Placeable().Model(() => Model(new Vector3(1.2f, 0.4f, 0.3f))).Register();
        var sign = PlacementMod.Item("placement:sign").Name("Placement Sign").Placeable(onWalls: true).Model(() => Model(new Vector3(0.6f, 0.4f, 0.1f))).Register();
        Game.Load();
        HoldInHand(bench, 1);

        // The wall stands 4 m ahead; the floor out of reach is no spot either.
        foreach (var aim in new[] { new Vector3(0, 1.7f, 10), new Vector3(0, 0, -20) })
        {
            Host.Aim(aim);
            Assert.False(Find("VelvoTo_Ghost").activeSelf);
            Assert.Contains("Aim at the floor nearby", GUI.Drawn);
            Host.LeftClick();
            Assert.Empty(bench.PlacedCopies);
            Assert.Equal(1, bench.Carried);
        }

        // The last one is placed, turned to face the player, so its length runs along z; with none
        // left, a click places nothing more.
        Host.Aim(new Vector3(2, 0, 0));
        Host.LeftClick();
        Host.LeftClick();
        Assert.Equal(270f, Assert.Single(bench.PlacedCopies).Yaw, 2);
        Assert.Equal(0, bench.Carried);
        // Its collider runs along its length: aiming at its far end finds it.
        Host.Aim(new Vector3(2, 0.2f, 0.5f));
        Assert.Contains("Hold E to pick up Placement Bench", GUI.Drawn);

        HoldInHand(sign, 1);
        Host.Aim(new Vector3(0, 1.7f, 10));
        Host.Tap(KeyCode.R);
        var ghost = Find("VelvoTo_Ghost");
        Assert.True(ghost.activeSelf);
        // Its back against the wall's face (z 4), facing out into the room, turned 15 degrees.
        Assert.True(Models.Bounds(ghost, out var b));
        Assert.Equal(4f, b.max.z, 3);
        Near(new Vector3(0, 180, 15), ghost.transform.eulerAngles);
        Host.LeftClick();
        var onWall = Assert.Single(sign.PlacedCopies);
        Near(ghost.transform.position, onWall.GameObject.transform.position);
        Near(new Vector3(0, 180, 15), onWall.GameObject.transform.eulerAngles);
    }

    [Fact]
    public void FullPocketsKeepItPlacedWithANoRoomNoticeAndRemoveGivesNothingBack()
    {
        var crate = PlacementMod.Item("placement:crate").Name("Placement Crate").Placeable().Register();
        var picked = 0;
        crate.PickedUp += _ => picked++;
        Game.Load();
        HoldInHand(crate, 2);
        Host.Aim(new Vector3(-1, 0, 2));
        Host.LeftClick();
        Host.Aim(new Vector3(1, 0, 2));
        Host.LeftClick();
        Assert.Equal(2, crate.PlacedCopies.Count);

        Host.Pockets.AddItemToInventory(Il2CppScheduleOne.Registry.GetItem("baggie").GetDefaultInstance(80));
        Host.Pockets.Equip(-1);
        var notices = NotificationsManager.Instance.Shown;
        var before = notices.Count;
        Host.Hold(Frame.UseKey, 1f);
        Assert.Equal(2, crate.PlacedCopies.Count);
        Assert.Equal(("No room", "Make room in your pockets to pick up the Placement Crate."), (notices[before].Title, notices[before].Subtitle));
        Assert.False(crate.PlacedCopies[0].ReturnToPlayer());
        Assert.Equal(0, picked);

        // Removing takes it out of the world and gives nothing; with room, ReturnToPlayer gives it back.
        crate.PlacedCopies[0].Remove();
        Assert.Equal((1, 0, 1), (crate.PlacedCopies.Count, crate.Carried, picked));
        Host.Pockets.RemoveAmountOfItem("baggie", 10);
        var last = crate.PlacedCopies[0];
        Assert.True(last.ReturnToPlayer());
        Assert.Equal((0, 1, 2), (crate.PlacedCopies.Count, crate.Carried, picked));
        Assert.True(last.GameObject == null);
    }

    [Fact]
    public void GuestGetsTheCoopHintAndPlacesNothing()
    {
        var stool = PlacementMod.Item("placement:stool").Name("Placement Stool").Placeable().Register();
        Game.Load(play: Play.Guest);
        HoldInHand(stool, 1);
        Host.Aim(new Vector3(0, 0, 2));
        Assert.Contains("Only the host can place items in co-op (for now).", GUI.Drawn);
        Host.LeftClick();
        Assert.Empty(stool.PlacedCopies);
        Assert.Equal(1, stool.Carried);
        Game.Load();
    }
}
