/*
 * Drives the terrain scene end to end through Scene and Printed: a crystal chunk broken over
 * twenty clicks, the final boss bedrock band, water ambience fades, the start layer taken from a
 * SceneTransition autoload, background export messages, item drops and lava flowing once its floor
 * is mined. Each test starts a fresh scene with Scene.Start, runs warm-up frames so the area
 * around the camera is built, then attaches event handlers or reads nodes. It then steps input or
 * frames with Scene.Run and asserts. Handlers are attached after the warm-up, so work done during
 * startup does not fill the recorded lists.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Xunit;

namespace MiningGame.Tests;

public class JobTests
{
    /// <summary>
    /// Any loadable stream works here; the same one is given to every crystal hit and break sound,
    /// so each milestone player has something to play and its Playing flag can be checked.
    /// </summary>
    private const string Wav = "res://Assets/SFX/070860424-medium-waterfall-forest-long-l.wav";

    [Fact]
    public void CrystalChunkTakesTwentyClicksThroughItsMilestonesThenShatters()
    {
        var sound = GD.Load<AudioStream>(Wav);
        // The setup callback runs before Host.Play puts the scene in the tree, so the sounds are
        // already assigned when the terrain starts.
        var scene = Scene.Start(3, t =>
        {
            t.CrystalHitSfx = t.CrystalHitMilestone1Sfx = t.CrystalHitMilestone2Sfx = sound;
            t.CrystalHitMilestone3Sfx = t.CrystalHitMilestone4Sfx = t.CrystalBreakSfx = sound;
        });
        var terrain = scene.Terrain;
        var chunk = terrain.GetCrystalChunkPositions().First();
        // Centring the camera on the chunk lets Scene.At map the chunk onto the screen and gets
        // its area built during the warm-up frames.
        scene.Tree.CurrentScene.GetNode<Camera2D>("Camera2D").Position = terrain.TileToPixel(chunk);
        scene.Run("frames 120");
        var damaged = new List<int>();
        var cleared = new List<(Vector2I, byte)>();
        // Records hits left after each click; the 19 clicks that do not break the chunk should
        // give 19, 18, and so on down to 1.
        terrain.TileDamaged += (p, left) => damaged.Add(left);
        terrain.TileCleared += (p, type, ore, layer) => cleared.Add((p, type));
        var container = terrain.GetNode<Node>("CrystalChunks");
        // Converts each sprite position back to a tile to find the chunk's sprite; Single fails if
        // no sprite or several match.
        var sprite = container.GetChildren().OfType<Sprite2D>().Single(s => terrain.PixelToTile(s.Position) == chunk);
        var milestone1 = terrain.GetNode<AudioStreamPlayer>("CrystalMilestone1Player");
        var milestone2 = terrain.GetNode<AudioStreamPlayer>("CrystalMilestone2Player");

        // The first click already reaches milestone 1, while milestone 2 stays silent.
        scene.Run($"click {scene.At(chunk)}");
        Assert.True(milestone1.Playing);
        Assert.False(milestone2.Playing);
        var rays = sprite.GetNode<Sprite2D>("CrystalRays");
        // Stores colour and ray scale at the first band, to show both change once a later
        // milestone is reached.
        var band1 = (sprite.Modulate, rays.Scale);
        // Ten more clicks make eleven in all, which reaches milestone 2 with the chunk still
        // standing, so nothing is cleared yet.
        scene.Run(Enumerable.Repeat($"click {scene.At(chunk)}", 10).ToArray());
        Assert.True(milestone2.Playing);
        Assert.NotEqual(band1, (sprite.Modulate, rays.Scale));
        Assert.NotEqual(0f, rays.Rotation);
        Assert.Empty(cleared);

        // Nine more bring the total to twenty, and the twentieth click breaks the chunk.
        scene.Run(Enumerable.Repeat($"click {scene.At(chunk)}", 9).ToArray());

        // Range(1, 19) gives hits 1 to 19, and 20 - h maps them to 19 down to 1; the breaking
        // click clears the tile and adds no TileDamaged entry.
        Assert.Equal(Enumerable.Range(1, 19).Select(h => 20 - h), damaged);
        Assert.Equal(new[] { (chunk, TerrainManager.CRYSTAL_CHUNK) }, cleared);
        Assert.True(terrain.GetNode<AudioStreamPlayer>("CrystalBreakPlayer").Playing);
        Assert.False(GodotObject.IsInstanceValid(sprite));
        // Shards are told apart from the other sprites in the container by their name prefix;
        // eight spawn at the break.
        var shards = container.GetChildren().OfType<Sprite2D>().Where(s => s.Name.ToString().StartsWith("CrystalShard")).ToList();
        Assert.Equal(8, shards.Count);
        scene.Run("frames 30");
        // After 30 frames every shard has faded a little and moved off the tile centre, which is
        // TileToPixel plus (8, 8) for a 16-pixel tile.
        Assert.All(shards, s => Assert.True(s.Modulate.A < 1f && s.Position != terrain.TileToPixel(chunk) + new Vector2(8, 8)));
        scene.Run("frames 40");
        // By 70 frames all shards have freed themselves, and the chunk no longer appears among the
        // crystal chunk positions.
        Assert.All(shards, s => Assert.False(GodotObject.IsInstanceValid(s)));
        Assert.DoesNotContain(chunk, terrain.GetCrystalChunkPositions());
    }

    [Fact]
    public void FinalBossBedrockFillsItsBandAndClearsAway()
    {
        var scene = Scene.Start();
        var terrain = scene.Terrain;

        // The band built below shows how the arguments are read: rows 150 to 159 (160 is excluded)
        // and a half width of 20, giving columns -20 to 20 (41 in all).
        terrain.PlaceFinalBossBedrock(150, 160, 20);

        var band = (from x in Enumerable.Range(-20, 41) from y in Enumerable.Range(150, 10) select new Vector2I(x, y)).ToHashSet();
        Assert.All(band, p => Assert.Equal(TerrainManager.STONE, terrain.GetTile(p)));
        var overlay = terrain.GetNode<TileMapLayer>("FinalBossBedrock");
        // The overlay layer holds exactly the band's cells, and the render layer holds at least
        // those.
        Assert.True(band.SetEquals(overlay.GetUsedCells()));
        Assert.True(band.IsSubsetOf(scene.Cells("RenderLayer")));

        terrain.ClearFinalBossBedrock();
        // The overlay only becomes invalid after a frame has run, so one frame is stepped before
        // checking.
        scene.Run("frames 1");
        Assert.False(GodotObject.IsInstanceValid(overlay));
        Assert.Null(terrain.GetNodeOrNull("FinalBossBedrock"));
    }

    [Fact]
    public void EnteringAndLeavingWaterFadesTheAmbience()
    {
        var scene = Scene.Start(5);
        var terrain = scene.Terrain;
        Assert.True(terrain.HasWaterOverlay());
        // water_effects.tscn, a scene not written here, cuts the overlay's setup short before its
        // ambience; this finishes that last step as the full overlay would.
        terrain.Call("SetupWaterAmbience");
        var waterfall = terrain.GetNode<AudioStreamPlayer>("WaterfallAmbience");
        var underwater = terrain.GetNode<AudioStreamPlayer>("UnderwaterAmbience");
        Assert.True(waterfall.Playing && underwater.Playing);
        // Before the player enters water the waterfall plays at -6 dB and the underwater track is
        // muted at -80 dB.
        Assert.Equal((-6f, -80f), (waterfall.VolumeDb, underwater.VolumeDb));
        Assert.Equal(AudioStreamWav.LoopModeEnum.Forward, ((AudioStreamWav)waterfall.Stream).LoopMode);
        Assert.Equal(5512, ((AudioStreamWav)waterfall.Stream).LoopEnd);

        terrain.OnPlayerEnteredWater();
        scene.Run("frames 10");
        // Ten frames in, both values lie strictly between their start and end points: pitch moves
        // from 1 towards 0.78, and the underwater volume from -80 towards -4.
        Assert.InRange(waterfall.PitchScale, 0.79f, 0.99f);
        Assert.InRange(underwater.VolumeDb, -79f, -5f);
        scene.Run("frames 30");
        // After 40 frames in all, the fade has landed exactly on its targets.
        Assert.Equal((0.78f, -4f), (waterfall.PitchScale, underwater.VolumeDb));

        // Leaving the water brings both values back to their dry settings within 30 frames.
        terrain.OnPlayerExitedWater();
        scene.Run("frames 30");
        Assert.Equal((1f, -80f), (waterfall.PitchScale, underwater.VolumeDb));
    }

    private partial class SceneTransition : Node
    {
        /// <summary>
        /// Passed to Scene.Start as an autoload named SceneTransition; the printed "Loading level
        /// 3" line shows TerrainManager takes its start layer from this value.
        /// </summary>
        public int CurrentLevelId { get; set; }
    }

    [Fact]
    public void SceneTransitionPicksTheLayerAndSettingsFollowIt()
    {
        Scene scene = null;
        // Layer 0 is requested, but the autoload's level 3 decides the layer.
        string printed = Printed.By(() => scene = Scene.Start(0, null, new SceneTransition { Name = "SceneTransition", CurrentLevelId = 3 }));
        var terrain = scene.Terrain;
        Assert.Contains("Loading level 3 from SceneTransition", printed);
        Assert.Equal(3, terrain.CurrentLayerIndex);
        Assert.Contains("Generating low ceiling terrain", printed);

        // The out-of-range indices -1 and 8 both fall back to layer 0's config object.
        Assert.Same(terrain.GetLayerConfig(0), terrain.GetLayerConfig(-1));
        Assert.Same(terrain.GetLayerConfig(0), terrain.GetLayerConfig(8));
        var modulate = new Color(0.5f, 1f, 0.5f, 0.3f);
        terrain.SetBackgroundModulate(modulate);
        var layerColor = terrain.GetLayerConfig(3).BackgroundModulate;
        // Expected tint traced: red and blue are scaled by the modulate's 0.5 and green by its 1,
        // then all three by 0.6; alpha is set to 1 regardless of the modulate's 0.3.
        Assert.Equal(new Color(layerColor.R * 0.5f * 0.6f, layerColor.G * 0.6f, layerColor.B * 0.5f * 0.6f, 1f),
            ((Sprite2D)terrain.FindChild("FarTileableSprite", true, false)).Modulate);

        // Index 8 is rejected with a message and leaves layer 5 current.
        printed = Printed.By(() => { terrain.SetLayer(5); terrain.SetLayer(8); });
        Assert.Contains("Switched to layer 5: Wispy Waters (source: 17)", printed);
        Assert.Contains("Invalid layer index: 8", printed);
        Assert.Equal(5, terrain.CurrentLayerIndex);
        Assert.Same(terrain.GetLayerConfig(5), terrain.CurrentLayer);
    }

    [Fact]
    public void BackgroundExportReportsThatNoBackgroundTilesWereGenerated()
    {
        Scene scene = null;
        // With AutoExportBackground set, the first frame attempts an export and reports once that
        // the background tiles are not generated.
        string printed = Printed.By(() => { scene = Scene.Start(0, t => t.AutoExportBackground = true); scene.Run("frames 1"); });
        Assert.Single(printed.Split('\n'), l => l.Contains("Cannot export - background tiles not generated yet!"));

        // After that automatic attempt, pressing P prints no further export error.
        printed = Printed.By(() => scene.Run("key P"));
        Assert.DoesNotContain("Cannot export", printed);

        scene = Scene.Start();
        // In a fresh scene without auto export, two presses of P give the message only once.
        printed = Printed.By(() => scene.Run("key P", "key P"));
        Assert.Single(printed.Split('\n'), l => l.Contains("Cannot export - background tiles not generated yet!"));
    }

    [Fact]
    public void ItemDropsReportTheMissingSceneAndMiningGoesOn()
    {
        Scene scene = null;
        string printed = Printed.By(() =>
        {
            // Drops are switched on from setup, before the controller starts; it then prints that
            // DroppedItem.tscn was not found, yet reports drops as enabled.
            scene = Scene.Start(0, t => ((TerrainTestController)t.GetParent().GetNode<Node>("TerrainTestController")).EnableItemDrops = true);
        });
        Assert.Contains("[TerrainTestController] DroppedItem.tscn not found!", printed);
        Assert.Contains("Item drops: Enabled", printed);

        var terrain = scene.Terrain;
        // Takes the first solid tile down column 0, so the click lands on terrain.
        var block = Enumerable.Range(0, 30).Select(y => new Vector2I(0, y)).First(terrain.IsSolid);
        var cleared = new List<Vector2I>();
        terrain.TileCleared += (p, t, ore, layer) => cleared.Add(p);
        scene.Run($"click {scene.At(block)}");
        // The click still clears exactly that tile, and no other.
        Assert.Equal(new[] { block }, cleared);
        Assert.False(terrain.IsSolid(block));
    }

    [Fact]
    public void LavaPoolsFeedTheSimulatorAsChunksLoadAndFlowWhenWoken()
    {
        var scene = Scene.Start();
        var terrain = scene.Terrain;
        var config = terrain.GetLayerConfig(0);
        // The layer config is changed after startup, and Reinitialize then rebuilds the world with
        // cellular generation and lava switched on.
        config.GenType = GenerationType.Cellular;
        config.LavaEnabled = true;

        string printed = Printed.By(() => terrain.Reinitialize(1234));

        Assert.Contains("Generating molten flow terrain", printed);
        Assert.True(terrain.HasLavaData());
        // Lava data exists, yet the simulator holds no cells until chunks load.
        Assert.Equal(0, terrain.GetLavaCellCount());
        var pool = (from cx in Enumerable.Range(-16, 32) from cy in Enumerable.Range(0, 24) select new Vector2I(cx, cy))
            .First(c => terrain.GetLavaPositions(c).Count > 0);
        scene.Tree.CurrentScene.GetNode<Camera2D>("Camera2D").Position = terrain.TileToPixel(new Vector2I(pool.X * 8, pool.Y * 8));
        scene.Run("frames 120");
        // The 15 by 15 window of chunks around the pool is the area expected to be loaded around
        // the camera.
        var loadedChunks = from cx in Enumerable.Range(pool.X - 7, 15) from cy in Enumerable.Range(pool.Y - 7, 15) select new Vector2I(cx, cy);
        var lava = loadedChunks.SelectMany(c => terrain.GetLavaPositions(c)).ToHashSet();
        Assert.True(lava.SetEquals(terrain.GetVisibleLava(-1000, -1000, 1000, 1000)));
        // The simulator holds exactly the lava of the loaded chunks and stays asleep until
        // something changes.
        Assert.Equal(lava.Count, terrain.GetLavaCellCount());
        Assert.False(terrain.IsLavaSimActive());

        // Mining the floor under a pool wakes the simulation, and the lava runs down into the hole.
        var floor = lava.Select(p => p + new Vector2I(0, 1)).First(p => terrain.IsSolid(p) && !lava.Contains(p));
        terrain.ClearTile(floor);
        Assert.True(terrain.IsLavaSimActive());
        scene.Run("frames 30");
        Assert.True(terrain.GetLavaAmount(floor.X, floor.Y) > 0f);
        // Either the floor cell is a surface, or lava also sits in the cell above it.
        Assert.True(terrain.IsLavaSurface(floor.X, floor.Y) || terrain.GetLavaAmount(floor.X, floor.Y - 1) > 0f);
    }
}
