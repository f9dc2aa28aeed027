/*
 * Runs every layer from 0 to 7 through the terrain scene and checks that each one builds its world
 * and its visuals. Each case matches text printed by the generator. It samples the whole 256 by
 * 192 world set by Scene.Start for gold, crystal chunks and visible decorations, then checks named
 * effect nodes and shader paths. Last, it checks how top-level nodes track the camera after
 * panning.
 */
using System.Linq;
using Godot;
using Xunit;

namespace MiningGame.Tests;

public class LayerTests
{
    [Theory]
    [InlineData(0, "Standard pass times")]
    [InlineData(1, "Standard pass times")]
    [InlineData(2, "Generating floating islands terrain")]
    [InlineData(3, "Generating low ceiling terrain")]
    [InlineData(4, "Carved")]
    [InlineData(5, "Generating warped ridged terrain")]
    [InlineData(6, "Generating low ceiling terrain")]
    [InlineData(7, "Generating low ceiling terrain")]
    public void EveryLayerBuildsItsWorldThroughItsGenerator(int layer, string generator)
    {
        Scene scene = null;
        string printed = Printed.By(() => { scene = Scene.Start(layer); scene.Run("frames 120"); });
        var terrain = scene.Terrain;

        Assert.Contains($"Current layer: {layer} - {terrain.GetLayerConfig(layer).Name}", printed);
        // The expected text is a line each layer's generator prints; layers 0 and 1 are matched on
        // pass times rather than on a terrain style.
        Assert.Contains(generator, printed);
        var world = (from x in Enumerable.Range(-128, 256) from y in Enumerable.Range(0, 192) select new Vector2I(x, y)).ToList();
        Assert.Contains(world, p => terrain.IsSolid(p) && terrain.HasGoldOre(p));
        var chunks = terrain.GetCrystalChunkPositions();
        Assert.NotEmpty(chunks);
        // Every chunk position must count both as a crystal chunk and as a gem.
        Assert.All(chunks, p => Assert.True(terrain.HasCrystalChunk(p.X, p.Y) && terrain.HasGem(p)));
        Assert.Contains(terrain.GetNode<Node>("DecorationSprites").GetChildren().OfType<Sprite2D>(), s => s.Visible);
        // Only layer 2 is checked for secondary gold.
        if (layer == 2)
            Assert.Contains(world, p => terrain.IsSolid(p) && terrain.HasSecondaryGoldOre(p));
    }

    [Theory]
    [InlineData(0, "", "ParallaxFarTileable3", "ParallaxFogFrontContainer", "FloatingParticles", "AmbientBugs")]
    [InlineData(1, "res://Assets/Shaders/mushroom_glow.gdshader", "ParallaxFarTileable3", "ParallaxFogFrontContainer", "SporeParticles", "AmbientBugs")]
    [InlineData(2, "", "ParallaxFarTileable3", "ParallaxRainContainer", "ParallaxFogFrontContainer")]
    [InlineData(3, "res://Assets/Shaders/mushroom_glow.gdshader", "ParallaxSparkleNearContainer", "ParallaxSparkleForegroundContainer", "ParallaxFogMidContainer", "SparkleFront", "GlowHalo")]
    [InlineData(4, "", "ParallaxFarTileable2", "ParallaxFogFrontContainer", "EmberDeepParallax", "GlowHalo", "MoltenLavaStreams", "MoltenLavaStream_0")]
    [InlineData(5, "", "ParallaxFarTileable3", "ParallaxFogFrontContainer")]
    [InlineData(6, "res://Assets/Shaders/mushroom_glow.gdshader", "ParallaxFarTileable", "FloatingParticles", "GlowHalo")]
    [InlineData(7, "res://Shaders/cosmos_terrain.gdshader", "ParallaxSparkleBackContainer", "ParallaxSparkleForegroundContainer", "GlowHalo")]
    public void EveryLayerBuildsItsVisualsAndTheyFollowTheCamera(int layer, string shader, params string[] nodes)
    {
        var scene = Scene.Start(layer);
        var terrain = scene.Terrain;
        var config = terrain.GetLayerConfig(layer);
        scene.Run("frames 120");

        Assert.Equal(config.CanvasModulateColor, scene.Tree.CurrentScene.GetNode<CanvasModulate>("CanvasModulate").Color);
        // Each listed name must be a visible CanvasItem somewhere below the terrain.
        Assert.All(nodes, name => Assert.True(terrain.FindChild(name, true, false) is CanvasItem { Visible: true }, name));
        Assert.NotNull(terrain.GetNode<TileMapLayer>("SolidBackgroundLayer").TileSet);
        // An empty string means no terrain shader; the render layer's material is then no
        // ShaderMaterial, and ?? turns the null path into an empty string.
        Assert.Equal(shader, terrain.GetCurrentTerrainShaderPath());
        Assert.Equal(shader, (scene.Layer("RenderLayer").Material as ShaderMaterial)?.Shader.ResourcePath ?? "");
        if (config.UseTerrainEdgeOutline)
            Assert.Equal(new Vector2(256, 192), terrain.GetTerrainOccupancyTexture().GetSize());
        var pulse = scene.Layer("RenderLayer").Modulate;

        // Holding right and then down for 30 frames each moves the camera to (100, 100).
        scene.Run("hold ui_right 30", "hold ui_down 30", "frames 1");

        var camera = scene.Tree.CurrentScene.GetNode<Camera2D>("Camera2D").GlobalPosition;
        Assert.True(camera.DistanceTo(new Vector2(100, 100)) < 0.01f, $"camera at {camera}");
        foreach (var node in terrain.GetChildren().OfType<Node2D>().Where(n => n.TopLevel))
        {
            string name = node.Name;
            // Particles sit on the camera; far tileable and fog nodes are offset by (832, 580),
            // and the foreground sparkle by the screen centre (576, 324) that Scene.At also uses.
            // Any other top-level node is compared with its own position, so it always passes.
            var expected = node is GpuParticles2D ? camera
                : name.StartsWith("ParallaxFarTileable") || name.StartsWith("ParallaxFog") ? camera - new Vector2(832, 580)
                : name == "ParallaxSparkleForegroundContainer" ? camera - new Vector2(576, 324)
                : node.GlobalPosition;
            Assert.True(expected.DistanceTo(node.GlobalPosition) < 0.01f, $"{name} at {node.GlobalPosition}, not {expected}");
        }
        // The render layer's modulate changes over the frames exactly when the layer has pulsing
        // glow on.
        Assert.Equal(config.UsePulsingGlow, scene.Layer("RenderLayer").Modulate != pulse);
    }

    [Fact]
    public void ALayerWithFogButNoFarTextureStillGetsItsFog()
    {
        var terrain = Scene.Start(7).Terrain;
        // Fog is switched on for layer 7 and the far tileable setup is run again directly, which
        // shows the fog container is built even for this layer.
        terrain.GetLayerConfig(7).UseParallaxFog = true;

        terrain.Call("SetupFarTileableParallax");

        Assert.NotNull(terrain.GetNodeOrNull("ParallaxFogFrontContainer"));
    }
}
