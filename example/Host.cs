using System;
using Godot;

namespace MiningGame.Example;

/// <summary>The host's part: what the Godot runtime does when it plays a scene and feeds it input.</summary>
public static class Host
{
    public const double FrameTime = 1.0 / 60.0;

    /// <summary>Terrain tile sources by the source ids the layer configs use, with each layer's tileset art.</summary>
    private static readonly (int Id, string Texture)[] TerrainSources =
    {
        (0, "res://Assets/Blocks/Rock Bottom Tilesets/Stone_Lush.png"),
        (1, "res://Assets/Blocks/Rock Bottom Tilesets/Stone_Mushroom.png"),
        (3, "res://Assets/Blocks/Rock Bottom Tilesets/Magnetic.png"),
        (10, "res://Assets/Blocks/Rock_Bottom_Tiles-Deco-Foundry/Crystal_Tileset.png"),
        (11, "res://Assets/Blocks/Rock_Bottom_Tiles-Deco-Foundry/Molten_Tileset.png"),
        (17, "res://Assets/Blocks/Rock_Bottom_Deco+/StoneSand_Tileset.png"),
        (21, "res://Assets/Blocks/Rock_Bottom_Void_Cosmos/Void_Tileset.png"),
        (22, "res://Assets/Blocks/Rock_Bottom_Void_Cosmos/Cosmos_Tileset.png"),
        // Clouds, mushroom caps and stems, and the final-boss bedrock: no art of their own here.
        (13, null), (14, null), (15, null), (TerrainManager.FinalBossBedrockSourceId, null),
    };

    /// <summary>
    /// Adds the autoloads to /root, then makes the scene the current scene and adds it, so its
    /// _Ready runs.
    /// </summary>
    public static SceneTree Play(Node scene, params Node[] autoloads)
    {
        var tree = new SceneTree();
        foreach (var autoload in autoloads)
            tree.Root.AddChild(autoload);
        tree.CurrentScene = scene;
        tree.Root.AddChild(scene);
        return tree;
    }

    /// <summary>The imager scene: a TerrainImager as its root.</summary>
    public static TerrainImager ImagerScene() => new() { Name = "TerrainImager" };

    /// <summary>
    /// The terrain test scene: TerrainManager with its four tile layers sharing one TileSet, a
    /// CanvasModulate, a Camera2D and a TerrainTestController; layer is the exported
    /// CurrentLayerIndex.
    /// </summary>
    public static Node2D TerrainScene(int layer = 0)
    {
        var tileSet = new TileSet { TileSize = new Vector2I(16, 16) };
        foreach (var (id, path) in TerrainSources)
        {
            var source = new TileSetAtlasSource { Texture = path == null ? null : GD.Load<Texture2D>(path) };
            tileSet.AddSource(source, id);
            for (int x = 0; x < (source.Texture?.GetWidth() ?? 0) / 16; x++)
            for (int y = 0; y < source.Texture.GetHeight() / 16; y++)
                source.CreateTile(new Vector2I(x, y));
        }

        var terrain = new TerrainManager { Name = "TerrainManager", CurrentLayerIndex = layer };
        foreach (string name in new[] { "RenderLayer", "OreLayer", "CollisionLayer", "CloudLayer" })
            terrain.AddChild(new TileMapLayer { Name = name, TileSet = tileSet });

        var root = new Node2D { Name = "TerrainTest" };
        root.AddChild(terrain);
        root.AddChild(new CanvasModulate { Name = "CanvasModulate" });
        root.AddChild(new Camera2D { Name = "Camera2D" });
        root.AddChild(new TerrainTestController { Name = "TerrainTestController" });
        return root;
    }

    /// <summary>
    /// Runs one typed command: frames N, hold ACTION N, click X Y, shift-click X Y, key K or quit.
    /// Returns false on quit.
    /// </summary>
    public static bool Run(SceneTree tree, string command)
    {
        string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return true;
        switch (words[0])
        {
            case "quit":
                return false;
            case "frames":
                Frames(tree, int.Parse(words[1]));
                break;
            case "hold":
                Input.ActionPress(words[1]);
                Frames(tree, int.Parse(words[2]));
                Input.ActionRelease(words[1]);
                break;
            case "click":
            case "shift-click":
                bool shift = words[0] == "shift-click";
                if (shift)
                    Input.ParseInputEvent(new InputEventKey { Keycode = Key.Shift, Pressed = true });
                var at = new Vector2(float.Parse(words[1]), float.Parse(words[2]));
                Press(tree, new InputEventMouseButton { ButtonIndex = MouseButton.Left, Position = at, Pressed = true },
                    new InputEventMouseButton { ButtonIndex = MouseButton.Left, Position = at });
                if (shift)
                    Input.ParseInputEvent(new InputEventKey { Keycode = Key.Shift });
                break;
            case "key":
                var key = Enum.Parse<Key>(words[1]);
                Press(tree, new InputEventKey { Keycode = key, Pressed = true }, new InputEventKey { Keycode = key });
                break;
            default:
                Console.WriteLine($"unknown command: {command}");
                break;
        }
        return true;
    }

    /// <summary>Each event is followed by one frame.</summary>
    private static void Press(SceneTree tree, InputEvent press, InputEvent release)
    {
        Input.ParseInputEvent(press);
        Frames(tree, 1);
        Input.ParseInputEvent(release);
        Frames(tree, 1);
    }

    private static void Frames(SceneTree tree, int count)
    {
        for (int i = 0; i < count; i++)
            tree.Iterate(FrameTime);
    }
}
