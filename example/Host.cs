using Godot;

namespace MiningGame.Example;

/// <summary>The host's part: what the Godot runtime does when it plays a scene.</summary>
public static class Host
{
    /// <summary>Makes the scene the current scene and adds it to a new tree, so its _Ready runs.</summary>
    public static SceneTree Play(Node scene)
    {
        var tree = new SceneTree();
        tree.CurrentScene = scene;
        tree.Root.AddChild(scene);
        return tree;
    }

    /// <summary>The imager scene: a TerrainImager as its root.</summary>
    public static TerrainImager ImagerScene() => new() { Name = "TerrainImager" };
}
