/*
 * Tests the terrain by starting a full Godot scene through the Scene helper, driving it with
 * scripted commands ("frames N", "hold", "click", "shift-click", "key R") and checking terrain
 * queries against the tile-layer cells and the events it raised. Each test starts its own scene.
 * Handlers are attached before the commands that fire them, so no event is missed. Layer contents
 * are compared as whole sets, so any tile that is extra or missing fails the test.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Xunit;

namespace MiningGame.Tests;

public class TerrainSceneTests
{
    [Fact]
    public void StartBuildsTheWorldAndLoadsChunksWhoseCellsMatchTheTiles()
    {
        var loaded = new List<Vector2I>();
        // The setup callback must subscribe before _Ready runs; otherwise the first nine loads
        // would be missed and the count of 9 below would fail.
        var scene = Scene.Start(setup: t => t.ChunkLoaded += loaded.Add);
        var terrain = scene.Terrain;

        // _Ready loads the 3x3 chunks around spawn; the rest of the window follows, two a frame.
        Assert.Equal(9, loaded.Count);
        Assert.All(loaded, c => Assert.InRange(c.X, -1, 1));
        scene.Run("frames 120");
        // 225 is a 15 by 15 window of chunks. 120 frames at two loads a frame allow 240 loads,
        // which is enough for the 216 still missing after the first nine.
        Assert.Equal(225, loaded.Distinct().Count());

        // ChunkCells turns each chunk coordinate into its cells, so the layer comparisons cover
        // only streamed chunks. The NotEmpty check keeps the ore-layer comparison from passing on
        // two empty sets.
        var cells = loaded.SelectMany(Scene.ChunkCells).ToList();
        var solid = cells.Where(terrain.IsSolid).ToHashSet();
        var gold = cells.Where(p => terrain.IsSolid(p) && terrain.HasGoldOre(p)).ToHashSet();
        Assert.NotEmpty(gold);
        Assert.True(solid.SetEquals(scene.Cells("RenderLayer")));
        Assert.True(solid.SetEquals(scene.Cells("CollisionLayer")));
        Assert.True(gold.SetEquals(scene.Cells("OreLayer")));
        Assert.All(solid, p => Assert.NotEqual(TerrainManager.EMPTY, terrain.GetTile(p)));
    }

    [Fact]
    public void PanningStreamsChunksInAheadAndOutBehind()
    {
        var loaded = new List<Vector2I>();
        var unloaded = new List<Vector2I>();
        var scene = Scene.Start(setup: t => { t.ChunkLoaded += loaded.Add; t.ChunkUnloaded += unloaded.Add; });
        scene.Run("frames 120");
        var before = scene.Cells("RenderLayer");
        loaded.Clear();

        // The asserted bounds fit chunks 8 tiles (128 px) wide. At 200 px the camera sits in
        // column 1, so the window becomes columns -6..8. Column -7 (x -56..-49) drops out and
        // column 8 (x 64..71) comes in. Rows stay -7..7 because the camera does not move
        // vertically.
        scene.Run("hold ui_right 60");   // 200 px: into chunk column 1

        Assert.Equal(200f, scene.Tree.CurrentScene.GetNode<Camera2D>("Camera2D").Position.X, 1);
        // Exactly one column unloads and one loads, each a full column of 15 rows.
        Assert.Equal(Enumerable.Range(-7, 15).Select(y => new Vector2I(-7, y)).ToHashSet(), unloaded.ToHashSet());
        Assert.Equal(Enumerable.Range(-7, 15).Select(y => new Vector2I(8, y)).ToHashSet(), loaded.ToHashSet());
        var after = scene.Cells("RenderLayer");
        Assert.Contains(before, c => c.X < -48);
        Assert.DoesNotContain(after, c => c.X < -48);
        Assert.Contains(after, c => c.X >= 64);
    }

    [Fact]
    public void ClickMinesTheTileAndItsDecorationAndAClickOnAirDoesNothing()
    {
        var scene = Scene.Start();
        var terrain = scene.Terrain;
        var cleared = new List<(Vector2I, byte, bool, int)>();
        var removed = new List<Vector2I>();
        terrain.TileCleared += (p, t, ore, layer) => cleared.Add((p, t, ore, layer));
        terrain.DecorationRemoved += (p, layer) => removed.Add(p);
        scene.Run("frames 120");

        // A block with a grass sprite standing on it.
        var grass = terrain.GetNode<Node>("DecorationSprites").GetChildren().OfType<Sprite2D>()
            .Where(s => s.Visible && s.Hframes > 1).Select(s => terrain.PixelToTile(s.Position))
            .First(p => terrain.IsSolid(p + new Vector2I(0, 1)));
        // The block under the grass is mined, so removing it must also remove the decoration above
        // it.
        var block = grass + new Vector2I(0, 1);
        byte type = terrain.GetTile(block);
        bool ore = terrain.HasGoldOre(block);

        scene.Run($"click {scene.At(block)}");

        // Type and ore flag were read before the click. One TileCleared event must report them
        // together with layer 0.
        Assert.Equal(new[] { (block, type, ore, 0) }, cleared);
        Assert.Equal(new[] { grass }, removed);
        Assert.False(terrain.IsSolid(block));
        Assert.DoesNotContain(block, scene.Cells("RenderLayer"));
        Assert.DoesNotContain(block, scene.Cells("CollisionLayer"));

        var render = scene.Cells("RenderLayer");
        // Clicking the now-empty block again and clicking a point high above the surface must
        // raise no event and leave the render layer unchanged.
        scene.Run($"click {scene.At(block)}", $"click {scene.At(new Vector2I(0, -20))}");
        Assert.Single(cleared);
        Assert.True(render.SetEquals(scene.Cells("RenderLayer")));
    }

    [Fact]
    public void DamageCountsDownTheTileHealthBeforeItBreaks()
    {
        var scene = Scene.Start();
        var terrain = scene.Terrain;
        var damaged = new List<(Vector2I, int)>();
        var cleared = new List<Vector2I>();
        terrain.TileDamaged += (p, health) => damaged.Add((p, health));
        terrain.TileCleared += (p, t, ore, layer) => cleared.Add(p);
        // Plain stone is chosen so that an ore tile's different health cannot affect the count.
        var stone = Enumerable.Range(0, 100).Select(y => new Vector2I(3, y))
            .First(p => terrain.GetTile(p) == TerrainManager.STONE && !terrain.HasGoldOre(p));

        // Health goes 3, 2, 1, then breaks. Only the third hit returns true, and it raises
        // TileCleared instead of a TileDamaged event.
        Assert.False(terrain.DamageBlock(stone));
        Assert.False(terrain.DamageBlock(stone));
        Assert.True(terrain.DamageBlock(stone));

        Assert.Equal(new[] { (stone, 2), (stone, 1) }, damaged);
        Assert.Equal(new[] { stone }, cleared);
        // Hitting the tile once it is air, or a coordinate far outside the loaded area, returns
        // false and raises nothing.
        Assert.False(terrain.DamageBlock(stone));
        Assert.False(terrain.DamageBlock(new Vector2I(5000, 5)));
    }

    private partial class PlayerUpgrades : Node
    {
        /// <summary>
        /// Refuses ore in every layer, so any click on ore must bounce rather than mine.
        /// </summary>
        public bool CanMineOreInLayer(int layer) => false;
    }

    [Fact]
    public void OreTheLayerDoesNotAllowYetBouncesTheHit()
    {
        var scene = Scene.Start(0, null, new PlayerUpgrades { Name = "PlayerUpgrades" });
        var terrain = scene.Terrain;
        var bounced = new List<Vector2I>();
        terrain.OreBounced += bounced.Add;
        terrain.TileCleared += (p, t, ore, layer) => Assert.Fail("cleared");
        var ore = (from x in Enumerable.Range(-30, 60) from y in Enumerable.Range(0, 19) select new Vector2I(x, y))
            .First(p => terrain.IsSolid(p) && terrain.HasGoldOre(p));

        scene.Run($"click {scene.At(ore)}");

        Assert.Equal(new[] { ore }, bounced);
        Assert.True(terrain.IsSolid(ore) && terrain.HasGoldOre(ore));
        // The bounced hit leaves the tile at full health.
        Assert.Equal(terrain.GetMaxHealth(2), terrain.GetHealth(ore));
    }

    [Fact]
    public void ShiftClickExplodesEverySolidTileInTheRadius()
    {
        var scene = Scene.Start();
        var terrain = scene.Terrain;
        var cleared = new List<Vector2I>();
        terrain.TileCleared += (p, t, ore, layer) => cleared.Add(p);
        scene.Run("frames 1");
        var center = new Vector2I(0, 30);
        // The disc includes its boundary (dx² + dy² ≤ 100), a radius of 10 tiles around (0, 30).
        var disc = (from dx in Enumerable.Range(-10, 21) from dy in Enumerable.Range(-10, 21)
                    where dx * dx + dy * dy <= 100 select center + new Vector2I(dx, dy)).ToList();
        var solid = disc.Where(terrain.IsSolid).ToHashSet();
        Assert.NotEmpty(solid);

        scene.Run($"shift-click {scene.At(center)}");

        // Equal counts together with set equality mean no tile was cleared twice.
        Assert.Equal(solid.Count, cleared.Count);
        Assert.True(solid.SetEquals(cleared));
        Assert.DoesNotContain(disc, terrain.IsSolid);
        Assert.Empty(scene.Cells("RenderLayer").Intersect(disc));
    }

    [Fact]
    public void KeyRRegeneratesTheWorldFromANewSeed()
    {
        var scene = Scene.Start();
        var terrain = scene.Terrain;
        scene.Run("frames 1");
        var region = (from x in Enumerable.Range(-60, 120) from y in Enumerable.Range(0, 100) select new Vector2I(x, y)).ToList();
        var solidBefore = region.Where(terrain.IsSolid).ToHashSet();

        scene.Run("key R");

        // The scene starts from seed 1234, so after R both the seed and the solid tiles must
        // differ.
        Assert.NotEqual(1234f, terrain.NoiseSeed);
        Assert.False(solidBefore.SetEquals(region.Where(terrain.IsSolid)));
        scene.Run("frames 120");
        // The box x -40..39, y < 60 lies inside the reloaded window of x -56..63, so after
        // streaming every solid tile in it must be rendered.
        var box = region.Where(p => p.X is >= -40 and < 40 && p.Y < 60).ToList();
        Assert.True(box.Where(terrain.IsSolid).ToHashSet().SetEquals(scene.Cells("RenderLayer").Intersect(box)));
    }

    [Fact]
    public void QueriesAnswerFromTheGeneratedTiles()
    {
        var terrain = Scene.Start().Terrain;

        // PixelToTile floors by 16 px: -0.5 becomes -1 and -16 becomes -1, while 31.9 becomes 1
        // and 32 becomes 2. TileToPixel returns the tile's corner, so (2, -3) maps to (32, -48).
        Assert.Equal(new Vector2I(-1, -1), terrain.PixelToTile(new Vector2(-0.5f, -16f)));
        Assert.Equal(new Vector2I(1, 2), terrain.PixelToTile(new Vector2(31.9f, 32f)));
        Assert.Equal(new Vector2(32, -48), terrain.TileToPixel(new Vector2I(2, -3)));
        Assert.Equal(0, terrain.GetSpawnY());

        for (int x = -20; x <= 20; x++)
        {
            float surface = terrain.GetSurfaceHeight(x);
            Assert.InRange(surface, 5f - 8f, 5f + 8f);
            // The tile just above the rounded-up surface height must be air.
            Assert.False(terrain.IsSolid(x, (int)System.MathF.Ceiling(surface) - 1));
        }
        Assert.Equal(TerrainManager.EMPTY, terrain.GetTile(new Vector2I(-129, 50)));
        Assert.False(terrain.IsSolid(new Vector2I(0, 192)));

        var center = (from x in Enumerable.Range(-60, 120) from y in Enumerable.Range(20, 100) select new Vector2I(x, y))
            .First(p => terrain.IsSolid(p) && terrain.HasGoldOre(p));
        // GetOresInRadius must match a brute-force search of solid gold tiles within an inclusive
        // radius of 12.
        var ores = terrain.GetOresInRadius(center.X, center.Y, 12).ToHashSet();
        var gold = (from dx in Enumerable.Range(-12, 25) from dy in Enumerable.Range(-12, 25)
                    where dx * dx + dy * dy <= 144 let p = center + new Vector2I(dx, dy)
                    where terrain.IsSolid(p) && terrain.HasGoldOre(p) select p).ToHashSet();
        Assert.NotEmpty(gold);
        Assert.True(gold.SetEquals(ores));

        var oreTile = gold.First();
        // Damage info is (tile type, ore flag, max health). Air and tiles far out of range both
        // give (-1, 0, 1).
        Assert.Equal(new Vector3I(terrain.GetTile(oreTile), 1, terrain.GetMaxHealth(terrain.GetTile(oreTile))), terrain.GetTileDamageInfo(oreTile));
        Assert.Equal(new Vector3I(-1, 0, 1), terrain.GetTileDamageInfo(new Vector2I(0, -20)));
        Assert.Equal(new Vector3I(-1, 0, 1), terrain.GetTileDamageInfo(new Vector2I(900, 0)));
    }
}
