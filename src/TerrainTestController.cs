using Godot;
using System;

namespace MiningGame;

/// <summary>
/// Test controller for terrain manager - demonstrates mining and camera
/// </summary>
public partial class TerrainTestController : Node
{
    [Export] public float CameraSpeed { get; set; } = 200f;
    [Export] public int ExplosionRadius { get; set; } = 10;

    // Item drop settings
    [Export] public bool EnableItemDrops { get; set; } = false;
    [Export] public float DropChance { get; set; } = 1.0f; // Chance to drop an item on block break (0.0 to 1.0)

    private TerrainManager _terrain;
    private Camera2D _camera;
    private PackedScene _droppedItemScene;

    public override void _Ready()
    {
        // Both nodes are looked up as siblings by name; a missing camera only disables panning and
        // mining, while a missing terrain skips all setup below.
        _terrain = GetParent().GetNodeOrNull<TerrainManager>("TerrainManager");
        _camera = GetParent().GetNodeOrNull<Camera2D>("Camera2D");

        if (_terrain == null)
        {
            GD.PrintErr("[TerrainTestController] TerrainManager not found!");
            return;
        }

        // Load DroppedItem scene for item drops
        _droppedItemScene = GD.Load<PackedScene>("res://Scenes/DroppedItem.tscn");
        // A missing scene is reported but not fatal; drops are then skipped in OnTileCleared and
        // SpawnDroppedItem.
        if (_droppedItemScene == null)
        {
            GD.PrintErr("[TerrainTestController] DroppedItem.tscn not found!");
        }

        // Track tile clears for item drops
        _terrain.TileCleared += OnTileCleared;

        // Subscribe to chunk loaded events
        _terrain.ChunkLoaded += OnChunkLoaded;

        GD.Print("[TerrainTestController] Ready! Controls:");
        GD.Print("  - Arrow keys: Move camera");
        GD.Print("  - Left click: Mine single block");
        GD.Print("  - Shift + Left click: Explosion (radius " + ExplosionRadius + ")");
        GD.Print("  - R: Regenerate terrain with new seed");
        GD.Print("  - Item drops: " + (EnableItemDrops ? "Enabled" : "Disabled"));
    }

    public override void _Process(double delta)
    {
        if (_camera == null || _terrain == null) return;

        // Camera panning - manual for Camera2D (WASD reserved for other inputs)
        Vector2 input = Vector2.Zero;
        if (Input.IsActionPressed("ui_left")) input.X -= 1;
        if (Input.IsActionPressed("ui_right")) input.X += 1;
        if (Input.IsActionPressed("ui_up")) input.Y -= 1;
        if (Input.IsActionPressed("ui_down")) input.Y += 1;

        if (input != Vector2.Zero)
        {
            // Normalizing keeps diagonal panning at CameraSpeed instead of about 1.41 times it;
            // scaling by delta makes speed per second rather than per frame.
            _camera.Position += input.Normalized() * CameraSpeed * (float)delta;
        }

        // Update terrain chunks based on camera position
        _terrain.UpdateVisibleChunks(_camera.Position);

        // R key to regenerate
        if (Input.IsKeyPressed(Key.R) && Input.IsActionJustPressed("ui_accept"))
        {
            // This needs R held while ui_accept is just pressed, so it can fire in the same frame
            // as the R handler in _Input and regenerate twice.
            _terrain.Reinitialize();
        }
    }

    public override void _Input(InputEvent @event)
    {
        if (_terrain == null || _camera == null) return;

        // Mouse click to mine
        if (@event is InputEventMouseButton mouseEvent && mouseEvent.Pressed)
        {
            if (mouseEvent.ButtonIndex == MouseButton.Left)
            {
                // Convert screen position to world position using the camera
                Vector2 worldPos = _camera.GetGlobalMousePosition();
                Vector2I clickedTile = _terrain.PixelToTile(worldPos);

                if (Input.IsKeyPressed(Key.Shift))
                {
                    // Shift + click = explosion
                    GD.Print($"[TerrainTestController] Explosion at {clickedTile}!");
                    _terrain.Explode(clickedTile, ExplosionRadius);
                }
                else
                {
                    // Regular click = mine single block
                    if (_terrain.DamageBlock(clickedTile, 10))
                    {
                        GD.Print($"[TerrainTestController] Destroyed block at {clickedTile}");
                        // Flush dirty tiles for immediate visual update
                        _terrain.FlushDirtyTiles();
                    }
                }
            }
        }

        // Regenerate with new seed on R key press
        if (@event is InputEventKey keyEvent && keyEvent.Pressed && !keyEvent.Echo)
        {
            if (keyEvent.Keycode == Key.R)
            {
                GD.Print("[TerrainTestController] Regenerating terrain...");
                _terrain.Reinitialize();
            }
        }
    }

    /// <summary>
    /// Called when a tile is cleared - spawn item drop if appropriate
    /// </summary>
    private void OnTileCleared(Vector2I pos, byte tileType, bool hadOre, int layerIndex)
    {
        if (!EnableItemDrops || _droppedItemScene == null || _terrain == null)
            return;

        // Check if we should drop an item based on chance
        if (GD.Randf() > DropChance)
            return;

        // Determine item to drop
        Vector2I atlasCoords;
        int value = 1;

        if (hadOre)
        {
            // Ore tiles - drop the ore itself
            switch (layerIndex)
            {
                case 0: // Common
                    atlasCoords = new Vector2I(100, 0);
                    value = 2;
                    break;
                case 1: // Uncommon
                    atlasCoords = new Vector2I(101, 0);
                    value = 3;
                    break;
                case 2: // Rare
                    atlasCoords = new Vector2I(102, 0);
                    value = 4;
                    break;
                default:
                    atlasCoords = new Vector2I(100, 0);
                    value = 2;
                    break;
            }
        }
        else if (tileType == TerrainManager.STONE) // Stone
        {
            atlasCoords = new Vector2I(7, 0);
            value = 1;
        }
        else
        {
            // Only ore and tile type 1 drop items, so clearing any other tile yields nothing.
            return; // Don't drop for other tile types
        }

        // Spawn the dropped item
        SpawnDroppedItem(pos, atlasCoords, value);
    }

    /// <summary>
    /// Spawn a dropped item at the specified tile position
    /// </summary>
    private void SpawnDroppedItem(Vector2I tilePos, Vector2I atlasCoords, int value)
    {
        if (_droppedItemScene == null || _terrain == null)
            return;

        // Create the dropped item instance
        var droppedItem = _droppedItemScene.Instantiate();
        if (droppedItem == null)
            return;

        // Position it at the tile center (tile is 16x16, so center is +8,+8)
        Vector2 worldPos = _terrain.TileToPixel(tilePos);
        // TileToPixel is treated as the tile's top-left corner; the +8,+8 assumes 16-pixel tiles,
        // so a tile at pixel (32,48) drops at (40,56).
        worldPos += new Vector2(8, 8); // Center of tile

        // Add slight random offset
        worldPos += new Vector2((GD.Randf() - 0.5f) * 6f, (GD.Randf() - 0.5f) * 6f);

        // Cast to Node2D to access GlobalPosition property
        if (droppedItem is Node2D node2d)
        {
            // Position is set only when the root is a Node2D; any other root keeps its default
            // position.
            node2d.GlobalPosition = worldPos;
        }

        // Setup the item
        // Using Call to invoke the item's setup method by name
        droppedItem.Call("setup", atlasCoords, value);

        // Add to scene
        GetParent().AddChild(droppedItem);
    }

    /// <summary>
    /// Called when a chunk is loaded
    /// </summary>
    private void OnChunkLoaded(Vector2I chunkPos)
    {
    }
}
