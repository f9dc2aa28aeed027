using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiningGame;

/// <summary>
/// Manages the destructible terrain, chunk streaming, decorations and layer visuals.
/// </summary>
public partial class TerrainManager : Node2D
{
    /// <summary>Current environment layer. Change via script to switch layers at runtime.</summary>
    [Export] public int CurrentLayerIndex { get; set; } = 0;

    /// <summary>Returns the active layer configuration based on CurrentLayerIndex.</summary>
    public LayerConfig CurrentLayer => _layerConfigs.Count > CurrentLayerIndex
        ? _layerConfigs[CurrentLayerIndex]
        : _layerConfigs[0];

    [Export] public float NoiseSeed { get; set; } = 0;

    [Export] public int TerrainSet { get; set; }

    [Export] public int TerrainId { get; set; }

    [Export] public bool AutoExportBackground { get; set; }

    // Tile types (keep existing constants for mining logic)
    public const byte EMPTY = 0;
    public const byte STONE = 1;
    public const byte GOLD_ORE = 2;
    public const byte CLOUD = 3;
    public const byte LUSH_STONE = 4;
    public const byte MUSHROOM_CAP = 5;
    public const byte MUSHROOM_STEM = 6;
    public const byte GEM = 7;              // white gem ore - intermediate ore requiring gun to mine
    public const byte CRYSTAL_CHUNK = 8;   // rare crystal chunk - not visible/mineable until collapse animation

    private byte[,] _tiles;
    private int[,] _health;
    private bool[,] _hasGold;
    private bool[,] _hasSecondaryGold;
    private bool[,] _hasGem;
    /// <summary>Tracks number of hits on crystal chunks. Crystal chunks break into pieces after 50 hits.</summary>
    private int[,] _crystalHits;

    private Image _occupancyImage;
    private ImageTexture _occupancyTexture;
    private bool _occupancyDirty;
    private ShaderMaterial _terrainShaderMaterial;

    // TileMapLayers
    private TileMapLayer _renderLayer;       // Visual BlobTileMap
    private TileMapLayer _oreLayer;           // Collision detection
    private TileMapLayer _collisionLayer;     // Physics collision BlobTileMap
    private TileMapLayer _decorationLayer;    // Invisible layer for decoration position tracking
    private TileMapLayer _cloudLayer;         // Friend-pass-through layer for cloud tiles
    private TileMapLayer _bedrockOverlay;     // Bedrock/missing blob collision overlay
    private Node2D _crystalChunkContainer;    // Container for crystal chunk sprites
    private Texture2D _crystalChunkTexture;
    private ShaderMaterial _crystalShimmerMaterial;

    // Crystal chunk glow
    private Texture2D _crystalGlowTexture;
    private CanvasItemMaterial _crystalGlowMaterial;
    // Lava waterfall ambience (surface + submerged mix, fades with player)
    private AudioStreamPlayer _waterfallAmbientPlayer;
    private AudioStreamPlayer _underwaterAmbientPlayer;
    private bool _waterfallPlayerSubmerged;
    private const float WaterfallSurfaceDb = -6f;
    private const float WaterfallUnderwaterDb = -22f;
    private const float WaterfallUnderwaterPitch = 0.78f;
    private const float UnderwaterAmbientDb = -4f;
    private const float WaterAudioFadeTime = 0.45f;
    private const float WaterfallMaxDistancePx = 600f;
    private const float WaterfallUnderwaterMaxDistancePx = 900f;
    private const float WaterfallDistanceAttenDb = -8f;
    private const string WaterAmbienceBus = "SFX";
    private const string WaterfallAmbientPath = "res://Assets/SFX/070860424-medium-waterfall-forest-long-l.wav";
    private const string UnderwaterAmbientPath = "res://Assets/SFX/109626298-ocean-game-ambience-underwater.wav";
    /// <summary>Short metallic tink played (randomized pitch) when player hits a crystal chunk.</summary>
    private AudioStreamPlayer _crystalHitPlayer;
    private AudioStreamPlayer _crystalMilestone1Player;
    private AudioStreamPlayer _crystalMilestone2Player;
    private AudioStreamPlayer _crystalMilestone3Player;
    private AudioStreamPlayer _crystalMilestone4Player;
    /// <summary>Glass break sound played once when a crystal chunk fully shatters.</summary>
    private AudioStreamPlayer _crystalBreakPlayer;
    /// <summary>Background TileMapLayer for the center backdrop tiles.</summary>
    private TileMapLayer _backgroundLayer;
    /// <summary>Second center backdrop TileMapLayer for visual variety within the same BG depth range.</summary>
    private TileMapLayer _backgroundLayer2;
    /// <summary>Fullscreen parallax backdrop at a further parallax depth than the center tile backdrop.</summary>
    private Sprite2D _veryFarBackground;

    // Background/shading layer tile data (separate from collision _tiles)
    private byte[,] _backgroundTiles;
    private byte[,] _backgroundTiles2;

    /// <summary>Seed offsets for the background noise.</summary>
    private const int BackgroundSeedOffset = 12345;
    private const int BackgroundSeedOffset2 = 67890;

    /// <summary>Parallax2D for the center backdrop.</summary>
    private Parallax2D _parallax1;
    /// <summary>Parallax2D for the second center backdrop.</summary>
    private Parallax2D _parallax2;

    /// <summary>
    /// Even-further parallax layer for a fullscreen backdrop behind both center parallax layers.
    /// </summary>
    private Parallax2D _parallaxVeryFar;

    /// <summary>
    /// Persistent tileable sky backdrop node.
    /// </summary>
    private Node2D _parallaxFarTileable;

    private bool _backdropCenterValid;

    /// <summary>
    /// Drawable child of _parallaxFarTileable that renders the far-tileable texture.
    /// </summary>
    private Sprite2D _farTileableBackground;
    private Node2D _parallaxFarTileable2;
    private Sprite2D _farTileableBackground2;
    private Node2D _parallaxFarTileable3;
    private Sprite2D _farTileableBackground3;

    private Node2D _parallaxFogContainer;
    private ColorRect _parallaxFogLayer;
    private ShaderMaterial _fogMaterial;
    private const float ParallaxFogFrontScroll = 0.8f;      // front fog layer, most movement
    private const float FogTextureResolution = 720f;

    private Node2D _parallaxFogMidContainer;
    private ColorRect _parallaxFogMidLayer;
    private ShaderMaterial _fogMidMaterial;
    private const float ParallaxFogMidScroll = 0.55f;       // middle fog layer

    private Parallax2D _parallaxRainContainer;
    private ColorRect _parallaxRainLayer;
    private ShaderMaterial _rainMaterial;

    // Layer atmosphere particles
    private GpuParticles2D _floatingParticles;
    private GpuParticles2D _sporeParticles;

    // Ambient organic bugs
    private Node2D _ambientBugContainer;
    private Texture2D _ambientBugTexture;

    // Foreground full-screen sparkle overlay
    private Node2D _foregroundSparkleContainer;
    private ColorRect _foregroundSparkleRect;
    private ShaderMaterial _foregroundSparkleMaterial;

    // Decoration glow overlay (bloom effect for mushrooms and crystals)
    private Texture2D _decoGlowTexture;
    private CanvasItemMaterial _decoGlowMaterial;

    // Water effects for layer 1 bottom
    private Node2D _waterEffects;
    private Sprite2D _waterSprite;
    private ShaderMaterial _waterMaterial;

    // Air bubble system
    private const int AirBubbleTargetCount = 600;
    /// <summary>Half-width in pixels for each horizontal air bubble cut.</summary>
    private const float AirBubbleRadiusPx = 32f;
    /// <summary>Minimum separation between air bubbles in pixels so they do not cluster.</summary>
    private const float AirBubbleMinSpacingPx = 48f;

    // Lava waterfall animated effect
    private Node2D _lavaWaterfallContainer;
    private Texture2D _lavaWaterfallWhiteTexture;

    // Solid background layer
    private TileMapLayer _solidBackgroundLayer;

    // Decoration textures
    private Texture2D _mushroomDecoTexture;
    private Texture2D _grassTexture;
    private Texture2D _decoTexture;

    // VISUAL-ONLY decorations (not mined) - kept as Node2D (no collision detection)
    private Node2D _decorationContainer;

    // Wind sway shaders for grass/deco
    private ShaderMaterial _grassWindMaterial;
    private ShaderMaterial _hangingWindMaterial;
    // Crystal deco shader
    private ShaderMaterial _crystalDecoMaterial;
    /// <summary>Mushroom decoration shader.</summary>
    private ShaderMaterial _mushroomDecoMaterial;
    // Glow grass wind shader
    private ShaderMaterial _glowGrassWindMaterial;
    private const int POOL_INITIAL_SIZE = 150;  // Increased for larger viewport
    private const int POOL_MAX_SIZE = 500;      // Increased for larger viewport
    private const float MinDecorationRenderRadius = 800f;
    /// <summary>Extra distance beyond the render radius before decorations are culled.</summary>
    private const float DecorationCullHysteresis = 80f;

    private Node2D _playerRef;

    // Chunk-based streaming
    private const int ChunkSize = 8;
    /// <summary>Minimum chunk load distance (used on small windows).</summary>
    private const int MinChunkLoadDistance = 2;
    private const int MaxChunksPerFrame = 2; // Limit chunk generation per frame to avoid stuttering

    private bool _crystalChunksGenerated;
    /// <summary>Highest layer index in which crystal chunks spawn.</summary>
    private const int MaxCrystalChunkLayerIndex = 7;
    /// <summary>Player must collapse this many crystal chunks to unlock the new pickaxe.</summary>
    private const int CrystalChunksRequiredForPickaxeUpgrade = 5;

    // Cellular automata lava simulation
    private LavaSimulator _lavaSimulator;
    private float _lavaTickTimer;
    private const float LavaTickInterval = 0.08f;

    // Layer-specific noise parameters
    private Godot.FastNoiseLite _caveNoise;
    private Godot.FastNoiseLite _surfaceNoise;

    // Selective pulsing glow config (dynamically set per layer)
    private bool _usePulsingGlow = false;
    private float _glowTime = 0f;
    private bool _useBackgroundGlow = false;
    private float _backgroundGlowTime = 0f;

    // P key to export background texture
    private bool _exportTriggered = false;

    public const int FinalBossBedrockSourceId = 23;

    // ==================== CRYSTAL CHUNK SFX ====================

    /// <summary>SFX played when the player hits a crystal chunk (with randomized pitch for variety).</summary>
    [Export] public AudioStream CrystalHitSfx { get; set; }

    /// <summary>Metallic tink sound for hit #1–#10 (randomized pitch for variety).</summary>
    [Export] public AudioStream CrystalHitMilestone1Sfx { get; set; }

    /// <summary>Metallic tink sound for hit #11–#20 (randomized pitch for variety).</summary>
    [Export] public AudioStream CrystalHitMilestone2Sfx { get; set; }

    /// <summary>Metallic tink sound for hit #21–#30 (randomized pitch for variety).</summary>
    [Export] public AudioStream CrystalHitMilestone3Sfx { get; set; }

    /// <summary>Metallic tink sound for hit #31–#50 (randomized pitch for variety).</summary>
    [Export] public AudioStream CrystalHitMilestone4Sfx { get; set; }

    /// <summary>Glass break sound played once when a crystal chunk fully shatters.</summary>
    [Export] public AudioStream CrystalBreakSfx { get; set; }

    /// <summary>Pumps pending OS events (window resize/move) so the window stays responsive
    /// during the synchronous startup generation.
    /// Rate-limited to ~10 calls/sec.</summary>
    private void PumpOsEvents()
    {
        int now = System.Environment.TickCount;
        // Subtraction of two TickCount values stays correct across the int wraparound, so the 100
        // ms throttle keeps working after the counter rolls over to negative.
        if (now - _lastOsPumpTick < 100) { return; }
        _lastOsPumpTick = now;
        DisplayServer.ProcessEvents();
    }

    public override void _Ready()
    {
        // SceneTransition autoload sets this before loading the scene
        var sceneTransition = GetNodeOrNull("/root/SceneTransition");
        if (sceneTransition != null)
        {
            var levelId = sceneTransition.Get("current_level_id");
            if (levelId.VariantType != Variant.Type.Nil)
            {
                CurrentLayerIndex = levelId.AsInt32();
                GD.Print($"[TerrainManager] Loading level {CurrentLayerIndex} from SceneTransition");
            }
        }

        // Suppress GUI input dispatch for the duration of the synchronous generation.
        var vp = GetViewport();
        // Remember the prior flag so the finally block restores exactly what was there instead of
        // forcing input back on.
        bool prevGuiDisable = vp != null && vp.GuiDisableInput;
        if (vp != null) vp.GuiDisableInput = true;
        // The try/finally guarantees GUI input is re-enabled even if any generation step throws.
        try
        {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Initialize layer configurations FIRST (before anything that uses CurrentLayer)
        InitializeLayerConfigs();

        // Order matters here: the tile map, arrays, noise and layers must exist before
        // GenerateTerrain writes tiles, and every step after this reads CurrentLayer, which needs
        // the configs built above.
        InitializeBlobTileMap();
        InitializeArrays();
        SetupNoise();
        SetupTileMapLayers();
        long tSetup = sw.ElapsedMilliseconds;
        GenerateTerrain();
        long tGen = sw.ElapsedMilliseconds;
        SetupAmbientBugs();
        // Preload chunks BEFORE ApplyCanvasModulate/UpdateChunkLoadDistanceForWindowSize so the
        // first render sees a populated scene.
        PreloadInitialChunks();
        long tChunks = sw.ElapsedMilliseconds;
        // Modulate and terrain shader run after the preload; the shader's occupancy outline is
        // built from _tiles, so terrain must already be generated.
        ApplyCanvasModulate();
        ApplyTerrainShader();
        // The first call sets _lastWindowSize and the load distance; later calls from _Process
        // return early unless the window size changes.
        UpdateChunkLoadDistanceForWindowSize();
        GD.Print($"[TerrainManager] Initialized {WorldWidth}x{WorldHeight} terrain " +
                 $"(_Ready total {sw.ElapsedMilliseconds}ms: setup={tSetup}ms gen={tGen - tSetup}ms preload+bugs={tChunks - tGen}ms)");
        }
        finally
        {
            if (vp != null) vp.GuiDisableInput = prevGuiDisable;
        }
    }

    /// <summary>
    /// Recomputes _chunkLoadDistance from the OS window size. Lets small windows
    /// load fewer chunks (faster), down to MinChunkLoadDistance. Resets _lastPlayerChunk
    /// when the limit changed to trigger a re-queue. Also recalculates the decoration render radius.
    /// </summary>
    private void UpdateChunkLoadDistanceForWindowSize()
    {
        Vector2I winSize = DisplayServer.WindowGetSize();
        // Only a window size change triggers a recompute, so a camera zoom change alone does not
        // update the distance or radius until the next resize.
        if (winSize == _lastWindowSize) { return; }
        _lastWindowSize = winSize;

        float zoom = 1f;
        var player = GetTree().GetFirstNodeInGroup("player");
        if (player != null)
        {
            Camera2D camera = player.GetNodeOrNull<Camera2D>("Camera2D");
            if (camera != null)
            {
                zoom = camera.Zoom.X;
            }
        }
        // Visible width in tiles is pixels divided by tile size times zoom; for example 1920 px at
        // zoom 2 with 16 px tiles gives 60 tiles.
        float visibleWorldWidth = (winSize.X / (TileSize * zoom));
        float visibleWorldHeight = (winSize.Y / (TileSize * zoom));
        // Half the visible span in chunks, rounded up, plus two chunks of margin; 60 tiles wide
        // gives ceil(30 / 8) + 2 = 6.
        int distanceX = (int)Math.Ceiling((visibleWorldWidth / 2f) / ChunkSize) + 2;
        int distanceY = (int)Math.Ceiling((visibleWorldHeight / 2f) / ChunkSize) + 2;
        int newLimit = Math.Max(distanceX, distanceY);
        // Clamped to the range MinChunkLoadDistance to 8, which bounds the per-side load square at
        // 17x17 chunks.
        newLimit = Math.Max(MinChunkLoadDistance, Math.Min(newLimit, 8));

        if (newLimit != _chunkLoadDistance)
        {
            _chunkLoadDistance = newLimit;
            // A sentinel chunk no real player can occupy forces the streaming code to re-queue
            // chunks on its next check.
            _lastPlayerChunk = new Vector2I(-9999, -9999);
            GD.Print($"[TerrainManager] Updated chunk load distance to {_chunkLoadDistance} for window size {winSize}");
        }

        // Recalculate decoration render radius based on current window + zoom.
        // Covers the entire visible viewport with a comfortable margin.
        float viewportDiag = (float)Math.Sqrt(winSize.X * winSize.X + winSize.Y * winSize.Y) / zoom;
        float newRenderRadius = viewportDiag * 0.75f + 256f;
        newRenderRadius = Math.Max(MinDecorationRenderRadius, newRenderRadius);
        // Changes of 50 px or less are ignored so tiny resizes do not trigger a full decoration
        // rescan.
        if (Math.Abs(newRenderRadius - _decorationRenderRadius) > 50f)
        {
            _decorationRenderRadius = newRenderRadius;
            // A far-off sentinel makes the next culling pass exceed its movement threshold and run
            // immediately.
            _lastDecorationUpdatePos = new Vector2(-99999, -99999);
            GD.Print($"[TerrainManager] Updated decoration render radius to {_decorationRenderRadius:F0}");
        }
    }

    /// <summary>
    /// Applies CanvasModulate color from the current layer configuration to darken/color the scene.
    /// Finds the CanvasModulate node in the scene tree, or creates one.
    /// </summary>
    private void ApplyCanvasModulate()
    {
        // Searches the whole tree recursively by name with owned set to false, so nodes created at
        // runtime are found as well.
        var canvasModulate = GetTree().Root.FindChild("CanvasModulate", true, false) as CanvasModulate;
        if (canvasModulate != null)
        {
            canvasModulate.Color = CurrentLayer.CanvasModulateColor;
            GD.Print($"[TerrainManager] Applied canvas modulate color for {CurrentLayer.Name}: {CurrentLayer.CanvasModulateColor}");
        }
        else
        {
            // Create one if it doesn't exist
            GD.Print($"[TerrainManager] CanvasModulate node not found - creating one");
            canvasModulate = new CanvasModulate();
            canvasModulate.Name = "LayerCanvasModulate";
            canvasModulate.Color = CurrentLayer.CanvasModulateColor;
            // The new node goes under the current scene rather than this node, so it affects the
            // whole canvas of the scene.
            GetTree().CurrentScene.AddChild(canvasModulate);
        }
    }

    /// <summary>
    /// Loads and applies terrain shader from current layer configuration to the RenderLayer.
    /// </summary>
    private void ApplyTerrainShader()
    {
        GD.Print($"[TerrainManager] ApplyTerrainShader called for layer {CurrentLayerIndex}");

        if (_renderLayer == null)
        {
            GD.PrintErr("[TerrainManager] ApplyTerrainShader: _renderLayer is null!");
            return;
        }

        string shaderPath = CurrentLayer.TerrainShaderPath;
        GD.Print($"[TerrainManager] Shader path: '{shaderPath}'");

        if (string.IsNullOrEmpty(shaderPath))
        {
            // Clear shader
            _renderLayer.Material = null;
            // With no shader the tint is also reset to white; the TerrainTintColor step below is
            // skipped by this early return.
            _renderLayer.Modulate = new Color(1, 1, 1, 1);
            GD.Print($"[TerrainManager] No terrain shader for {CurrentLayer.Name}");
            return;
        }

        var shader = GD.Load<Shader>(shaderPath);
        if (shader != null)
        {
            // Create a shader material and assign it to the RenderLayer
            var material = new ShaderMaterial();
            material.Shader = shader;
            _renderLayer.Material = material;

            // Set the canvas_modulate uniform so the shader can compensate against the scene modulate
            Color modulate = CurrentLayer.CanvasModulateColor;
            // The shader receives the scene modulate colour so it can counter the CanvasModulate
            // darkening applied to the whole canvas.
            material.SetShaderParameter("canvas_modulate",
                new Vector3(modulate.R, modulate.G, modulate.B));
            material.SetShaderParameter("compensate_modulate", true);

            _terrainShaderMaterial = material;

            GD.Print($"[TerrainManager] SUCCESS: Applied terrain shader to RenderLayer for {CurrentLayer.Name}");

            // Optionally outline terrain edges against the void cave interior.
            if (CurrentLayer.UseTerrainEdgeOutline)
            {
                // The occupancy texture is built only when the outline is enabled;
                // UpdateOccupancyPixel does nothing while _occupancyImage is null.
                BuildOccupancyTexture();
                material.SetShaderParameter("occupancy_tex", _occupancyTexture);
                material.SetShaderParameter("use_occupancy_outline", true);
                // These uniforms let the shader map a world pixel to its occupancy pixel, with X
                // shifted by WorldOffsetX because world columns can be negative.
                material.SetShaderParameter("occ_tile_size", (float)TileSize);
                material.SetShaderParameter("occ_world_offset_x", (float)WorldOffsetX);
                material.SetShaderParameter("occ_world_size", new Vector2(WorldWidth, WorldHeight));
            }

            if (CurrentLayer.ShadeBackgroundWithTerrainShader)
            {
                // The solid layer ignores the mask and renders as a plain base fill, while the
                // backdrop tile layer keeps its tile mask.
                ApplyShaderToBackgroundLayer(_solidBackgroundLayer, shader, modulate, ignoreMask: true);
                ApplyShaderToBackgroundLayer(_backgroundLayer, shader, modulate, ignoreMask: false);

                if (CurrentLayer.ShadedBackgroundBehindParallax && _solidBackgroundLayer != null)
                {
                    // The z value -30 is below the parallax background at -20, so the base fill
                    // draws behind it.
                    _solidBackgroundLayer.ZIndex = -30; // Behind parallax background (-20)
                    GD.Print("[TerrainManager] Cosmos base fill moved to z=-30 (behind parallax stars)");
                }
            }
        }
        else
        {
            GD.PrintErr($"[TerrainManager] FAILED to load terrain shader: {shaderPath}");
        }

        // Apply terrain tint color
        if (CurrentLayer.TerrainTintColor != new Color(1, 1, 1, 1))
        {
            _renderLayer.Modulate = CurrentLayer.TerrainTintColor;
            GD.Print($"[TerrainManager] Applied terrain tint: {CurrentLayer.TerrainTintColor}");
        }

        // Store base modulate for pulsing glow effect
        _baseTerrainModulate = _renderLayer.Modulate;

        // Store pulsing glow config
        _usePulsingGlow = CurrentLayer.UsePulsingGlow;
        if (_usePulsingGlow)
        {
            GD.Print($"[TerrainManager] Pulsing glow enabled for {CurrentLayer.Name}");
        }
    }

    /// <summary>
    /// Instantiates a copy of the terrain shader on a background TileMapLayer.
    /// When ignore_mask=true the shader renders a solid base-color layer.
    /// </summary>
    private void ApplyShaderToBackgroundLayer(TileMapLayer layer, Shader shader, Color canvasModulate, bool ignoreMask)
    {
        if (layer == null || shader == null)
        {
            return;
        }

        var material = new ShaderMaterial();
        material.Shader = shader;
        material.SetShaderParameter("canvas_modulate",
            new Vector3(canvasModulate.R, canvasModulate.G, canvasModulate.B));
        material.SetShaderParameter("compensate_modulate", true);
        material.SetShaderParameter("ignore_mask", ignoreMask);

        // Cosmic nebula layer (ignore_mask=true) gets cosmos-specific shader defaults
        if (ignoreMask)
        {
            material.SetShaderParameter("base_color", new Vector3(0.035f, 0.04f, 0.095f));
            material.SetShaderParameter("nebula_intensity", 0.55f);
            material.SetShaderParameter("nebula_scale", 0.0045f);
            material.SetShaderParameter("star_strength", 0f);
            material.SetShaderParameter("edge_outline", false);
        }

        layer.Material = material;
        // Reset Modulate and SelfModulate so the layer renders with the shader's colors.
        layer.Modulate = new Color(1, 1, 1, 1);
        layer.SelfModulate = new Color(1, 1, 1, 1);
        GD.Print($"[TerrainManager] Applied terrain shader to {layer.Name} (ignore_mask={ignoreMask})");
    }

    /// <summary>
    /// Builds a texture of terrain occupancy (one pixel per tile, white = solid).
    /// </summary>
    private void BuildOccupancyTexture()
    {
        int w = WorldWidth;
        int h = WorldHeight;

        // One byte per tile in L8 format, stored row-major (index y * w + x), to match the image
        // layout expected by CreateFromData.
        byte[] data = new byte[w * h];
        for (int y = 0; y < h; y++)
        {
            int rowStart = y * w;
            for (int x = 0; x < w; x++)
            {
                data[rowStart + x] = (_tiles[x, y] != EMPTY) ? (byte)255 : (byte)0;
            }
        }

        _occupancyImage = Image.CreateFromData(w, h, false, Image.Format.L8, data);
        _occupancyTexture = ImageTexture.CreateFromImage(_occupancyImage);
        _occupancyDirty = false;
        GD.Print($"[TerrainManager] Built occupancy texture {w}x{h} for terrain edge outline");
    }

    /// <summary>
    /// Queues a pixel update on the CPU-side occupancy image.
    /// The actual GPU upload happens via UploadOccupancyIfDirty.
    /// </summary>
    private void UpdateOccupancyPixel(Vector2I texPos, bool solid)
    {
        if (_occupancyImage == null) { return; }
        if (texPos.X < 0 || texPos.Y < 0 || texPos.X >= WorldWidth || texPos.Y >= WorldHeight) { return; }

        // Uses the same white for solid and black for empty as the initial build, so the shader's
        // test stays consistent.
        _occupancyImage.SetPixel(texPos.X, texPos.Y, solid ? Colors.White : Colors.Black);
        _occupancyDirty = true;
    }

    /// <summary>
    /// Uploads dirty occupancy pixels to the GPU so pixel updates are coalesced.
    /// </summary>
    private void UploadOccupancyIfDirty()
    {
        if (!_occupancyDirty || _occupancyImage == null || _occupancyTexture == null) { return; }
        // A single texture upload covers any number of SetPixel calls made since the last upload.
        _occupancyTexture.Update(_occupancyImage);
        _occupancyDirty = false;
    }

    /// <summary>
    /// Updates pulsing glow effect on the terrain and background layers each frame.
    /// </summary>
    private void UpdatePulsingGlow(double delta)
    {
        // Pulsing glow on the terrain layer
        if (_usePulsingGlow && _renderLayer != null)
        {
            _glowTime += (float)delta * 1.2f; // Adjust speed as needed
            // The sine gives a blue factor between 0.85 and 1.15; red swings ±8% and green ±12% in
            // phase with it, so the colour shifts toward blue at the peak.
            float pulse = 1.0f + Mathf.Sin(_glowTime) * 0.15f; // Pulse range 0.85-1.15
            Color glowModulate = new Color(
                _baseTerrainModulate.R * (1.0f + Mathf.Sin(_glowTime) * 0.08f),
                _baseTerrainModulate.G * (1.0f + Mathf.Sin(_glowTime) * 0.12f),
                _baseTerrainModulate.B * pulse,
                _baseTerrainModulate.A
            );
            _renderLayer.Modulate = glowModulate;
        }

        // Pulsing glow on the background layer (for enhanced background effect)
        if (_useBackgroundGlow && _solidBackgroundLayer != null)
        {
            var layerConfig = CurrentLayer;
            _backgroundGlowTime += (float)delta * layerConfig.BackgroundGlowSpeed;
            // Intensity runs from -1 to 1, so the background both brightens and darkens around its
            // base modulate, with blue swinging 1.5 times as far.
            float intensity = Mathf.Sin(_backgroundGlowTime);
            float glowIntensity = layerConfig.BackgroundGlowIntensity;
            Color glowColor = layerConfig.BackgroundGlowColor;

            Color bgModulate = new Color(
                _baseBackgroundModulate.R + glowColor.R * intensity * glowIntensity,
                _baseBackgroundModulate.G + glowColor.G * intensity * glowIntensity,
                _baseBackgroundModulate.B + glowColor.B * intensity * glowIntensity * 1.5f,
                _baseBackgroundModulate.A
            );
            _solidBackgroundLayer.Modulate = bgModulate;
        }
    }

    public override void _Process(double delta)
    {
        // Update chunk load distance if the OS window was resized
        UpdateChunkLoadDistanceForWindowSize();

        // Process chunk load queue (limited per frame to avoid stuttering)
        ProcessChunkLoadQueue();

        // Update decoration culling based on player position
        UpdateDecorationCulling();

        // Selective pulsing glow effect (enhanced layers only)
        UpdatePulsingGlow(delta);
    // Update floating particles to follow camera
    UpdateFloatingParticlesPosition();

    // Update ambient bugs to follow camera
    UpdateAmbientBugs((float)delta);

    // Fade lava waterfall ambience based on player distance
    UpdateWaterAmbienceDistance();

    // Update foreground sparkle overlay position to follow camera
    UpdateForegroundSparklePosition();

    // Keep camera-glued backdrops in place
    UpdateCameraGluedBackdrops();

    // Cellular automata lava simulation
    if (_lavaSimulator != null && _lavaSimulator.IsActive)
    {
        _lavaTickTimer += (float)delta;
        if (_lavaTickTimer >= LavaTickInterval)
        {
            // Subtracting the interval instead of zeroing keeps the leftover time, so the average
            // tick rate holds; at most one tick runs per frame.
            _lavaTickTimer -= LavaTickInterval;
            _lavaSimulator.Simulate();
        }
    }

    // P key export (was F12 but conflicts with browser DevTools in web builds)
    if (Input.IsKeyPressed(Key.P) && !_exportTriggered)
    {
        _exportTriggered = true;
        ExportBackgroundToPng();
    }
    }

    /// <summary>
    /// Keeps the particle emitters centered on the active camera so their spawn area
    /// follows the visible screen.
    /// </summary>
    private void UpdateFloatingParticlesPosition()
    {
        // Returns early when no Camera2D is active, leaving all emitters where they were.
        var viewport = GetViewport();
        var camera = viewport?.GetCamera2D();
        if (camera == null) { return; }

        if (_floatingParticles != null)
        {
            _floatingParticles.GlobalPosition = camera.GlobalPosition;
        }

        if (_sporeParticles != null)
        {
            _sporeParticles.GlobalPosition = camera.GlobalPosition;
        }

        // Ember emitters follow the viewport.
        foreach (var e in _emberLayers)
        {
            e.GlobalPosition = camera.GlobalPosition;
        }

        // Sparkle emitters follow the viewport.
        foreach (var s in _sparkleLayers)
        {
            s.GlobalPosition = camera.GlobalPosition;
        }
    }

    /// <summary>Exports the background layer to PNG (P key / debug tool).</summary>
    public void ExportBackgroundToPng()
    {
        ExportBackgroundToPng("res://Assets/parallax_background.png");
    }

    public void ExportBackgroundToPng(string outputPath)
    {
        if (_backgroundTiles == null)
        {
            GD.PrintErr("[TerrainManager] Cannot export - background tiles not generated yet!");
            return;
        }

        // Load the main texture atlas
        var atlasTexture = GD.Load<Texture2D>(CurrentLayer.MainTexturePath);
        if (atlasTexture == null)
        {
            GD.PrintErr($"[TerrainManager] Cannot export - failed to load texture: {CurrentLayer.MainTexturePath}");
            return;
        }

        var atlasImage = atlasTexture.GetImage();
        if (atlasImage == null)
        {
            GD.PrintErr("[TerrainManager] Cannot export - failed to get image from texture");
            return;
        }

        // Calculate full world dimensions
        int imageWidth = WorldWidth * TileSize;
        int imageHeight = WorldHeight * TileSize;

        GD.Print($"[TerrainManager] Exporting background layer: {imageWidth}x{imageHeight} pixels...");
        GD.Print($"[TerrainManager] World size: {WorldWidth}x{WorldHeight} tiles");
        GD.Print($"[TerrainManager] Using texture: {CurrentLayer.MainTexturePath}");

        // Create output image
        var outputImage = Image.CreateEmpty(imageWidth, imageHeight, false, Image.Format.Rgba8);
        outputImage.Fill(new Color(0, 0, 0, 0)); // Transparent background

        int tilesRendered = 0;

        // Iterate through all tile positions
        for (int x = 0; x < WorldWidth; x++)
        {
            for (int y = 0; y < WorldHeight; y++)
            {
                // Only render background tiles (not empty)
                if (_backgroundTiles[x, y] != EMPTY)
                {
                    // Calculate world position (accounting for offset)
                    int worldX = x - WorldOffsetX;
                    int worldY = y;

                    // Get autotile coordinates
                    Vector2I worldPos = new Vector2I(worldX, worldY);
                    // The returned coordinates are atlas cells, scaled by TileSize below to a
                    // pixel rectangle in the atlas.
                    Vector2I regionOffset = GetBackgroundAutoTileCoords(worldPos);

                    // Create source rectangle from atlas
                    var srcRect = new Rect2I(
                        regionOffset.X * TileSize,
                        regionOffset.Y * TileSize,
                        TileSize,
                        TileSize
                    );

                    // Create destination position
                    var destPos = new Vector2I(x * TileSize, y * TileSize);

                    // Blit the tile from atlas to output
                    outputImage.BlitRect(atlasImage, srcRect, destPos);

                    tilesRendered++;
                }
            }
        }

        // Save to PNG
        var error = outputImage.SavePng(outputPath);
        if (error == Error.Ok)
        {
            GD.Print($"[TerrainManager] SUCCESS! Background exported to: {outputPath}");
            GD.Print($"[TerrainManager] Rendered {tilesRendered} tiles");
            GD.Print($"[TerrainManager] Image size: {imageWidth}x{imageHeight} pixels");
        }
        else
        {
            GD.PrintErr($"[TerrainManager] Failed to save PNG: {error}");
        }
    }

    /// <summary>
    /// Processes the chunk load queue, loading up to MaxChunksPerFrame chunks per frame.
    /// This limits the generation load per frame to maintain consistent FPS.
    /// </summary>
    private void ProcessChunkLoadQueue()
    {
        int loadedThisFrame = 0;
        // Only actual loads count toward the limit; positions already loaded are dequeued for
        // free, so stale entries cannot stall the queue.
        while (_chunksToLoad.Count > 0 && loadedThisFrame < MaxChunksPerFrame)
        {
            Vector2I chunkPos = _chunksToLoad.Dequeue();
            if (!_loadedChunks.ContainsKey(chunkPos))
            {
                LoadChunk(chunkPos);
                loadedThisFrame++;
            }
        }
    }

    /// <summary>
    /// Updates decoration visibility based on distance from player.
    /// Removes decorations that are too far away (beyond render radius)
    /// to prevent unbounded memory growth on long exploration sessions.
    /// </summary>
    private void UpdateDecorationCulling()
    {
        // Use cached player ref - refresh only if lost
        if (_playerRef == null || !GodotObject.IsInstanceValid(_playerRef))
        {
            _playerRef = GetTree().GetFirstNodeInGroup("player") as Node2D;
            if (_playerRef == null) { return; }
        }

        Vector2 playerPos = _playerRef.GlobalPosition;

        // Only run the per-decoration distance scan when the player has moved
        // meaningfully. Throttle to a small movement threshold.
        if (_lastDecorationUpdatePos.DistanceTo(playerPos) < 32f) { return; }
        _lastDecorationUpdatePos = playerPos;

        // Integer truncation rounds toward zero, so negative positions map one tile off from floor
        // division.
        int playerTileX = (int)(playerPos.X / TileSize);
        int playerTileY = (int)(playerPos.Y / TileSize);
        int renderRadius = (int)(_decorationRenderRadius / TileSize);
        // The cull radius is larger than the create radius, so decorations near the edge are not
        // created and removed on alternate scans.
        int cullRadius = (int)((_decorationRenderRadius + DecorationCullHysteresis) / TileSize);

        // Remove distant decorations (far outside the render radius)
        var toRemove = new List<Vector2I>();
        foreach (var kvp in _decorationSprites)
        {
            Vector2I worldPos = kvp.Key;
            int dx = worldPos.X - playerTileX;
            int dy = worldPos.Y - playerTileY;
            if ((dx * dx + dy * dy) > (cullRadius * cullRadius))
            {
                // Return pooled sprite before culling to prevent pool depletion
                ReturnSpriteToPool(kvp.Value, DeterminePoolForSprite(kvp.Value));
                toRemove.Add(worldPos);
            }
        }
        // Removal happens after the loop because a Dictionary cannot be changed while it is being
        // enumerated.
        foreach (var pos in toRemove)
        {
            _decorationSprites.Remove(pos);
        }

        // Create missing decorations inside the render radius
        int minX = playerTileX - renderRadius;
        int maxX = playerTileX + renderRadius;
        int minY = playerTileY - renderRadius;
        int maxY = playerTileY + renderRadius;

        // These per-pass sets make sure a group spanning several tiles is created only once per
        // scan, through its anchor.
        var created2x2Anchors = new HashSet<Vector2I>();
        var createdCrystalAnchors = new HashSet<Vector2I>();
        var createdCrystalGrassAnchors = new HashSet<Vector2I>();
        var createdMushroomAnchors = new HashSet<Vector2I>();
        for (int x = minX; x <= maxX; x++)
        {
            for (int y = minY; y <= maxY; y++)
            {
                Vector2I worldPos = new Vector2I(x, y);
                // Quick skip if already exists
                if (_decorationSprites.ContainsKey(worldPos)) { continue; }

                int dx = x - playerTileX;
                int dy = y - playerTileY;
                // Only create decorations inside the render radius
                if (dx * dx + dy * dy > renderRadius * renderRadius) { continue; }

                // Group-based decorations: any member tile creates the group once via its anchor.
                if (_groundDeco2x2Tiles.TryGetValue(worldPos, out Vector2I groundDecoAnchor))
                {
                    // A group whose anchor has no variant entry is skipped, but its tiles still
                    // return before the single-tile check.
                    if (!created2x2Anchors.Contains(groundDecoAnchor))
                    {
                        if (_groundDeco2x2.TryGetValue(groundDecoAnchor, out int groundDecoIdx))
                        {
                            Create2x2GroundDecoSprites(groundDecoAnchor, groundDecoIdx);
                            created2x2Anchors.Add(groundDecoAnchor);
                        }
                    }
                    continue;
                }

                if (_crystalDecoTiles.TryGetValue(worldPos, out Vector2I crystalAnchor))
                {
                    if (!createdCrystalAnchors.Contains(crystalAnchor))
                    {
                        if (_crystalDecos.TryGetValue(crystalAnchor, out int variantIdx))
                        {
                            CreateCrystalSprite(crystalAnchor, variantIdx);
                            createdCrystalAnchors.Add(crystalAnchor);
                        }
                    }
                    continue;
                }

                // Crystal grass groups.
                if (_crystalGrassTiles.TryGetValue(worldPos, out Vector2I crystalGrassAnchor))
                {
                    if (!createdCrystalGrassAnchors.Contains(crystalGrassAnchor))
                    {
                        if (_crystalGrass.TryGetValue(crystalGrassAnchor, out int cgVariant))
                        {
                            CreateCrystalGrassSprite(crystalGrassAnchor, cgVariant);
                            createdCrystalGrassAnchors.Add(crystalGrassAnchor);
                        }
                    }
                    continue;
                }

                if (_mushroomDecoTiles.TryGetValue(worldPos, out Vector2I mushroomAnchor))
                {
                    if (!createdMushroomAnchors.Contains(mushroomAnchor))
                    {
                        if (_mushroomDecos.TryGetValue(mushroomAnchor, out int mushroomIdx))
                        {
                            CreateMushroomSprites(mushroomAnchor, mushroomIdx);
                            createdMushroomAnchors.Add(mushroomAnchor);
                        }
                    }
                    continue;
                }

                if (_decorationToBlock.TryGetValue(worldPos, out Vector2I anchorBlock))
                {
                    // An anchor above the tile means the decoration hangs from a ceiling;
                    // otherwise it is ground grass.
                    if (anchorBlock.Y < worldPos.Y)
                        { CreateHangingSprite(worldPos, anchorBlock); }
                    else
                        { CreateGrassSprite(worldPos); }
                }
            }
        }
    }

    /// <summary>
    /// Preloads chunks around the initial player spawn BEFORE UpdateChunkLoadDistanceForWindowSize
    /// / ApplyCanvasModulate run. This runs synchronous LoadChunk calls in a 3x3 area around spawn,
    /// so the first visible render shows terrain. The remaining chunks are queued for
    /// a gradual ~2-per-frame load so the player isn't stuck waiting on the first frame.
    /// </summary>
    private void PreloadInitialChunks()
    {
        // Spawn is chunk column 0 at the surface; Floor keeps negative SurfaceBaseY values in the
        // correct chunk.
        Vector2I spawnChunk = new Vector2I(0, (int)Math.Floor(SurfaceBaseY / (float)ChunkSize));

        GD.Print($"[TerrainManager] Queueing initial chunks around spawn {spawnChunk}");

        // Immediate: 3x3 at spawn.
        int immediateRange = 1;
        for (int dx = -immediateRange; dx <= immediateRange; dx++)
        {
            for (int dy = -immediateRange; dy <= immediateRange; dy++)
            {
                // Calls are throttled, so this runs at most about every 100 ms while the
                // synchronous loads run.
                PumpOsEvents();
                Vector2I chunkPos = new Vector2I(spawnChunk.X + dx, spawnChunk.Y + dy);
                if (!_loadedChunks.ContainsKey(chunkPos))
                {
                    LoadChunk(chunkPos);
                }
            }
        }

        // Queue the surrounding ring so it fills in over the next (2 per frame) frames.
        for (int dx = -_chunkLoadDistance; dx <= _chunkLoadDistance; dx++)
        {
            for (int dy = -_chunkLoadDistance; dy <= _chunkLoadDistance; dy++)
            {
                Vector2I chunkPos = new Vector2I(spawnChunk.X + dx, spawnChunk.Y + dy);
                // Queue.Contains is a linear scan, making this loop quadratic in ring size; at
                // most 17x17 positions are checked.
                if (!_loadedChunks.ContainsKey(chunkPos) && !_chunksToLoad.Contains(chunkPos))
                {
                    _chunksToLoad.Enqueue(chunkPos);
                }
            }
        }

        GD.Print($"[TerrainManager] Loaded {_loadedChunks.Count} immediate chunks, {_chunksToLoad.Count} queued");
    }
}
