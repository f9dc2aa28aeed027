using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MiningGame;

public partial class TerrainManager : Node2D
{
    [Export] public bool UseManualAutoTile = true;
    [Export] public int TerrainSet = 0;
    [Export] public int TerrainId = 0;

    [Export] public bool AutoExportBackground = true;

    /// <summary>
    /// -1 means no terrain source has been chosen yet.
    /// </summary>
    private int _currentTerrainSourceId = -1;
    private Image _occupancyImage;
    private ImageTexture _occupancyTexture;
    /// <summary>
    /// Starts false so the occupancy texture is not rebuilt before anything has marked it changed.
    /// </summary>
    private bool _occupancyDirty = false;
    private ShaderMaterial _terrainShaderMaterial;

    [Export] public Color PrimaryRock = new Color("#5b5c5c");
    [Export] public Color PaleRockOutline = new Color("#9a9a9a");
    [Export] public Color SecondaryLight = new Color("#9c9c9c");
    [Export] public Color BackgroundColor = new Color("#121212");
    [Export] public Color BackgroundAccent = new Color("#30055c");
    /// <summary>
    /// Waterfall impact points closer together than this many pixels are treated as one cluster.
    /// </summary>
    [Export] public float WaterfallImpactClusterMergePx = 36f;

    [ExportGroup("Grid Configuration")]
    [Export] public int WorldWidth = 1024;
    [Export] public int WorldHeight = 512;
    [Export] public int TileSize = 48;
    [Export] public int WorldOffsetX = 0;

    /// <summary>
    /// Returns the depth stats and color scheme for the given layer band.
    /// </summary>
    public LayerConfig GetLayerConfig(LayerBand band)
    {
        return LayerConfig.For(band);
    }

    /// <summary>
    /// Partial methods with no shown body; if no other part implements them, calls to them are
    /// removed at compile time.
    /// </summary>
    partial void UpdateBackgroundArt(int startX, int startY);
    partial void EnsureAmbientParticles();

    [ExportGroup("Noise Settings")]
    [Export] public LayerBand TerrainLayer = LayerBand.Dirt;
    /// <summary>
    /// Casts the LayerBand enum to its underlying int, so the index tracks the enum's declared
    /// values; reordering LayerBand changes this index and the layerIndex sent with the tile and
    /// decoration signals.
    /// </summary>
    public int CurrentLayerIndex
    {
        get
        {
            return (int)TerrainLayer;
        }
    }
    /// <summary>
    /// Every layer-derived property below re-reads LayerConfig.For(CurrentLayer) on each get, so
    /// changing the layer takes effect on the next read and nothing is cached here.
    /// </summary>
    public int NoiseSeed
	{ 
		get
		{
			return LayerConfig.For(CurrentLayer).NoiseSeed;
		}
	}
	public float CaveFrequency
	{
		get
		{
			return LayerConfig.For(CurrentLayer).CaveFrequency;
		}
	}
	public float CaveThreshold
	{
		get
		{
			return LayerConfig.For(CurrentLayer).CaveThreshold;
		}
	}

    // ============================================================
    // WORLD GENERATION SETTINGS
    // ============================================================
	public float SurfaceBaseY {get
		{
			return LayerConfig.For(CurrentLayer).SurfaceBaseY;
		}
	}
	public float SurfaceAmplitude {get
	{
		return LayerConfig.For(CurrentLayer).SurfaceAmplitude;
	}}
	public float OreThreshold 
	{
		get
		{
			return LayerConfig.For(CurrentLayer).OreThreshold;
		}
	}
	[ExportGroup("Ore / Resources")]
	[Export] public int MapLeft = -100;
    [Export] public int MapRight = 100;
    [Export] public int MapHeight = 100;

    [Export] public PackedScene ResourceScene;
    [Export] public PackedScene GoldChunkScene;

    /// <summary>
    /// layerIndex carries the layer that was active when the tile was cleared, so listeners can
    /// tell tiles from different bands apart.
    /// </summary>
    [Signal] public delegate void TileClearedEventHandler(Vector2I pos, byte tileType, bool hadOre, int layerIndex);
    [Signal] public delegate void TileDamagedEventHandler(Vector2I pos, int remainingHealth);
    [Signal] public delegate void ChunkLoadedEventHandler(Vector2I chunkPos);
    [Signal] public delegate void DecorationRemovedEventHandler(Vector2I pos, int layerIndex);
    [Signal] public delegate void OreBouncedEventHandler(Vector2I pos);

    [Signal] public delegate void ChunkUnloadedEventHandler(Vector2I chunkPos);

    private TileMapLayer _renderLayer;
    private TileMapLayer _oreLayer;
    private TileMapLayer _collisionLayer;
    private TileMapLayer _decorationLayer;
    private TileMapLayer _cloudLayer;

    private FastNoiseLite _caveNoise;
    private FastNoiseLite _surfaceNoise;
    
    /// <summary>
    /// Keyed by world column x, holding the surface height computed for that column.
    /// </summary>
    private Dictionary<int, float> _surfaceHeightByColumn = new Dictionary<int, float>();

    // Bedrock boundary overlay
    private ColorRect _bedrockOverlay;

    // Crystal chunk atlas
    private Container _crystalChunkContainer;
    private Texture2D _crystalChunkTexture;
    private ShaderMaterial _crystalShimmerMaterial;

    // Crystal glow
    private Texture2D _crystalGlowTexture;
    private ShaderMaterial _crystalGlowMaterial;

    private ulong _lastOsPumpTick;

    private ParallaxLayer _solidBackgroundLayer;
    private ColorRect _backgroundLayer;
    private ColorRect _backgroundLayer2;
    private ParallaxLayer _veryFarBackground;
    private ParallaxLayer _parallax1, _parallax2, _parallaxVeryFar;
    private ParallaxLayer _parallaxFarTileable, _parallaxFarTileable2, _parallaxFarTileable3;
    private Vector2 _farParallaxScrollScale = Vector2.One;
    private Vector2 _farParallax2ScrollScale = Vector2.One;
    private Vector2 _fogScrollPos = Vector2.Zero;
    private Vector2 _fogMidScrollPos = Vector2.Zero;
    /// <summary>
    /// Only meaningful while _backdropCenterValid is true; the flag covers the case where no center
    /// has been recorded yet.
    /// </summary>
    private Vector2 _backdropLastCenter;
    private bool _backdropCenterValid;
    private ColorRect _farTileableBackground, _farTileableBackground2, _farTileableBackground3;

    // Parallax background fog
    private ParallaxLayer _parallaxFogContainer;
    private ColorRect _parallaxFogLayer;
    private ShaderMaterial _fogMaterial;

    // Mid fog layer
    private ParallaxLayer _parallaxFogMidContainer;
    private ColorRect _parallaxFogMidLayer;
    private ShaderMaterial _fogMidMaterial;

    private ParallaxLayer _parallaxRainContainer;
    private ColorRect _parallaxRainLayer;
    private ShaderMaterial _rainMaterial;

    private GpuParticles2D _floatingParticles;
    private GpuParticles2D _sporeParticles;
    private Container _ambientBugContainer;
    private Texture2D _ambientBugTexture;

    private Container _foregroundSparkleContainer;
    private TextureRect _foregroundSparkleRect;
    private ShaderMaterial _foregroundSparkleMaterial;

    private Texture2D _decoGlowTexture;

    private ShaderMaterial _decoGlowMaterial;

    private Container _waterEffects;
    private AnimatedSprite2D _waterSprite;
    private ShaderMaterial _waterMaterial;

    private Container _lavaWaterfallContainer;
    private Texture2D _lavaWaterfallWhiteTexture;

    // Grass decoration textures & materials.
    private Texture2D[] _grassTileVariants;
    private Texture2D _mushroomDecoTexture;
    private Texture2D _grassTexture;
    private Texture2D _decoTexture;

    private Container _decorationContainer;

    private ShaderMaterial _grassWindMaterial;
    private ShaderMaterial _hangingWindMaterial;
    private ShaderMaterial _crystalDecoMaterial;
    private ShaderMaterial _mushroomDecoMaterial;
    private ShaderMaterial _glowGrassWindMaterial;

    /// <summary>
    /// Radius around the player within which decorations are kept rendered.
    /// </summary>
    private int _decorationRenderRadius = 4;

    private Node2D _playerRef;
    /// <summary>
    /// Far-off sentinel, so the distance to the first real player position is large and the first
    /// decoration update is not skipped.
    /// </summary>
    private Vector2 _lastDecorationUpdatePos = new Vector2(-10000, -10000);

    /// <summary>
    /// Same sentinel idea for the chunk check: no real chunk equals (-10000, -10000), so the first
    /// comparison always counts as a chunk change.
    /// </summary>
    private Vector2 _lastPlayerChunk = new Vector2(-10000, -10000);

    /// <summary>
    /// Starts from the shared TileGlobals value, so each manager holds its own copy that can differ
    /// from the global later.
    /// </summary>
    private int _chunkLoadDistance = TileGlobals.ChunkLoadDistance;

    /// <summary>
    /// Zero until the first size is recorded, so the first real window size always differs and
    /// counts as a change.
    /// </summary>
    private Vector2 _lastWindowSize = Vector2.Zero;

    private Texture2D[] _goldTileVariants;
    private bool _crystalChunksGenerated;

    private Color _baseTerrainModulate;
    private bool _usePulsingGlow;
    private float _glowTime;
    private Color _baseBackgroundModulate;
    private bool _useBackgroundGlow;
    private float _backgroundGlowTime;
    private bool _exportTriggered;

    [ExportGroup("Debug / Diagnostics")]
    [Export] public bool DebugRevealCrystalCollidersPerTile = false;

    [ExportGroup("Debug / Diagnostics")]
    [Export] public bool DebugCrystalColliderPerMove = false;

    [ExportGroup("Debug / Diagnostics")]
    [Export] public bool DebugColliderRebuildPerf = false;

    [ExportGroup("Debug / Diagnostics")]
    [Export] public bool DebugTileGridChunkPipelinePerf = false;

    [ExportGroup("Debug / Diagnostics")]
    [Export] public bool DebugTileGridLoadPassTiming = false;

    private float _lavaTickTimer = 0.0f;
    
    // Waterfall ambience system
    private AudioStreamPlayer _waterfallAmbientPlayer;
    private AudioStreamPlayer _underwaterAmbientPlayer;
    private bool _waterfallPlayerSubmerged = false;
    /// <summary>
    /// Waterfall ambience volume in decibels; -6 dB is roughly half amplitude.
    /// </summary>
    private float _waterfallBaseDb = -6f;
    private bool _waterfallUseDistance = false;

    // ============================================================
    // CRYSTAL SOUND PLAYERS
    // ============================================================
    private AudioStreamPlayer _crystalHitPlayer;
    private AudioStreamPlayer _crystalMilestone1Player;
    private AudioStreamPlayer _crystalMilestone2Player;
    private AudioStreamPlayer _crystalMilestone3Player;
    private AudioStreamPlayer _crystalMilestone4Player;
    private AudioStreamPlayer _crystalBreakPlayer;

    // ============================================================
    // CRYSTAL SOUND EXPORTS
    // ============================================================
    [Export] public AudioStream CrystalHitSfx;
    [Export] public AudioStream CrystalHitMilestone1Sfx;
    [Export] public AudioStream CrystalHitMilestone2Sfx;
    [Export] public AudioStream CrystalHitMilestone3Sfx;
    [Export] public AudioStream CrystalHitMilestone4Sfx;
    [Export] public AudioStream CrystalBreakSfx;

    // ============================================================
    // MINING HIT / BREAK SOUNDS
    // ============================================================
    [Export] public AudioStream[] MiningHitSfx = Array.Empty<AudioStream>();
    [Export] public AudioStream[] MiningMilestoneSfx = Array.Empty<AudioStream>();
    [Export] public AudioStream[] MiningBreakSfx = Array.Empty<AudioStream>();
    /// <summary>
    /// Pitch for each mining hit is picked between these bounds, so Min should stay at or below
    /// Max.
    /// </summary>
    [Export] public float MiningHitPitchMin = 0.95f;
    [Export] public float MiningHitPitchMax = 1.05f;

    // ============================================================
    // HANGING DECORATION STRUCT
    // ============================================================
    private struct HangingDecoData
    {
        public int TypeIndex;
        public int ChainLength;
        public int PositionInChain;
    }

    // ============================================================
    // CRYSTAL DECORATION ORIENTATION ENUM
    // ============================================================
    private enum CrystalDecoOrientation
    {
        Floor = 0,
        Ceiling = 1,
        LeftWall = 2,
        RightWall = 3
    }
}
