// Stand-in for what Godot's source generator emits for TerrainManager's six [Signal] delegates:
// the generator does not run in the stand-in build. EmitSignal(SignalName.X, ...) raises event X.
using Godot;

namespace MiningGame;

public partial class TerrainManager
{
    public class SignalName
    {
        public static readonly StringName TileCleared = "TileCleared";
        public static readonly StringName TileDamaged = "TileDamaged";
        public static readonly StringName ChunkLoaded = "ChunkLoaded";
        public static readonly StringName DecorationRemoved = "DecorationRemoved";
        public static readonly StringName OreBounced = "OreBounced";
        public static readonly StringName ChunkUnloaded = "ChunkUnloaded";
    }

    public event TileClearedEventHandler TileCleared;
    public event TileDamagedEventHandler TileDamaged;
    public event ChunkLoadedEventHandler ChunkLoaded;
    public event DecorationRemovedEventHandler DecorationRemoved;
    public event OreBouncedEventHandler OreBounced;
    public event ChunkUnloadedEventHandler ChunkUnloaded;
}
