/*
 * Checks terrain bookkeeping that can drift out of step with the tiles. It covers the solid
 * background following loaded chunks, secondary gold going with mined cells, and collision removed
 * when terrain is carved for a structure. It also covers crystal decoration rotations on layer 3
 * and mushrooms culled and restored around the player. Each test starts a fresh scene, runs
 * frames, then compares layer cells or sprite lists.
 */
using System.Linq;
using Godot;
using Xunit;

namespace MiningGame.Tests;

public class SlipTests
{
    [Fact]
    public void LoadedChunksFillTheSolidBackgroundAndUnloadedOnesLeaveIt()
    {
        var scene = Scene.Start();
        scene.Run("frames 120");
        var window = from cx in Enumerable.Range(-7, 15) from cy in Enumerable.Range(-7, 15) select new Vector2I(cx, cy);
        // After the warm-up, the background cells are exactly those of chunks -7 to 7 in both
        // directions around the start.
        Assert.True(window.SelectMany(Scene.ChunkCells).ToHashSet().SetEquals(scene.Cells("SolidBackgroundLayer")));

        scene.Run("hold ui_right 60");

        // Sixty frames of holding right shift the loaded window by one chunk, so one column of
        // chunks enters and one leaves.
        var moved = window.Select(c => c + new Vector2I(1, 0));
        Assert.True(moved.SelectMany(Scene.ChunkCells).ToHashSet().SetEquals(scene.Cells("SolidBackgroundLayer")));
    }

    [Fact]
    public void MinedOutCellsKeepNoSecondaryGold()
    {
        var scene = Scene.Start(2);
        var terrain = scene.Terrain;
        scene.Run("frames 120");
        var secondary = (from x in Enumerable.Range(-50, 100) from y in Enumerable.Range(0, 60) select new Vector2I(x, y))
            .Where(p => terrain.IsSolid(p) && terrain.HasSecondaryGoldOre(p)).ToList();
        var clicked = secondary[0];
        // The second target lies more than 12 tiles from the first, so each click acts on its own
        // spot.
        var blasted = secondary.Last(p => p.DistanceTo(clicked) > 12);
        Assert.True(terrain.ShouldDropGold(clicked));

        // A plain click and a shift-click must both remove the gold flags along with the cell.
        scene.Run($"click {scene.At(clicked)}", $"shift-click {scene.At(blasted)}");

        Assert.All(new[] { clicked, blasted }, p =>
        {
            Assert.False(terrain.IsSolid(p));
            Assert.False(terrain.HasSecondaryGoldOre(p));
            Assert.False(terrain.ShouldDropGold(p));
        });
    }

    [Fact]
    public void ClearingTerrainForAStructureLeavesNoCollisionCell()
    {
        var scene = Scene.Start();
        var terrain = scene.Terrain;
        var tile = Enumerable.Range(0, 40).Select(y => new Vector2I(2, y)).First(terrain.IsSolid);
        // The tile starts with a collision cell, so its absence afterwards shows that the carve
        // removed it.
        Assert.Contains(tile, scene.Cells("CollisionLayer"));

        // Structure carving runs when a structure scene spawns in a loaded chunk.
        terrain.Call("ClearTerrainTileAt", tile.X, tile.Y);

        Assert.False(terrain.IsSolid(tile));
        Assert.DoesNotContain(tile, scene.Cells("RenderLayer"));
        Assert.DoesNotContain(tile, scene.Cells("CollisionLayer"));
    }

    [Fact]
    public void CrystalDecorationsGrowFromCeilingsAndWallsWhereTheLayerAllowsIt()
    {
        var scene = Scene.Start(3);
        scene.Run("frames 120");
        var rotations = scene.Terrain.GetNode<Node>("DecorationSprites").GetChildren().OfType<Sprite2D>()
            .Where(s => s.Visible && s.Texture?.ResourcePath.EndsWith("Crystals_Deco.png") == true)
            .Select(s => System.MathF.Round(s.Rotation, 3)).ToHashSet();

        // Compared at three decimal places, the rotations must be exactly the four quarter turns
        // 0, pi, pi/2 and -pi/2.
        Assert.Equal(new[] { 0f, System.MathF.Round(Mathf.Pi, 3), System.MathF.Round(Mathf.Pi / 2f, 3), System.MathF.Round(-Mathf.Pi / 2f, 3) }.ToHashSet(), rotations);
    }

    [Fact]
    public void CulledMushroomsComeBackWhenThePlayerReturns()
    {
        var player = new Node2D { Name = "Player" };
        // Membership in the player group is how this node is recognised; it is added during setup,
        // so it exists before the scene starts.
        player.AddToGroup("player");
        var scene = Scene.Start(1, t => t.GetParent().AddChild(player));
        scene.Run("frames 120");
        var sprites = scene.Terrain.GetNode<Node>("DecorationSprites");
        // Counts the visible sprites within 800 pixels of the origin.
        int Mushrooms() => sprites.GetChildren().OfType<Sprite2D>().Count(s => s.Visible && s.Position.Length() < 800);
        int near = Mushrooms();
        Assert.True(near > 0);

        // Moving the player 3000 pixels away hides every nearby mushroom within one frame; moving
        // back restores the same count.
        player.Position = new Vector2(3000, 0);
        scene.Run("frames 1");
        Assert.Equal(0, Mushrooms());
        player.Position = Vector2.Zero;
        scene.Run("frames 1");

        Assert.Equal(near, Mushrooms());
    }
}
