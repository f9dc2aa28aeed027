/*
 * Wraps a running terrain scene for tests. Start builds it through Host, fixes a 256 by 192 world
 * centred on x 0 with seed 1234, and applies the optional setup before playing, so setup can still
 * override these. Run hands text commands to Host in order, and At turns a tile into the screen
 * point a click needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using MiningGame.Example;

namespace MiningGame.Tests;

/// <summary>The example's terrain scene, started on a small world with a fixed seed.</summary>
public sealed class Scene
{
    public SceneTree Tree;
    public TerrainManager Terrain;

    public static Scene Start(int layer = 0, Action<TerrainManager> setup = null, params Node[] autoloads)
    {
        var root = Host.TerrainScene(layer);
        var terrain = root.GetNode<TerrainManager>("TerrainManager");
        terrain.WorldWidth = 256;
        terrain.WorldHeight = 192;
        terrain.WorldOffsetX = 128;
        terrain.MapLeft = -128;
        terrain.MapRight = 128;
        terrain.MapHeight = 192;
        terrain.NoiseSeed = 1234;
        setup?.Invoke(terrain);
        return new Scene { Tree = Host.Play(root, autoloads), Terrain = terrain };
    }

    public void Run(params string[] commands)
    {
        foreach (string command in commands)
            Host.Run(Tree, command);
    }

    public TileMapLayer Layer(string name) => Terrain.GetNode<TileMapLayer>(name);

    public HashSet<Vector2I> Cells(string layer) => Layer(layer).GetUsedCells().ToHashSet();

    /// <summary>The screen pixel over a tile's centre, for the camera where it is now.</summary>
    public string At(Vector2I tile)
    {
        var camera = Tree.CurrentScene.GetNode<Camera2D>("Camera2D").Position;
        // Tiles are 16 pixels and the camera maps to (576, 324); for example, tile (2, 3) with the
        // camera at the origin gives 576 + 40 and 324 + 56, which is 616 380.
        var screen = new Vector2(576, 324) + new Vector2(tile.X * 16 + 8, tile.Y * 16 + 8) - camera;
        return $"{screen.X} {screen.Y}";
    }

    /// <summary>
    /// Chunk (cx, cy) covers the 8 by 8 tiles that start at (cx*8, cy*8).
    /// </summary>
    public static IEnumerable<Vector2I> ChunkCells(Vector2I chunk) =>
        from x in Enumerable.Range(chunk.X * 8, 8) from y in Enumerable.Range(chunk.Y * 8, 8) select new Vector2I(x, y);
}
