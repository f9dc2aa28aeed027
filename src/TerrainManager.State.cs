/*
 * Holds the shared state of the chunk-based terrain: Godot signals raised when tiles, chunks,
 * decorations and ore change, exported world and generation settings, and the per-position
 * dictionaries, lists, queues and sets that track decorations, crystals, lava, structures,
 * waterfalls, particles and loaded chunks. It also provides small timing helpers that record how
 * long each named generation or chunk-loading step takes, restarting the stopwatch and calling
 * PumpOsEvents after each one. Static tables give each mineable tile type its health and hold blob
 * auto-tile lookups, which all TerrainManager instances share.
 */
using Godot;
using System;
using System.Collections.Generic;
// ============================================================
// TERRAIN MANAGER - CHUNK-BASED TERRAIN SYSTEM
// ============================================================

namespace MiningGame;

public partial class TerrainManager : Node2D
{
    /// <summary>
    /// Godot requires signal delegates to end in EventHandler and exposes each signal under the
    /// name without that suffix, such as TileCleared.
    /// </summary>
    [Signal] public delegate void TileClearedEventHandler(Vector2I pos, byte tileType, bool hadOre, int layerIndex);
    [Signal] public delegate void TileDamagedEventHandler(Vector2I pos, int remainingHealth);
    [Signal] public delegate void ChunkLoadedEventHandler(Vector2I chunkPos);
    [Signal] public delegate void DecorationRemovedEventHandler(Vector2I pos, int layerIndex);
    [Signal] public delegate void OreBouncedEventHandler(Vector2I pos);
    [Signal] public delegate void ChunkUnloadedEventHandler(Vector2I chunkPos);
    
    private List<LayerConfig> _layerConfigs = new();
    private int _currentTerrainSourceId = 2;
    
    [Export] public int WorldWidth { get; set; } = 768;
    [Export] public int WorldHeight { get; set; } = 1024;
    [Export] public int TileSize { get; set; } = 16;
    /// <summary>
    /// With the defaults, this offset is exactly half of WorldWidth (768 / 2 = 384).
    /// </summary>
    [Export] public int WorldOffsetX { get; set; } = 384;
    [Export] public float CaveFrequency { get; set; } = 0.04f;
    [Export] public float CaveThreshold { get; set; } = 0.55f;
    [Export] public float SurfaceBaseY { get; set; } = 5.0f;
    [Export] public float SurfaceAmplitude { get; set; } = 8.0f;
    [Export] public float OreThreshold { get; set; } = 0.45f;
    /// <summary>
    /// With the defaults, the map spans 512 columns, from -256 up to 256.
    /// </summary>
    [Export] public int MapLeft { get; set; } = -256;
    [Export] public int MapRight { get; set; } = 256;
    [Export] public int MapHeight { get; set; } = 1024;
    [Export] public bool UseManualAutoTile { get; set; } = true;

    private Dictionary<Vector2I, Node2D> _crystalChunkSprites = new();
    private Dictionary<Vector2I, Node2D> _crystalSpinningRays = new();
    private Dictionary<Vector2I, int> _crystalCurrentMilestone = new();
    private readonly List<float> _waterfallSoundXPositions = new();
    private float _waterfallBaseDb = WaterfallSurfaceDb;
    private bool _waterfallUseDistance = true;
    private float _farParallaxScrollScale = 0.7f;
    private float _farParallax2ScrollScale = 0.4f;
    private Vector2 _fogScrollPos = Vector2.Zero;
    private Vector2 _fogMidScrollPos = Vector2.Zero;
    private Vector2 _backdropLastCenter = Vector2.Zero;
    /// <summary>
    /// Per-bug motion state: the sprite, the point it hovers around, its last position, two phases,
    /// horizontal and vertical radii, speed and an animation frame offset.
    /// </summary>
    private sealed class AmbientBug
    {
        /// <summary>
        /// The null-forgiving initializer only silences nullable warnings, so a real sprite must be
        /// assigned before the field is used.
        /// </summary>
        public Sprite2D Sprite = null!;
        public Vector2 Center;
        public Vector2 PreviousPosition;
        public float Phase;
        public float SecondaryPhase;
        public float HoverRadius;
        public float VerticalRadius;
        public float Speed;
        public float FrameOffset;
    }

    private readonly List<AmbientBug> _ambientBugs = new();
    private List<GpuParticles2D> _emberLayers = new();
    private List<GpuParticles2D> _sparkleLayers = new();
    private List<Parallax2D> _parallaxSparkleLayers = new();
    private readonly List<Sprite2D> _waterfallSprites = new();
    private readonly List<Sprite2D> _lavaWaterfalls = new();
    private Dictionary<Vector2I, Vector2I> _decorationToBlock = new();
    private Dictionary<Vector2I, Sprite2D> _decorationSprites = new();
    private int _grassTileVariants = 7;
    private Dictionary<Vector2I, int> _crystalDecos = new();
    private Dictionary<Vector2I, CrystalDecoOrientation> _crystalDecoOrientations = new();
    private Dictionary<Vector2I, Vector2I> _crystalDecoTiles = new();
    private Dictionary<Vector2I, int> _crystalGrass = new();
    private Dictionary<Vector2I, Vector2I> _crystalGrassTiles = new();
    private Dictionary<Vector2I, int> _mushroomDecos = new();
    private Dictionary<Vector2I, Vector2I> _mushroomDecoTiles = new();
    private List<(Vector2I position, int structureIndex)> _structureSpawns = new();
    private List<PackedScene> _structureScenes = new();
    private HashSet<Vector2I> _spawnedStructurePositions = new();
    private HashSet<Vector2I> _structureTiles = new();
    private Dictionary<Vector2I, HangingDecoData> _hangingDecoData = new();
    private Queue<Sprite2D> _grassSpritePool = new();
    private Queue<Sprite2D> _hangingSpritePool = new();
    private Queue<Sprite2D> _groundDecoSpritePool = new();
    private Queue<Sprite2D> _mushroomSpritePool = new();
    private float _decorationRenderRadius = 1280;
    /// <summary>
    /// This sentinel lies far outside the default world, whose pixel width is 768 × 16 = 12288.
    /// </summary>
    private Vector2 _lastDecorationUpdatePos = new Vector2(-99999f, -99999f);
    private HashSet<Vector2I> _dirtyTiles = new();
    private int _chunkLoadDistance = 3;
    private Dictionary<Vector2I, bool> _loadedChunks = new();
    private Queue<Vector2I> _chunksToLoad = new();
    /// <summary>
    /// This sentinel chunk coordinate does not match any chunk near the default world.
    /// </summary>
    private Vector2I _lastPlayerChunk = new Vector2I(-9999, -9999);
    /// <summary>
    /// A real window size is never negative, so this value cannot equal the first size that is
    /// read.
    /// </summary>
    private Vector2I _lastWindowSize = new Vector2I(-1, -1);
    private int _goldTileVariants = 1;
    private List<Vector2I> _crystalChunkPositions = new();
    private List<Vector2I> _lavaPositions = new();
    private Dictionary<Vector2I, List<Vector2I>> _lavaByChunk = new();
    /// <summary>
    /// Starts as an empty array rather than null, so reads of its Length are valid before heights
    /// are filled in.
    /// </summary>
    private float[] _surfaceHeightByColumn = Array.Empty<float>();
    /// <summary>
    /// Environment.TickCount counts milliseconds, so this starts 1000 ms before the instance is
    /// constructed.
    /// </summary>
    private int _lastOsPumpTick = System.Environment.TickCount - 1000;

    private Color _baseTerrainModulate = new Color(1f, 1f, 1f, 1f);
    private Color _baseBackgroundModulate = new Color(1f, 1f, 1f, 1f);

    private Dictionary<Vector2I, int> _groundDeco2x2 = new();
    private Dictionary<Vector2I, Vector2I> _groundDeco2x2Tiles = new();
    private readonly Dictionary<int, bool> _collisionPinValidated = new();

    /// <summary>Running timing text and stopwatch of one generation pass sequence.</summary>
    private struct PerfStepTimes
    {
        public System.Text.StringBuilder passTimes;
        public System.Diagnostics.Stopwatch passSw;
    }

    /// <summary>Running timing text and stopwatch of one chunk load batch.</summary>
    private struct ChunkLoadBatchPerfTimes
    {
        public System.Text.StringBuilder passTimes;
        public System.Diagnostics.Stopwatch passSw;
    }

    /// <summary>
    /// Appends "name=Xms " and restarts the stopwatch, so each entry measures only the time since
    /// the previous step; for example, "caves" at 42 ms adds "caves=42ms ".
    /// </summary>
    private void PerfStep(string name, ref PerfStepTimes a) 
    { 
        a.passTimes.Append(name).Append("=").Append(a.passSw.ElapsedMilliseconds).Append("ms "); 
        a.passSw.Restart(); 
        PumpOsEvents();
    }
    /// <summary>
    /// StringBuilder and Stopwatch are reference types, so the temporary struct built here still
    /// appends to the caller's builder and restarts the caller's stopwatch.
    /// </summary>
    private void Lap(string name, ref System.Diagnostics.Stopwatch sw, ref System.Text.StringBuilder passTimes)
    {
        var times = new PerfStepTimes { passTimes = passTimes, passSw = sw };
        PerfStep(name, ref times);
    }
    /// <summary>
    /// Uses the same "name=Xms " format and restart as PerfStep, but for chunk load batches.
    /// </summary>
    private void PerfStepChunk(string name, ref ChunkLoadBatchPerfTimes a) 
    { 
        a.passTimes.Append(name).Append("=").Append(a.passSw.ElapsedMilliseconds).Append("ms "); 
        a.passSw.Restart(); 
        PumpOsEvents();
    }

    /// <summary>
    /// These static fields are shared by every TerrainManager instance, and _blobMapInitialized is
    /// shared in the same way.
    /// </summary>
    private static readonly Dictionary<int, Vector2I> BlobTileMap = new();
    /// <summary>
    /// Holds one entry for each of the 256 values a byte index can take.
    /// </summary>
    private static readonly Vector2I[] BlobLookup = new Vector2I[256];
    private static bool _blobMapInitialized = false;

    /// <summary>
    /// Health per tile type: eight types are listed, with gold ore the toughest at 5 and cloud the
    /// weakest at 2.
    /// </summary>
    private static readonly Dictionary<byte, int> TileHealth = new()
    {
        { STONE, 3 },
        { GOLD_ORE, 5 },
        { CLOUD, 2 },
        { LUSH_STONE, 3 },
        { MUSHROOM_CAP, 3 },
        { MUSHROOM_STEM, 3 },
        { GEM, 4 },
        { CRYSTAL_CHUNK, 4 },
    };

    private static readonly Vector2I CollisionPinnedCoords = new(9, 2);
}
