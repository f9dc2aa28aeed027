using Godot;

namespace MiningGame;

/// <summary>
/// Configuration for a single generation layer.
/// Defines all the parameters/textures needed to generate and display one layer type.
/// </summary>
public class LayerConfig
{
    // === IDENTIFICATION ===
    public string Name { get; set; } = "Layer 1";
    /// <summary>
    /// Each of these IDs must match a source ID in the tile set the layer is painted into. The four
    /// defaults (0, 1, 14, 15) are all different.
    /// </summary>
    public int TerrainSourceId { get; set; } = 0;   // Tile source ID for terrain (0 = default)
    public int CloudSourceId { get; set; } = 1;     // Tile source ID for cloud/atlas terrain
    public int MushroomCapSourceId { get; set; } = 14; // Tile source ID for mushroom cap atlas
    public int MushroomStemSourceId { get; set; } = 15; // Tile source ID for mushroom stem atlas
    /// <summary>
    /// With no initializer this is the enum's zero value until a caller sets it.
    /// </summary>
    public GenerationType GenType { get; set; }
    
    // === CAVE PARAMETERS ===
    public float CaveFrequency { get; set; } = 0.04f;     // Noise frequency - smaller = larger caves
    public float CaveThreshold { get; set; } = 0.55f;     // Noise threshold - higher = fewer caves
    
    // === SURFACE PARAMETERS ===
    public float SurfaceBaseY { get; set; } = 5.0f;       // Base Y level for surface
    public float SurfaceAmplitude { get; set; } = 8.0f;   // How much surface height varies
    
    // === ORE PARAMETERS ===
    public float OreThreshold { get; set; } = 0.45f;      // Lower = more ore
    /// <summary>
    /// This has no initializer, so it starts at 0 unless a layer sets it.
    /// </summary>
    public float SecondaryGoldChance { get; set; }
    
    // === SPAWN PARAMETERS ===
    public int SpawnY { get; set; }                       // Where to spawn player (Y)
    
    // === TEXTURES - These are the key overridable textures! ===
    public string MainTexturePath { get; set; } = "res://Assets/Blocks/Rock Bottom Tilesets/Stone_Lush.png";
    public string OreTexturePath { get; set; } = "res://Assets/Blocks/Ores&bars/GoldOre.png";
    public Color OreGlowColor { get; set; } = new Color(1f, 0.85f, 0.3f, 1f);  // Can override glow!
    /// <summary>
    /// The secondary ore defaults to the same texture and glow as the primary ore. A layer that
    /// does not override it gets two ore kinds that look the same.
    /// </summary>
    public string SecondaryOreTexturePath { get; set; } = "res://Assets/Blocks/Ores&bars/GoldOre.png";
    public Color SecondaryOreGlowColor { get; set; } = new Color(1f, 0.85f, 0.3f, 1f);
    public string GrassTexturePath { get; set; } = "res://Assets/Blocks/Rock Bottom Tilesets/Grass.png";
    public string DecoTexturePath { get; set; } = "res://Assets/Blocks/Rock Bottom Tilesets/Deco.png";
    public string BackgroundTexturePath { get; set; } = "res://Assets/Blocks/Textures-16.png";
    /// <summary>
    /// This is a cell position in the background atlas, (column 4, row 16), not a pixel offset.
    /// </summary>
    public Vector2I BackgroundTileCoords { get; set; } = new Vector2I(4, 16);
    
    // === DECORATIONS ===
    public float GrassSpawnChance { get; set; } = 0.4f;
    public float FlowerSpawnChance { get; set; } = 0.08f;
    public float HangingDecoSpawnChance { get; set; } = 0.15f;
    public float GroundDeco2x2SpawnChance { get; set; } = 0.08f;
    /// <summary>
    /// HangingMinHeight must stay at or below HangingMaxHeight. With the defaults, heights run from
    /// 1 to 12.
    /// </summary>
    public int HangingMinHeight { get; set; } = 1;
    public int HangingMaxHeight { get; set; } = 12;
    
    // Grass variants (x coordinates in Grass.png atlas)
    public int[] GrassVariants { get; set; } = new int[] { 0, 1, 2, 3 };
    /// <summary>
    /// Unlike GrassVariants, which holds x positions only, each entry here is a full (x, y) atlas
    /// cell. The default has four cells on row 0, columns 2 to 5.
    /// </summary>
    public Vector2I[] FlowerVariants { get; set; } = new Vector2I[] {
        new Vector2I(2, 0), new Vector2I(3, 0), new Vector2I(4, 0), new Vector2I(5, 0)
    };
    
    // Hanging deco definitions
    public HangingDecoDef[] HangingTypes { get; set; } = new HangingDecoDef[] {
        new HangingDecoDef(0, false),
        new HangingDecoDef(1, false),
        new HangingDecoDef(4, true),
        new HangingDecoDef(5, true)
    };
    
    // Ground deco 2x2 definitions
    public GroundDeco2x2Def[] GroundDeco2x2Types { get; set; } = new GroundDeco2x2Def[] {
        new GroundDeco2x2Def("Rock", new Vector2I(0, 3), new Vector2I(1, 3), new Vector2I(0, 4), new Vector2I(1, 4)),
        new GroundDeco2x2Def("BigFlower", new Vector2I(3, 3), new Vector2I(4, 3), new Vector2I(3, 4), new Vector2I(4, 4))
    };

    // === TILE VISUALS (Shaders) ===
    public CrystalDecoDef[] CrystalDecoTypes { get; set; } = new CrystalDecoDef[0];
    /// <summary>
    /// This array starts with zero entries. Code that picks a random entry from it needs at least
    /// one entry to work with.
    /// </summary>
    public bool CrystalDecoHueShift { get; set; } = true;
    public float CrystalDecoSpawnChance { get; set; } = 0.0f;
    public bool CrystalDecoAllowNonFloorSurfaces { get; set; } = false;
    /// <summary>
    /// This also starts with zero entries, so crystal grass is off for a layer until it assigns
    /// some types.
    /// </summary>
    public CrystalDecoDef[] CrystalGrassTypes { get; set; } = new CrystalDecoDef[0];
    public bool CrystalGrassHueShift { get; set; } = true;
    public bool CrystalGrassUseWindShader { get; set; } = false;

    // === MUSHROOM DECORATION (rooftop mushrooms from deco.png sprite sheet) ===
    public string MushroomDecoTexturePath { get; set; } = "";
    /// <summary>
    /// This is an empty array, not null. A loop over it simply does nothing until a layer fills it.
    /// </summary>
    public MushroomDecoDef[] MushroomDecoTypes { get; set; } = new MushroomDecoDef[0];
    public bool MushroomDecoUseWind { get; set; } = true;
    /// <summary>
    /// The default of 0 means no mushrooms even when types are set. The path above also defaults to
    /// the empty string.
    /// </summary>
    public float MushroomDecoSpawnChance { get; set; } = 0.0f;

    // === BACKGROUND PARALLAX ===
    public Color BackgroundModulate { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
    public Color BackgroundSelfModulate { get; set; } = new Color(0.5f, 0.7f, 1f, 0.5f);
    
    // === FAR PARALLAX (non-procedural background, e.g. far_clouds; only used when active layer has Background Texture Path set) ===
    public string FarParallaxTexturePath { get; set; } = "";
    /// <summary>
    /// Far has a scroll scale of 0.05 and mid has 0.03, so by default the mid layer scrolls less
    /// than the far one.
    /// </summary>
    public float FarParallaxScrollScale { get; set; } = 0.05f;
    public Color FarParallaxModulate { get; set; } = new Color(0.7f, 0.8f, 0.95f, 1f);
    
    // === MID PARALLAX (mid_clouds; tint and speed set per layer) ===
    public string FarParallax2TexturePath { get; set; } = "";
    public float FarParallax2ScrollScale { get; set; } = 0.03f;
    public Color FarParallax2Modulate { get; set; } = new Color(0.65f, 0.75f, 0.9f, 1f);
    
    // === CLOSE PARALLAX (close_clouds; tint and speed set per layer) ===
    public string FarParallax3TexturePath { get; set; } = "";
    /// <summary>
    /// Close clouds use a repeat count here, where the far and mid layers use a scroll scale.
    /// </summary>
    public int FarParallax3RepeatTimes { get; set; } = 8;
    public Color FarParallax3Modulate { get; set; } = new Color(0.6f, 0.7f, 0.85f, 1f);
    
    // === PARALLAX FOG (from environment_rocks_and_sky) ===
    public bool UseParallaxFog { get; set; } = false;
    public Color ParallaxFogColor { get; set; } = new Color(0.79f, 0.92f, 0.96f, 0.15f);
    public float ParallaxFogDensity { get; set; } = 1.0f;
    /// <summary>
    /// All four channels are zero, including alpha, so the mid fog has no colour unless a layer
    /// sets one.
    /// </summary>
    public Color ParallaxFogMidColor { get; set; } = new Color(0f, 0f, 0f, 0f);
    public float ParallaxFogMidDensity { get; set; } = 1.0f;

    // === PARALLAX RAIN (streaks from rain.gdshader) ===
    public bool UseParallaxRain { get; set; } = false;
    public float RainDensity { get; set; } = 0.7f;
    public float RainSpeed { get; set; } = 1.0f;
    public float RainAngle { get; set; } = 0.15f;
    public float RainDropLength { get; set; } = 0.04f;
    /// <summary>
    /// This is far smaller than RainDropLength: 0.002 against 0.04, a ratio of 1 to 20.
    /// </summary>
    public float RainDropThickness { get; set; } = 0.002f;
    public Color RainColor { get; set; } = new Color(0.7f, 0.8f, 0.9f, 0.4f);
    
    // === BACKGROUND ESCAPE ===
    public bool DisableProceduralBackground { get; set; } = false;
    
    // === BACKGROUND SHADED BY TERRAIN ===
    public bool ShadeBackgroundWithTerrainShader { get; set; } = false;

    // When true, static far/low background block float (debug_line + stone) sits behind parallax backgrounds and cave shading
    public bool ShadedBackgroundBehindParallax { get; set; } = false;
    
    // === TERRAIN EDGE OUTLINE ===
    public bool UseTerrainEdgeOutline { get; set; } = false;
    
    // === FLOATING PARTICLES ===
    public bool UseFloatingParticles { get; set; } = false;
    public Color FloatingParticleColor { get; set; } = new Color(0.8f, 0.9f, 1.0f, 0.6f);

    public bool UseSporeParticles { get; set; } = false;
    public string SporeParticleTexturePath { get; set; } = "res://Assets/particle_spores.png";
    public Color SporeParticleColor { get; set; } = new Color(0.6f, 0.8f, 1.0f, 0.4f);
    /// <summary>
    /// This is a count of particles; 120 is the default.
    /// </summary>
    public int SporeParticleAmount { get; set; } = 120;
    public float SporeParticleLifetime { get; set; } = 8.0f;
    /// <summary>
    /// ScaleMin must stay at or below ScaleMax. With the defaults, the range is 0.15 to 0.50.
    /// </summary>
    public float SporeParticleScaleMin { get; set; } = 0.15f;
    public float SporeParticleScaleMax { get; set; } = 0.50f;

    public bool UseAmbientBugs { get; set; } = false;
    /// <summary>
    /// This is empty by default. Bugs need a texture set here as well as UseAmbientBugs turned on.
    /// </summary>
    public string AmbientBugTexturePath { get; set; } = "";
    public int AmbientBugFrameCount { get; set; } = 3;
    public int AmbientBugCount { get; set; } = 80;
    /// <summary>
    /// ClusterMin must not exceed ClusterMax. The defaults give clusters of 3 to 6.
    /// </summary>
    public int AmbientBugClusterMin { get; set; } = 3;
    public int AmbientBugClusterMax { get; set; } = 6;
    /// <summary>
    /// The default spawn radius is 56 and the hover radius is 20, so the spawn area is wider than
    /// the hover area.
    /// </summary>
    public float AmbientBugSpawnRadius { get; set; } = 56f;
    public float AmbientBugHoverRadius { get; set; } = 20f;
    public float AmbientBugFrameRate { get; set; } = 10f;
    public float AmbientBugScale { get; set; } = 1f;

    public bool UseEmberParticles { get; set; } = false;

    public bool UseSparkleParticles { get; set; } = false;

    // === DECORATION GLOW ===
    public bool UseDecorationGlow { get; set; } = false;
    public Color DecorationGlowColor { get; set; } = new Color(0.6f, 0.4f, 1.0f, 1f);
    public float DecorationGlowIntensity { get; set; } = 0.6f;
    public float DecorationGlowScale { get; set; } = 3.0f;
    public bool GlowIgnoresCanvasModulate { get; set; } = false;

    // === ORE GLOW ===
    public bool UseOreGlow { get; set; } = false;
    public float OreGlowStrength { get; set; } = 0.6f;

    // === ORE OUTLINE ===
    public bool UseOreOutline { get; set; } = false;
    public Color OreOutlineColor { get; set; } = new Color(1f, 1f, 1f, 1f);

    // === PARALLAX SPARKLES (Dark Smithy arm-plus twinkles) ===
    public bool UseParallaxSparkles { get; set; } = false;
    public Color ParallaxSparkleColor { get; set; } = new Color(1f, 0.9f, 1f, 1f);
    public float ParallaxSparklePixelSize { get; set; } = 3f;
    public float ParallaxSparkleDensity { get; set; } = 0.55f;
    public float ParallaxSparkleTwinkleSpeed { get; set; } = 1.8f;
    public Vector2 ParallaxSparkleCellSize { get; set; } = new Vector2(56f, 56f);
    public Color ParallaxSparkleColorWhite { get; set; } = new Color(1f, 1f, 1f, 1f);
    public Color ParallaxSparkleColorPurple { get; set; } = new Color(0.72f, 0.55f, 1f, 1f);
    public Color ParallaxSparkleColorPink { get; set; } = new Color(1f, 0.65f, 0.92f, 1f);
    /// <summary>
    /// White (0.55) and purple (0.30) together come to 0.85 by default. Pink has no weight property
    /// of its own.
    /// </summary>
    public float ParallaxSparkleWhiteWeight { get; set; } = 0.55f;
    public float ParallaxSparklePurpleWeight { get; set; } = 0.30f;
    /// <summary>
    /// ArmLengthMin must stay at or below ArmLengthMax. The defaults give 1 to 6.
    /// </summary>
    public float ParallaxSparkleArmLengthMin { get; set; } = 1f;
    public float ParallaxSparkleArmLengthMax { get; set; } = 6f;

    // === WATER OVERLAY ===
    public bool UseWaterOverlay { get; set; } = false;
    public float WaterDetailIntensity { get; set; } = 0f;
    /// <summary>
    /// This offset is measured in tiles; the default of -2 is two tiles in the negative Y
    /// direction.
    /// </summary>
    public float WaterSurfaceOffsetTiles { get; set; } = -2f;
    public Color WaterSurfaceColor { get; set; } = new Color(0.18f, 0.42f, 0.72f, 0.28f);
    public Color WaterDeepColor { get; set; } = new Color(0.06f, 0.14f, 0.35f, 0.58f);
    public Color WaterFoamColor { get; set; } = new Color(0.7f, 0.85f, 0.95f, 0.55f);
    public float WaterDepthFadeDistance { get; set; } = 600f;
    /// <summary>
    /// The empty default goes with WaterDetailIntensity defaulting to 0 above.
    /// </summary>
    public string WaterDetailTexturePath { get; set; } = "";

    // === BACKGROUND GLOW ===
    public bool UseBackgroundGlow { get; set; } = false;
    public bool UsePulsingGlow { get; set; } = false;
    public Color BackgroundGlowColor { get; set; } = new Color(0.4f, 0.6f, 1.0f, 1f);
    public float BackgroundGlowIntensity { get; set; } = 0.3f;
    public float BackgroundGlowSpeed { get; set; } = 1.0f;

    // === CANVAS MODULATE (era color grading) ===
    // Color applied to the canvas while this layer is active.
    public Color CanvasModulateColor { get; set; } = new Color(0.28f, 0.41f, 0.18f, 1f);

    // === TERRAIN SHADER ===
    // Path to the terrain shader. Empty = none.
    public string TerrainShaderPath { get; set; } = "";

    // Tint passed to the terrain shader. White = no tint.
    public Color TerrainTintColor { get; set; } = new Color(1f, 1f, 1f, 1f);

    // === OBJECTIVE SCALING OPTIONS ===
    public float HealthMultiplier { get; set; } = 1.0f;

    // === LOW CEILING CAVES (height + profile noise) ===
    public float LowCeilingStrataFrequency { get; set; } = 0.015f;
    public float LowCeilingVerticalFrequency { get; set; } = 0.08f;
    public float LowCeilingThreshold { get; set; } = 0.42f;
    /// <summary>
    /// LowCeilingMinHeight must stay at or below LowCeilingMaxHeight. The defaults give 3 to 8.
    /// </summary>
    public int LowCeilingMinHeight { get; set; } = 3;
    public int LowCeilingMaxHeight { get; set; } = 8;
    public float LowCeilingPillarChance { get; set; } = 0.03f;

    // === CELLULAR AUTOMATA CAVE (Rust nest) ===
    public float CellularFrequency { get; set; } = 0.04f;
    public float CellularThreshold { get; set; } = 0.35f;
    public float CellularPerturbFrequency { get; set; } = 0.025f;
    public float CellularPerturbStrength { get; set; } = 0.25f;

    // === LAVA (Rust nest) ===
    public bool LavaEnabled { get; set; } = false;
    public float LavaFrequency { get; set; } = 0.045f;
    public float LavaThreshold { get; set; } = 0.3f;
    /// <summary>
    /// This is a ratio; the default of 0.4 is 40%.
    /// </summary>
    public float LavaFillRatio { get; set; } = 0.4f;

    // === WARPED RIDGED CAVE (warped weave — The Deep nest) ===
    public float WarpedRidgedFrequency { get; set; } = 0.03f;
    public float WarpedRidgedThreshold { get; set; } = 0.45f;
    public float WarpedRidgedWarpStrength { get; set; } = 12f;
    /// <summary>
    /// This default of 0.003 is ten times smaller than WarpedRidgedFrequency (0.03).
    /// </summary>
    public float WarpedRidgedDepthScale { get; set; } = 0.003f;

    // === MUSHROOM GROVE (Rainbow Mushroom Grove nest) ===
    public int MushroomMinWidth { get; set; } = 8;
    /// <summary>
    /// Each min/max pair in this section must keep min at or below max. The default widths are 8 to
    /// 30.
    /// </summary>
    public int MushroomMaxWidth { get; set; } = 30;
    /// <summary>
    /// The default is 0 platforms, so a layer must raise this to get any.
    /// </summary>
    public int MushroomPlatformCount { get; set; } = 0;
    public int MushroomStemWidthMin { get; set; } = 2;
    public int MushroomStemWidthMax { get; set; } = 4;
    public int MushroomStemHeightMin { get; set; } = 6;
    public int MushroomStemHeightMax { get; set; } = 15;

    // === STRUCTURE SPAWNING ===
    public bool StructuresEnabled { get; set; } = true;
    /// <summary>
    /// Field initializers run once for each new LayerConfig, so every instance gets its own copy of
    /// each default array. Changing the contents of one layer's array does not affect another
    /// layer.
    /// </summary>
    public string[] StructureScenePaths { get; set; } = new string[] { "res://Scenes/structure_1.tscn" };
    /// <summary>
    /// StructureCountMin must not exceed StructureCountMax. The defaults give 120 to 160
    /// structures.
    /// </summary>
    public int StructureCountMin { get; set; } = 120;
    public int StructureCountMax { get; set; } = 160;
    public int StructureMinDistance { get; set; } = 20;
    public int StructureMinDepth { get; set; } = 40;
    /// <summary>
    /// MinDistance, MinDepth and MarginFromEdge are whole numbers, unlike the float settings
    /// elsewhere in this class.
    /// </summary>
    public int StructureMarginFromEdge { get; set; } = 60;
}
