/*
 * Builds the ordered table of eight depth layers that TerrainManager works from, then sets the
 * manager's live generation fields from the currently selected layer. Each entry is a LayerConfig
 * holding that layer's noise settings, textures, decoration tables, parallax and particle effects,
 * lighting colors and block health multiplier; six of the layers also pick an explicit generation
 * type and turn on structure placement. An entry's position in _layerConfigs is its layer index,
 * from 0 (Sunken Canopy) to 7 (Core of the World). After the list is filled, six values are copied
 * from CurrentLayer into the manager's own fields, and the outcome is written to Godot's output
 * with GD.Print.
 */
using Godot;
using System;
using System.Linq;

namespace MiningGame;

/// <summary>
/// Manages depth-based layer switching with special tile handling
/// Uses different TileSets for each layer based on depth
/// </summary>
public partial class TerrainManager : Node2D
{
    /// <summary>
    /// Rebuilds the whole table from literal values each time it runs, so nothing from an earlier
    /// call carries over into the list. Apart from those literals, it reads only CurrentLayerIndex
    /// and CurrentLayer, so CurrentLayerIndex should already hold the wanted layer before the call.
    /// The per-layer numbers vary a lot. HealthMultiplier goes 1.0, 1.5, 1.5, 2.0, 2.5, 3.0, 3.5,
    /// 4.0 from layer 0 to 7. TerrainSourceId goes 0, 1, 3, 10, 11, 17, 21, 22, so a source id is
    /// not the same as a layer index and cannot be derived from it.
    /// </summary>
    private void InitializeLayerConfigs()
    {
        // Emptying the list first stops repeated calls from appending a second set. Without it, a
        // second call would leave Count at 16, with entries 8 to 15 repeating layers 0 to 7. After
        // the method returns, the list holds exactly the eight entries below, in the order
        // written. Any field a layer does not assign keeps LayerConfig's default. For example,
        // layers 0 and 1 never set GenType. Layers 1, 3, 5, 6 and 7 pair zero grass, flower and
        // hanging spawn chances with explicitly empty variant and type arrays instead of leaving
        // those arrays at their defaults.
        _layerConfigs.Clear();

        // Layer 0: Sunken Canopy (mineral, grass, wildflower, hanging deco)
        _layerConfigs.Add(new LayerConfig
        {
            Name = "Sunken Canopy",
            TerrainSourceId = 0,
            CaveFrequency = 0.04f,
            CaveThreshold = 0.55f,
            SurfaceBaseY = 5.0f,
            SurfaceAmplitude = 8.0f,
            OreThreshold = 0.45f,
            MainTexturePath = "res://Assets/Blocks/Rock Bottom Tilesets/Stone_Lush.png",
            OreTexturePath = "res://Assets/Blocks/Ores&bars/GoldOre.png",
            OreGlowColor = new Color(1, 0.85f, 0.3f, 1),
            GrassTexturePath = "res://Assets/Blocks/Rock Bottom Tilesets/Grass.png",
            DecoTexturePath = "res://Assets/Blocks/Rock Bottom Tilesets/Deco.png",
            BackgroundTexturePath = "res://Assets/Blocks/Textures-16.png",
            BackgroundTileCoords = new Vector2I(4, 16),
            GrassSpawnChance = 0.4f,
            FlowerSpawnChance = 0.08f,
            HangingDecoSpawnChance = 0.15f,
            HangingMinHeight = 2,
            HangingMaxHeight = 10,
            HangingTypes = new HangingDecoDef[]
            {
                new HangingDecoDef(0, false),
                new HangingDecoDef(1, false),
                new HangingDecoDef(4, true),
                new HangingDecoDef(5, true),
            },
            BackgroundModulate = new Color(0.5f, 0.5f, 0.5f, 1f),
            BackgroundSelfModulate = new Color(0.5f, 0.7f, 1f, 1f),
            FarParallaxTexturePath = "res://Assets/Blocks/Backgrounds/SunkenCaverns/Background-parallaxSunkenCaverns1.png",
            FarParallaxScrollScale = 0.7f,
            FarParallax2TexturePath = "res://Assets/Blocks/Backgrounds/SunkenCaverns/Background-parallaxSunkenCaverns2.png",
            FarParallax2ScrollScale = 0.4f,
            FarParallax3TexturePath = "res://Assets/Blocks/Backgrounds/SunkenCaverns/SunkenCanopy_bg3.png",
            FarParallax3RepeatTimes = 8,
            UseParallaxFog = true,
            ParallaxFogColor = new Color(0.6f, 0.75f, 0.9f, 0.12f),
            DisableProceduralBackground = true,
            UseFloatingParticles = true,
            FloatingParticleColor = new Color(0.85f, 0.92f, 1f, 0.5f),
            // Ambient fireflies
            UseAmbientBugs = true,
            AmbientBugTexturePath = "res://Assets/firefly_ani.png",
            AmbientBugCount = 90,
            AmbientBugClusterMin = 3,
            AmbientBugClusterMax = 6,
            AmbientBugSpawnRadius = 52f,
            AmbientBugHoverRadius = 22f,
            AmbientBugFrameRate = 9f,
            AmbientBugScale = 0.9f,
            CanvasModulateColor = new Color(0.28f, 0.41f, 0.18f, 1.0f),
            HealthMultiplier = 1.0f,
        });

        // Layer 1: Spore-Light Caverns (mushroom glow) - decoupled cave, parallax-only background
        _layerConfigs.Add(new LayerConfig
        {
            Name = "Spore-Light Caverns",
            TerrainSourceId = 1,
            CaveFrequency = 0.05f,
            CaveThreshold = 0.50f,  // Decoupled style: only void counts as cave (so parallax shows where cave is)
            SurfaceBaseY = 10f,
            SurfaceAmplitude = 12f,
            OreThreshold = 0.4f,
            MainTexturePath = "res://Assets/Blocks/Rock Bottom Tilesets/Stone_Mushroom.png",
            OreTexturePath = "res://Assets/Blocks/Ores&bars/cobalt_ore.png",
            OreGlowColor = new Color(0.3f, 0.5f, 1f, 1f),
            GrassTexturePath = "res://Assets/Blocks/Rock Bottom Tilesets/Mushroom.png",
            DecoTexturePath = "res://Assets/Blocks/Rock Bottom Tilesets/Deco_Mushroom.png",
            BackgroundTexturePath = "res://Assets/Blocks/Rock Bottom Tilesets/Stone_Mushroom.png",
            BackgroundTileCoords = new Vector2I(9, 2),
            GrassSpawnChance = 0f,         // No grass
            FlowerSpawnChance = 0f,         // No flowers - mushroom theme
            HangingDecoSpawnChance = 0f,    // No basic hanging decorations
            GroundDeco2x2SpawnChance = 0f,  // No 2x2 decos at base (disable others so mushroom layer stays clean)
            HangingMinHeight = 0,
            HangingMaxHeight = 0,
            GrassVariants = new int[] { },    // Disable Mushroom_Deco grass tiles
            FlowerVariants = new Vector2I[] { },  // Disable DectandCrys flowers; use procedural mushrooms only
            HangingTypes = new HangingDecoDef[] { },  // Empty - no hanging decos
            GroundDeco2x2Types = new GroundDeco2x2Def[] { },  // Empty - use mushroom layer only
            MushroomDecoTexturePath = "res://Assets/Blocks/Rock Bottom Tilesets/Deco_Mushroom.png",
            MushroomDecoSpawnChance = 0.12f,
            MushroomDecoTypes = new MushroomDecoDef[]
            {
                new MushroomDecoDef("TinyMushroom1", new Vector2I(0, 0), new Vector2I(1, 1), 3f),
                new MushroomDecoDef("TinyMushroom2", new Vector2I(1, 0), new Vector2I(1, 1), 3f),
                new MushroomDecoDef("TinyMushroom3", new Vector2I(2, 0), new Vector2I(1, 1), 3f),
                new MushroomDecoDef("TinyMushroom4", new Vector2I(3, 0), new Vector2I(1, 1), 3f),
                new MushroomDecoDef("TinyMushroom5", new Vector2I(4, 0), new Vector2I(1, 1), 3f),
                new MushroomDecoDef("TinyMushroom6", new Vector2I(5, 0), new Vector2I(1, 1), 3f),
                new MushroomDecoDef("TinyMushroom7", new Vector2I(6, 0), new Vector2I(1, 1), 3f),
                new MushroomDecoDef("SmallMushroom1", new Vector2I(4, 3), new Vector2I(2, 2), 2f),
                new MushroomDecoDef("SmallMushroom2", new Vector2I(4, 5), new Vector2I(2, 2), 2f),
                new MushroomDecoDef("TallThinStalk", new Vector2I(0, 3), new Vector2I(1, 4), 1f),
                new MushroomDecoDef("TallWide", new Vector2I(2, 3), new Vector2I(2, 4), 1f),
                MushroomDecoDef.Combined("GiantMushroom", new Vector2I(0, 1), new Vector2I(3, 2), new Vector2I(1, 3), new Vector2I(1, 4), 1, 2f),
            },
            BackgroundModulate = new Color(0.4f, 0.4f, 0.5f, 1f),
            BackgroundSelfModulate = new Color(0.5f, 0.3f, 0.7f, 0.6f),
            FarParallaxTexturePath = "res://Assets/Blocks/Backgrounds/Spore-light/Background-parallaxSporelight1.png",
            FarParallaxScrollScale = 0.7f,
            FarParallax2TexturePath = "res://Assets/Blocks/Backgrounds/Spore-light/Background-parallaxSporelight2.png",
            FarParallax2ScrollScale = 0.4f,
            FarParallax3TexturePath = "res://Assets/Blocks/Backgrounds/Spore-light/Background-parallaxSporelight3.png",
            FarParallax3RepeatTimes = 8,
            UseParallaxFog = true,
            ParallaxFogColor = new Color(0.6f, 0.75f, 0.9f, 0.12f),
            DisableProceduralBackground = true,  // No procedural dirt – use parallax backgrounds instead
            CanvasModulateColor = new Color(0.22f, 0.26f, 0.45f, 1.0f),
            TerrainShaderPath = "res://Assets/Shaders/mushroom_glow.gdshader",
            TerrainTintColor = new Color(0.9f, 1f, 1.6f, 1f),  // Slight blue/purple tint
            UsePulsingGlow = true,
            UseBackgroundGlow = true,
            BackgroundGlowColor = new Color(0.3f, 0.5f, 1f, 1f),
            BackgroundGlowIntensity = 0.4f,
            BackgroundGlowSpeed = 0.8f,
            // Spore particles - rising cool blue/purple
            UseSporeParticles = true,
            SporeParticleTexturePath = "res://Assets/particle_spores.png",
            SporeParticleColor = new Color(0.5f, 0.7f, 0.9f, 0.35f),
            SporeParticleAmount = 120,
            SporeParticleLifetime = 10f,
            SporeParticleScaleMin = 0.1f,
            SporeParticleScaleMax = 0.4f,
            // No floating particles - lots of empty space; use spores / fireflies
            UseAmbientBugs = true,
            AmbientBugTexturePath = "res://Assets/butterfly_ani.png",
            AmbientBugCount = 120,
            AmbientBugClusterMin = 3,
            AmbientBugClusterMax = 7,
            AmbientBugSpawnRadius = 64f,
            AmbientBugHoverRadius = 26f,
            AmbientBugFrameRate = 11f,
            AmbientBugScale = 1.25f,
            // Mushroom platforms - high-sided mushroom caps that players can stand on
            MushroomPlatformCount = 80,
            MushroomMinWidth = 8,
            MushroomMaxWidth = 30,
            MushroomStemWidthMin = 2,
            MushroomStemWidthMax = 4,
            MushroomStemHeightMin = 6,
            MushroomStemHeightMax = 15,
            HealthMultiplier = 1.5f,  // Harder to break
        });

        // Layer 2: Storm Peaks (iron ore, floating islands)
        _layerConfigs.Add(new LayerConfig
        {
            Name = "Storm Peaks",
            TerrainSourceId = 3,
            CloudSourceId = 13,
            GenType = GenerationType.FloatingIslands,
            CaveFrequency = 0.04f,
            CaveThreshold = 0.5f,
            SurfaceBaseY = 50f,
            SurfaceAmplitude = 10.0f,
            OreThreshold = 0.4f,
            SpawnY = 0,
            MainTexturePath = "res://Assets/Blocks/Rock Bottom Tilesets/Magnetic.png",
            OreTexturePath = "res://Assets/Blocks/Ores&bars/iron_ore.png",
            OreGlowColor = new Color(0.7f, 0.7f, 0.8f, 1f),
            // Random gold ore placement (25% chance per ore tile)
            SecondaryGoldChance = 0.25f,
            SecondaryOreTexturePath = "res://Assets/Blocks/Ores&bars/GoldOre.png",
            SecondaryOreGlowColor = new Color(1f, 0.85f, 0.3f, 1f),
            GrassTexturePath = "res://Assets/Blocks/Rock Bottom Tilesets/Grass.png",
            DecoTexturePath = "res://Assets/Blocks/Rock Bottom Tilesets/Deco.png",
            BackgroundTexturePath = "res://Assets/Blocks/Textures-16.png",
            BackgroundTileCoords = new Vector2I(4, 16),
            GrassSpawnChance = 0.35f,  // Used by floating islands for placing decos
            FlowerSpawnChance = 0.05f,  // Low - storm layer
            HangingDecoSpawnChance = 0.0f,  // Skip hanging decos - use floating islands instead
            HangingMinHeight = 0,
            HangingMaxHeight = 0,
            BackgroundModulate = new Color(0.6f, 0.65f, 0.8f, 1f),
            BackgroundSelfModulate = new Color(0.5f, 0.6f, 0.9f, 0.3f),
            FarParallaxTexturePath = "res://Assets/Blocks/Backgrounds/StaticPeaks/Background-parallaxStaticpeaks1.png",
            FarParallaxScrollScale = 0.7f,
            FarParallax2TexturePath = "res://Assets/Blocks/Backgrounds/StaticPeaks/Background-parallaxStaticpeaks2.png",
            FarParallax2ScrollScale = 0.4f,
            FarParallax3TexturePath = "res://Assets/Blocks/Backgrounds/StaticPeaks/Background-parallaxStaticpeaks3.png",
            FarParallax3RepeatTimes = 8,
            UseParallaxRain = true,
            RainDensity = 0.6f,
            RainSpeed = 1.2f,
            RainAngle = 0.15f,
            RainDropLength = 0.025f,
            RainDropThickness = 0.0012f,
            RainColor = new Color(0.7f, 0.8f, 0.9f, 0.35f),
            UseParallaxFog = true,
            ParallaxFogColor = new Color(0.6f, 0.75f, 0.9f, 0.25f),
            DisableProceduralBackground = true,
            CanvasModulateColor = new Color(0.4f, 0.45f, 0.55f, 1.0f),
            HealthMultiplier = 1.5f,  // Harder to break
            StructuresEnabled = true,
            StructureScenePaths = new[] { "res://Scenes/structure_1.tscn" },
            StructureCountMin = 30,
            StructureCountMax = 50,
            StructureMinDistance = 80,  // Larger platforms (~7,600 px each) = needs ~80 tiles spacing
            StructureMarginFromEdge = 50,
            StructureMinDepth = 100,
        });

        // Layer 3: Crystal Caverns (crystal)
        _layerConfigs.Add(new LayerConfig
        {
            Name = "Crystal Caverns",
            TerrainSourceId = 10,
            GenType = GenerationType.LowCeiling,
            CaveFrequency = 0.04f,
            CaveThreshold = 0.5f,  // Looser so more surface space connects (more open ceiling areas)
            SurfaceBaseY = 5f,
            SurfaceAmplitude = 4f,
            OreThreshold = 0.25f,
            LowCeilingStrataFrequency = 6f / 1000f,
            LowCeilingVerticalFrequency = 35f / 1000f,
            LowCeilingThreshold = 0.58f,
            LowCeilingMinHeight = 3,
            LowCeilingMaxHeight = 7,
            LowCeilingPillarChance = 0.015f,
            MainTexturePath = "res://Assets/Blocks/Rock_Bottom_Tiles-Deco-Foundry/Crystal_Tileset.png",
            OreTexturePath = "res://Assets/Blocks/Ores&bars/CrystalOre.png",
            OreGlowColor = new Color(0.8f, 0.5f, 1f, 1f),
            GrassTexturePath = "res://Assets/Blocks/Rock_Bottom_Tiles-Deco-Foundry/Crystal_Grass.png",
            DecoTexturePath = "res://Assets/Blocks/Rock_Bottom_Tiles-Deco-Foundry/Crystals_Deco.png",
            BackgroundTexturePath = "res://Assets/Blocks/Rock_Bottom_Tiles-Deco-Foundry/Crystal_Tileset.png",
            BackgroundTileCoords = new Vector2I(4, 4),
            GrassSpawnChance = 0.18f,
            FlowerSpawnChance = 0.0f,
            HangingDecoSpawnChance = 0.0f,
            HangingMinHeight = 0,
            HangingMaxHeight = 0,
            GroundDeco2x2SpawnChance = 0f,
            GrassVariants = new int[] { },
            FlowerVariants = new Vector2I[] { },
            HangingTypes = new HangingDecoDef[] { },
            GroundDeco2x2Types = new GroundDeco2x2Def[] { },
            CrystalGrassTypes = new CrystalDecoDef[]
            {
                // Blue Grass
                new CrystalDecoDef("BlueGrass1", 0, 0, 16, 32, 2.0f),
                new CrystalDecoDef("BlueGrass2", 16, 0, 32, 32, 1.5f),
                new CrystalDecoDef("BlueGrass3", 48, 0, 16, 32, 2.0f),
                new CrystalDecoDef("BlueGrass4", 64, 16, 16, 16, 3.0f),
                new CrystalDecoDef("BlueGrass5", 80, 16, 32, 16, 2.0f),
                // Teal Grass
                new CrystalDecoDef("TealGrass1", 0, 32, 16, 32, 2.0f),
                new CrystalDecoDef("TealGrass2", 16, 32, 32, 32, 1.5f),
                new CrystalDecoDef("TealGrass3", 48, 32, 16, 32, 2.0f),
                new CrystalDecoDef("TealGrass4", 64, 48, 16, 16, 3.0f),
                new CrystalDecoDef("TealGrass5", 80, 48, 32, 16, 2.0f),
                // Purple Grass
                new CrystalDecoDef("PurpleGrass1", 0, 64, 16, 32, 2.0f),
                new CrystalDecoDef("PurpleGrass2", 16, 64, 32, 32, 1.5f),
                new CrystalDecoDef("PurpleGrass3", 48, 64, 16, 32, 2.0f),
                new CrystalDecoDef("PurpleGrass4", 64, 80, 16, 16, 3.0f),
                new CrystalDecoDef("PurpleGrass5", 80, 80, 32, 16, 2.0f),
            },
            CrystalDecoSpawnChance = 0.18f,
            CrystalDecoAllowNonFloorSurfaces = true,  // Crystals everywhere like Cosmos
            CrystalDecoHueShift = true,  // Random hue variations (navy, turquoise, etc.)
            CrystalDecoTypes = new CrystalDecoDef[]
            {
                new CrystalDecoDef("CrystalLarge1", 0, 6, 22, 26, 2.0f),
                new CrystalDecoDef("CrystalLarge2", 22, 2, 30, 30, 2.0f),
                new CrystalDecoDef("CrystalLarge3", 52, 0, 32, 32, 2.0f),
                new CrystalDecoDef("CrystalMed1", 84, 8, 26, 24, 1.5f),
                new CrystalDecoDef("CrystalMed2", 110, 8, 26, 24, 1.5f),
                new CrystalDecoDef("CrystalMed3", 136, 8, 22, 24, 1.5f),
                new CrystalDecoDef("CrystalSmall1", 158, 16, 14, 16, 3.0f),
                new CrystalDecoDef("CrystalTiny1", 172, 24, 10, 8, 3.0f),
                new CrystalDecoDef("CrystalTiny2", 182, 18, 10, 14, 3.0f),
                new CrystalDecoDef("CrystalTiny3", 192, 22, 8, 10, 3.0f),
            },
            BackgroundModulate = new Color(0.45f, 0.45f, 0.55f, 1f),
            BackgroundSelfModulate = new Color(0.4f, 0.5f, 0.8f, 0.6f),
            FarParallaxTexturePath = "res://Assets/Blocks/Backgrounds/CrystalCaverns/Background-parallaxCrystal1.png",
            FarParallaxScrollScale = 0.7f,
            FarParallax2TexturePath = "res://Assets/Blocks/Backgrounds/CrystalCaverns/Background-parallaxCrystal2.png",
            FarParallax2ScrollScale = 0.4f,
            FarParallax3TexturePath = "res://Assets/Blocks/Backgrounds/CrystalCaverns/Background-parallaxCrystal3.png",
            FarParallax3RepeatTimes = 8,
            UseParallaxSparkles = true,
            ParallaxSparkleColor = new Color(0.85f, 0.75f, 1, 1),
            ParallaxSparklePixelSize = 1.0f,  // Extremely small & fast
            ParallaxSparkleDensity = 0.55f,
            ParallaxSparkleTwinkleSpeed = 1.6f,
            ParallaxSparkleCellSize = new Vector2(40, 40),  // Fine grid = many faint pixel sparkles throughout depth
            ParallaxSparkleColorWhite = new Color(1, 0.97f, 1, 1),
            ParallaxSparkleColorPurple = new Color(0.72f, 0.55f, 1, 1),
            ParallaxSparkleColorPink = new Color(1, 0.65f, 0.92f, 1),
            ParallaxSparkleWhiteWeight = 0.55f,
            ParallaxSparklePurpleWeight = 0.3f,
            ParallaxSparkleArmLengthMin = 1f,
            ParallaxSparkleArmLengthMax = 7f,
            UseParallaxFog = true,
            ParallaxFogColor = new Color(0.5f, 0.6f, 0.8f, 0.10f),
            ParallaxFogDensity = 2.0f,
            ParallaxFogMidColor = new Color(0.55f, 0.62f, 0.85f, 0.28f),
            ParallaxFogMidDensity = 2.2f,
            DisableProceduralBackground = true,
            CanvasModulateColor = new Color(0.42f, 0.42f, 0.62f, 1.0f),
            UseDecorationGlow = true,
            DecorationGlowColor = new Color(0.65f, 0.45f, 1f, 1f),
            DecorationGlowIntensity = 0.7f,
            DecorationGlowScale = 3.2f,
            UseSparkleParticles = true,
            TerrainShaderPath = "res://Assets/Shaders/mushroom_glow.gdshader",
            TerrainTintColor = new Color(1.2f, 0.9f, 1.6f, 1f),
            UsePulsingGlow = true,
            UseBackgroundGlow = true,
            BackgroundGlowColor = new Color(0.5f, 0.3f, 1f, 1f),
            BackgroundGlowIntensity = 0.35f,
            BackgroundGlowSpeed = 0.6f,
            HealthMultiplier = 2.0f,
            StructuresEnabled = true,
            StructureScenePaths = new[] { "res://Scenes/structure_1.tscn" },
            StructureCountMin = 80,
            StructureCountMax = 120,
            StructureMinDistance = 60,
            StructureMarginFromEdge = 40,
            StructureMinDepth = 50,
        });

        // Layer 4: Molten Core (molten layer)
        _layerConfigs.Add(new LayerConfig
        {
            Name = "Molten Core",
            TerrainSourceId = 11,
            GenType = GenerationType.LowCeiling,
            CaveFrequency = 0.04f,
            CaveThreshold = 0.50f,  // Looser = more surface connectivity, less terrain (more platforms, bridges)
            LavaEnabled = false,  // Lava removed from molten layer
            SurfaceBaseY = 5f,
            SurfaceAmplitude = 4f,
            OreThreshold = 0.35f,
            LowCeilingStrataFrequency = 6f / 1000f,
            LowCeilingVerticalFrequency = 35f / 1000f,
            LowCeilingThreshold = 0.58f,
            LowCeilingMinHeight = 3,
            LowCeilingMaxHeight = 7,
            LowCeilingPillarChance = 0.015f,
            CellularFrequency = 0.035f,
            CellularThreshold = 0.38f,
            CellularPerturbFrequency = 0.02f,
            CellularPerturbStrength = 0.3f,
            MainTexturePath = "res://Assets/Blocks/Rock_Bottom_Tiles-Deco-Foundry/Molten_Tileset.png",
            OreTexturePath = "res://Assets/Blocks/Ores&bars/molten_ore.png",
            OreGlowColor = new Color(1f, 0.5f, 0.2f, 1f),
            GrassTexturePath = "res://Assets/Blocks/Rock Bottom Tilesets/Grass.png",
            DecoTexturePath = "res://Assets/Blocks/Rock_Bottom_Drone,Molten_Deco/Molten_Deco.png",
            BackgroundTexturePath = "res://Assets/Blocks/Rock_Bottom_Tiles-Deco-Foundry/Molten_Tileset.png",
            BackgroundTileCoords = new Vector2I(4, 4),  // Obsidian from Molten_Tileset (foundry decoupled)
            GrassSpawnChance = 0f,  // No grass on molten
            FlowerSpawnChance = 0f,
            HangingDecoSpawnChance = 0f,  // Disable Basic_Hanging_Deco; use Molten_Deco only
            GroundDeco2x2SpawnChance = 0f,
            GroundDeco2x2Types = new GroundDeco2x2Def[] { },
            CrystalGrassTypes = new CrystalDecoDef[0],
            CrystalDecoSpawnChance = 0.22f,
            CrystalDecoAllowNonFloorSurfaces = false,
            CrystalDecoHueShift = false,
            CrystalDecoTypes = new CrystalDecoDef[]
            {
                new CrystalDecoDef("MoltenShardLarge1", 1, 8, 30, 40, 1.5f),
                new CrystalDecoDef("MoltenShardLarge2", 32, 14, 32, 34, 1.3f),
                new CrystalDecoDef("MoltenShardLarge3", 64, 6, 38, 42, 1.2f),
                new CrystalDecoDef("MoltenShardSmallTop", 112, 27, 16, 21, 2.0f),  // Green small (top)
                new CrystalDecoDef("MoltenShardOrange1", 0, 67, 16, 13, 3.0f),
                new CrystalDecoDef("MoltenShardOrange2", 18, 68, 12, 12, 3.0f),
                new CrystalDecoDef("MoltenShardOrange3", 34, 69, 13, 11, 2.6f),
                new CrystalDecoDef("MoltenShardOrange4", 50, 72, 11, 8, 2.4f),
                new CrystalDecoDef("MoltenShardOrange5", 68, 74, 9, 6, 2.0f),
                new CrystalDecoDef("MoltenShardOrange6", 84, 76, 7, 4, 1.8f),
                new CrystalDecoDef("MoltenShardGreen1", 0, 83, 16, 13, 2.6f),
                new CrystalDecoDef("MoltenShardGreen2", 18, 84, 12, 12, 2.6f),
                new CrystalDecoDef("MoltenShardGreen3", 34, 85, 13, 11, 2.3f),
                new CrystalDecoDef("MoltenShardGreen4", 50, 88, 11, 8, 2.1f),
                new CrystalDecoDef("MoltenShardGreen5", 68, 90, 9, 6, 1.8f),
                new CrystalDecoDef("MoltenShardGreen6", 84, 92, 7, 4, 1.6f),
            },
            MushroomDecoTexturePath = "res://Assets/Blocks/Rock_Bottom_Drone,Molten_Deco/Molten_Deco.png",
            MushroomDecoSpawnChance = 0f,
            MushroomDecoUseWind = false,
            MushroomDecoTypes = new MushroomDecoDef[0],
            UseDecorationGlow = true,
            DecorationGlowColor = new Color(1f, 0.38f, 0.12f, 1f),
            DecorationGlowIntensity = 0.45f,
            DecorationGlowScale = 2.4f,
            BackgroundModulate = new Color(0.55f, 0.35f, 0.25f, 1f),
            BackgroundSelfModulate = new Color(0.8f, 0.5f, 0.3f, 0.6f),
            UseEmberParticles = true,
            FarParallaxTexturePath = "res://Assets/Blocks/Backgrounds/Molten/Background-parallaxmolten1.png",
            FarParallaxScrollScale = 0.7f,
            FarParallaxModulate = new Color(1f, 0.8f, 0.62f, 1f),
            FarParallax2TexturePath = "res://Assets/Blocks/Backgrounds/Molten/Background-parallaxmolten2.png",
            FarParallax2ScrollScale = 0.4f,
            FarParallax2Modulate = new Color(0.95f, 0.58f, 0.36f, 1f),
            FarParallax3TexturePath = "res://Assets/Blocks/Backgrounds/Molten/Background-parallaxmolten3.png",
            FarParallax3RepeatTimes = 8,
            FarParallax3Modulate = new Color(0.78f, 0.34f, 0.22f, 1f),
            UseParallaxFog = true,
            ParallaxFogColor = new Color(0.8f, 0.4f, 0.2f, 0.15f),
            DisableProceduralBackground = true,
            CanvasModulateColor = new Color(0.4f, 0.25f, 0.2f, 1.0f),
            HealthMultiplier = 2.5f,
            StructuresEnabled = true,
            StructureScenePaths = new[] { "res://Scenes/structure_1.tscn" },
            StructureCountMin = 80,
            StructureCountMax = 120,
            StructureMinDistance = 60,
            StructureMarginFromEdge = 40,
            StructureMinDepth = 50,
        });

        // Layer 5: Wispy Waters - underwater themed
        _layerConfigs.Add(new LayerConfig
        {
            Name = "Wispy Waters",
            TerrainSourceId = 17,
            GenType = GenerationType.WarpedRidged,
            CaveFrequency = 0.04f,
            CaveThreshold = 0.5f,
            SurfaceBaseY = 5f,
            SurfaceAmplitude = 4f,
            OreThreshold = 0.28f,
            // Swimming chambers with a flat sandy floor: high-frequency ridge noise makes
            // diamond/lozenge pockets. WarpedRidged fills low freq at low depth (big chambers),
            // adds warp.
            WarpedRidgedFrequency = 0.025f,
            WarpedRidgedThreshold = 0.62f,
            WarpedRidgedWarpStrength = 10f,
            WarpedRidgedDepthScale = 0.004f,
            MainTexturePath = "res://Assets/Blocks/Rock_Bottom_Deco+/StoneSand_Tileset.png",
            OreTexturePath = "res://Assets/Blocks/Ores&bars/sea_ore.png",
            OreGlowColor = new Color(0.2f, 0.7f, 1f, 1f),
            GrassTexturePath = "res://Assets/Blocks/Rock_Bottom_Deco+/Kelp.png",
            DecoTexturePath = "res://Assets/Blocks/Rock_Bottom_Deco+/Corals.png",
            BackgroundTexturePath = "res://Assets/Blocks/Rock_Bottom_Deco+/StoneSand_Tileset.png",
            BackgroundTileCoords = new Vector2I(4, 4),
            GrassSpawnChance = 0.95f,
            FlowerSpawnChance = 0f,
            HangingDecoSpawnChance = 0f,
            GroundDeco2x2SpawnChance = 0f,
            GrassVariants = new int[0],
            FlowerVariants = new Vector2I[0],
            HangingTypes = new HangingDecoDef[0],
            GroundDeco2x2Types = new GroundDeco2x2Def[0],
            CrystalGrassTypes = new CrystalDecoDef[]
            {
                new CrystalDecoDef("KelpNarrow1", 0, 5, 16, 155, 0.7f),
                new CrystalDecoDef("KelpNarrow2", 16, 37, 16, 123, 1.0f),
                new CrystalDecoDef("KelpNarrow3", 32, 69, 16, 91, 1.2f),
                new CrystalDecoDef("KelpNarrow4", 48, 101, 16, 59, 1.5f),
                new CrystalDecoDef("KelpWide1", 64, 5, 32, 155, 0.5f),
                new CrystalDecoDef("KelpWide2", 96, 37, 32, 123, 0.8f),
                new CrystalDecoDef("KelpWide3", 128, 69, 32, 91, 1.0f),
                new CrystalDecoDef("KelpWide4", 160, 101, 32, 59, 1.3f),
            },
            CrystalGrassUseWindShader = true,
            CrystalGrassHueShift = false,
            CrystalDecoSpawnChance = 0.65f,  // Coral on ground
            CrystalDecoAllowNonFloorSurfaces = false,
            CrystalDecoHueShift = false,
            CrystalDecoTypes = new CrystalDecoDef[]
            {
                new CrystalDecoDef("CoralTopLarge1", 0, 0, 64, 48, 1.0f),
                new CrystalDecoDef("CoralTopSmall1", 64, 0, 48, 48, 1.3f),
                new CrystalDecoDef("CoralTopLarge2", 112, 0, 64, 48, 1.0f),
                new CrystalDecoDef("CoralTopSmall2", 176, 0, 48, 48, 1.3f),
                new CrystalDecoDef("CoralTopLarge3", 224, 0, 64, 48, 1.0f),
                new CrystalDecoDef("CoralTopSmall3", 288, 0, 48, 48, 1.3f),
                new CrystalDecoDef("CoralTopLarge4", 336, 0, 64, 48, 1.0f),
                new CrystalDecoDef("CoralTopSmall4", 400, 0, 48, 48, 1.3f),
                new CrystalDecoDef("CoralBotLarge1", 0, 48, 64, 48, 1.0f),
                new CrystalDecoDef("CoralBotSmall1", 64, 48, 48, 48, 1.3f),
                new CrystalDecoDef("CoralBotLarge2", 112, 48, 64, 48, 1.0f),
                new CrystalDecoDef("CoralBotSmall2", 176, 48, 48, 48, 1.3f),
                new CrystalDecoDef("CoralBotLarge3", 224, 48, 64, 48, 1.0f),
                new CrystalDecoDef("CoralBotSmall3", 288, 48, 48, 48, 1.3f),
            },
            BackgroundModulate = new Color(0.72f, 0.86f, 1f, 1f),
            BackgroundSelfModulate = new Color(0.82f, 0.94f, 1f, 0.82f),
            FarParallaxTexturePath = "res://Assets/Blocks/Backgrounds/WispyWaters/Background-parallax_WispyWaters.png",
            FarParallaxScrollScale = 0.7f,
            FarParallax2TexturePath = "res://Assets/Blocks/Backgrounds/WispyWaters/Background-parallax_WispyWaters2.png",
            FarParallax2ScrollScale = 0.4f,
            FarParallax3TexturePath = "res://Assets/Blocks/Backgrounds/WispyWaters/Background-parallax_WispyWaters3.png",
            FarParallax3RepeatTimes = 8,
            UseParallaxFog = true,
            ParallaxFogColor = new Color(0.8f, 0.94f, 1f, 0.10f),
            DisableProceduralBackground = true,
            CanvasModulateColor = new Color(0.78f, 0.92f, 1f, 1f),
            // Underwater water-surface overlay.
            UseWaterOverlay = true,
            WaterSurfaceOffsetTiles = -10.0f,
            WaterSurfaceColor = new Color(0.18f, 0.42f, 0.72f, 0.28f),
            WaterDeepColor = new Color(0.06f, 0.14f, 0.35f, 0.58f),
            WaterFoamColor = new Color(0.7f, 0.85f, 0.95f, 0.55f),
            WaterDepthFadeDistance = 700.0f,
            HealthMultiplier = 3.0f,
            StructuresEnabled = true,
            StructureScenePaths = new[] { "res://Scenes/structure_1.tscn" },
            StructureCountMin = 80,
            StructureCountMax = 120,
            StructureMinDistance = 60,
            StructureMarginFromEdge = 40,
            StructureMinDepth = 50,
        });

        // Layer 6: Void Caverns (void/obsidian)
        _layerConfigs.Add(new LayerConfig
        {
            Name = "Void Caverns",
            TerrainSourceId = 21,
            GenType = GenerationType.LowCeiling,
            CaveFrequency = 0.032f,
            CaveThreshold = 0.54f,
            SurfaceBaseY = 5f,
            SurfaceAmplitude = 4f,
            OreThreshold = 0.31f,
            LowCeilingStrataFrequency = 0.01f,
            LowCeilingVerticalFrequency = 0.052f,
            LowCeilingThreshold = 0.45f,
            LowCeilingMinHeight = 4,
            LowCeilingMaxHeight = 10,
            LowCeilingPillarChance = 0.014f,
            MainTexturePath = "res://Assets/Blocks/Rock_Bottom_Void_Cosmos/Void_Tileset.png",
            OreTexturePath = "res://Assets/Blocks/Ores&bars/void_ore.png",
            OreGlowColor = new Color(0.82f, 0.62f, 1f, 1f),
            GrassTexturePath = "res://Assets/Blocks/Rock_Bottom_Void_Cosmos/Void_Grass_Plants.png",
            DecoTexturePath = "res://Assets/Blocks/Rock Bottom Tilesets/Deco.png",
            BackgroundTexturePath = "res://Assets/Blocks/Rock_Bottom_Void_Cosmos/Void_Tileset.png",
            BackgroundTileCoords = new Vector2I(4, 4),
            GrassSpawnChance = 0.22f,
            FlowerSpawnChance = 0f,
            HangingDecoSpawnChance = 0f,
            GroundDeco2x2SpawnChance = 0f,
            HangingMinHeight = 0,
            HangingMaxHeight = 0,
            GrassVariants = new int[0],
            FlowerVariants = new Vector2I[0],
            HangingTypes = new HangingDecoDef[0],
            GroundDeco2x2Types = new GroundDeco2x2Def[0],
            CrystalGrassTypes = new[]
            {
                // Void Grass: from Void_Grass_Plants.png
                new CrystalDecoDef("VoidGrass1", 2, 17, 12, 15, 3.0f),
                new CrystalDecoDef("VoidGrass2", 16, 9, 16, 23, 2.5f),
                new CrystalDecoDef("VoidGrass3", 32, 9, 16, 23, 2.5f),
                new CrystalDecoDef("VoidGrass4", 48, 16, 16, 16, 3.0f),
                // Void Bulbs
                new CrystalDecoDef("VoidBulb1", 1, 37, 14, 27, 1.2f),
                new CrystalDecoDef("VoidBulb2", 16, 37, 16, 27, 1.2f),
                new CrystalDecoDef("VoidBulbBig", 32, 37, 30, 27, 0.8f),
            },
            CrystalGrassUseWindShader = true,
            CrystalGrassHueShift = false,
            UseDecorationGlow = true,
            DecorationGlowColor = new Color(0.62f, 0.3f, 1f, 1f),  // Purple glow for void grass/plants
            DecorationGlowIntensity = 0.5f,
            DecorationGlowScale = 2.8f,
            GlowIgnoresCanvasModulate = true,  // Void terrain glows even in darkness
            UseOreGlow = true,  // Purple glow behind void ore (each ore tile)
            OreGlowStrength = 0.18f,
            UseFloatingParticles = true,
            FloatingParticleColor = new Color(0.88f, 0.62f, 0.92f, 0.55f),  // Purple particles
            BackgroundModulate = new Color(0.23f, 0.16f, 0.34f, 1f),
            BackgroundSelfModulate = new Color(0.42f, 0.24f, 0.62f, 0.62f),
            FarParallaxTexturePath = "res://Assets/Blocks/Backgrounds/VoidCaverns/Background-parallax_VoidCaverns.png",
            FarParallaxScrollScale = 0.7f,
            FarParallax2TexturePath = "res://Assets/Blocks/Backgrounds/VoidCaverns/Background-parallax_VoidCaverns2.png",
            FarParallax2ScrollScale = 0.4f,
            FarParallax3TexturePath = "res://Assets/Blocks/Backgrounds/VoidCaverns/Background-parallax_VoidCaverns3.png",
            FarParallax3RepeatTimes = 8,
            UseParallaxFog = true,
            ParallaxFogColor = new Color(0.62f, 0.28f, 0.9f, 0.19f),
            DisableProceduralBackground = true,
            TerrainShaderPath = "res://Assets/Shaders/mushroom_glow.gdshader",
            TerrainTintColor = new Color(1.05f, 0.82f, 1.32f, 1f),  // Darker purple instead of white
            UsePulsingGlow = true,
            UseBackgroundGlow = true,
            BackgroundGlowColor = new Color(0.45f, 0.16f, 0.86f, 1f),
            BackgroundGlowIntensity = 0.22f,
            BackgroundGlowSpeed = 0.35f,
            CanvasModulateColor = new Color(0.2f, 0.14f, 0.3f, 1f),  // Darker void lighting
            HealthMultiplier = 3.5f,
            StructuresEnabled = true,
            StructureScenePaths = new[] { "res://Scenes/structure_1.tscn" },
            StructureCountMin = 55,
            StructureCountMax = 85,
            StructureMinDistance = 80,
            StructureMarginFromEdge = 40,
            StructureMinDepth = 70,
        });

        // Layer 7: Core of the World (cosmos + monoliths)
        _layerConfigs.Add(new LayerConfig
        {
            Name = "Core of the World",
            TerrainSourceId = 22,
            GenType = GenerationType.LowCeiling,
            CaveFrequency = 0.026f,
            CaveThreshold = 0.46f,
            SurfaceBaseY = 5f,
            SurfaceAmplitude = 4f,
            OreThreshold = 0.27f,
            LowCeilingStrataFrequency = 8f / 1000f,
            LowCeilingVerticalFrequency = 42f / 1000f,
            LowCeilingThreshold = 0.35f,  // Much shallower big voids (look / usability)
            LowCeilingMinHeight = 7,
            LowCeilingMaxHeight = 14,
            LowCeilingPillarChance = 0.008f,
            MainTexturePath = "res://Assets/Blocks/Rock_Bottom_Void_Cosmos/Cosmos_Tileset.png",
            OreTexturePath = "res://Assets/Blocks/Ores&bars/cosmic_ore.png",
            OreGlowColor = new Color(0.9f, 0.9f, 0.9f, 1f),
            GrassTexturePath = "res://Assets/Blocks/Rock Bottom Tilesets/Grass.png",
            DecoTexturePath = "res://Assets/Blocks/Rock_Bottom_Void_Cosmos/Star_Monoliths.png",
            BackgroundTexturePath = "res://Assets/Blocks/Rock_Bottom_Void_Cosmos/Cosmos_Tileset.png",
            BackgroundTileCoords = new Vector2I(4, 4),
            GrassSpawnChance = 0f,
            FlowerSpawnChance = 0f,
            HangingDecoSpawnChance = 0f,
            GroundDeco2x2SpawnChance = 0f,
            HangingMinHeight = 0,
            HangingMaxHeight = 0,
            GrassVariants = new int[0],
            FlowerVariants = new Vector2I[0],
            HangingTypes = new HangingDecoDef[0],
            GroundDeco2x2Types = new GroundDeco2x2Def[0],
            CrystalGrassTypes = new CrystalDecoDef[0],
            CrystalDecoSpawnChance = 0.10f,
            CrystalDecoAllowNonFloorSurfaces = false,
            CrystalDecoHueShift = false,
            CrystalDecoTypes = new[]
            {
                new CrystalDecoDef("MonolithSmall", 65, 57, 15, 39, 2.5f),
                new CrystalDecoDef("MonolithMedium", 2, 48, 28, 48, 1.5f),
                new CrystalDecoDef("MonolithTall", 32, 1, 32, 95, 0.8f),
            },
            UseDecorationGlow = true,
            DecorationGlowColor = new Color(0.7f, 0.8f, 1f, 1f),
            DecorationGlowIntensity = 0.4f,
            DecorationGlowScale = 2.6f,
            BackgroundModulate = new Color(0.16f, 0.16f, 0.3f, 1f),
            BackgroundSelfModulate = new Color(0.3f, 0.34f, 0.6f, 0.62f),
            FarParallaxTexturePath = "",  // Cosmos uses ParallaxSparkles instead
            FarParallax2TexturePath = "",
            FarParallax3TexturePath = "",
            UseParallaxFog = false,
            UseParallaxSparkles = true,
            ParallaxSparklePixelSize = 1.0f,
            ParallaxSparkleDensity = 0.5f,
            ParallaxSparkleTwinkleSpeed = 1.5f,
            ParallaxSparkleCellSize = new Vector2(46, 46),
            ParallaxSparkleColorWhite = new Color(1, 1, 1, 1),
            ParallaxSparkleColorPurple = new Color(0.45f, 0.66f, 1, 1),
            ParallaxSparkleColorPink = new Color(0.8f, 0.55f, 1, 1),
            ParallaxSparkleWhiteWeight = 0.62f,
            ParallaxSparklePurpleWeight = 0.26f,
            ParallaxSparkleArmLengthMin = 1f,
            ParallaxSparkleArmLengthMax = 6f,
            DisableProceduralBackground = true,
            ShadedBackgroundBehindParallax = true,  // Shade background with terrain shader so mid-ground is visible
            TerrainShaderPath = "res://Shaders/cosmos_terrain.gdshader",
            TerrainTintColor = new Color(1f, 1f, 1f, 1f),
            ShadeBackgroundWithTerrainShader = true,
            UseTerrainEdgeOutline = true,  // Outline shader gives "one isolated terrain" look instead of stroke around everything
            UsePulsingGlow = false,  // outline shader on terrain only
            UseBackgroundGlow = false,
            BackgroundGlowColor = new Color(0.4f, 0.55f, 1f, 1f),
            BackgroundGlowIntensity = 0.32f,
            BackgroundGlowSpeed = 0.45f,
            CanvasModulateColor = new Color(0.3f, 0.32f, 0.5f, 1f),
            UseOreOutline = true,
            OreOutlineColor = new Color(1f, 1f, 1f, 1f),
            GlowIgnoresCanvasModulate = true,  // All glow (void, cosmos, ore) stays visible
            HealthMultiplier = 4.0f,
            StructuresEnabled = true,
            StructureScenePaths = new[] { "res://Scenes/structure_1.tscn" },
            StructureCountMin = 35,
            StructureCountMax = 60,
            StructureMinDistance = 110,
            StructureMarginFromEdge = 40,
            StructureMinDepth = 90,
        });

        // Set initial values from config
        if (_layerConfigs.Count > CurrentLayerIndex)
        {
            // The guard above lets this block run only when CurrentLayerIndex is below Count,
            // which is 8 at this point, so an index of 0 to 7 passes. An index of 8 or more skips
            // all six assignments, and the fields keep whatever values they held before the call.
            // Reading CurrentLayer once into a local means every copied value comes from the same
            // LayerConfig object, even though the property is read only once here.
            var config = CurrentLayer;
            // The layers give 0.04 here for indexes 0, 2, 3, 4 and 5, 0.05 for layer 1, 0.032 for
            // layer 6 and 0.026 for layer 7. For example, with CurrentLayerIndex at 6 (Void
            // Caverns), the manager's CaveFrequency becomes 0.032, replacing whatever it held
            // before. This assignment always overwrites the field while the guard passes, so any
            // earlier value of CaveFrequency has no effect once this method has run for a valid
            // index.
            CaveFrequency = config.CaveFrequency;
            // The layers give 0.55 for layer 0, 0.50 for layers 1 through 5, 0.54 for layer 6 and
            // 0.46 for layer 7. For example, with CurrentLayerIndex at 0, this field becomes 0.55.
            // With the index at 7, it becomes 0.46, the lowest of the eight. Because the value is
            // copied rather than shared, later changes to the manager's CaveThreshold do not alter
            // the stored LayerConfig, which still holds its own literal.
            CaveThreshold = config.CaveThreshold;
            // Layer 0 sets 5, layer 1 sets 10, layer 2 (Storm Peaks) sets 50, and layers 3 through
            // 7 all set 5. Selecting Storm Peaks therefore moves this base value from 5 to 50.
            // Storm Peaks also sets SpawnY to 0, but that field is not among the values copied
            // here and stays only on its LayerConfig. The copy happens only inside the guard, so
            // an out-of-range index leaves SurfaceBaseY at its earlier value.
            SurfaceBaseY = config.SurfaceBaseY;
            // The amplitudes are 8 for layer 0, 12 for layer 1, 10 for layer 2 and 4 for layers 3
            // to 7. With CurrentLayerIndex at 1 (Spore-Light Caverns), the field becomes 12, the
            // largest in the table. Together with SurfaceBaseY just above, this changes the
            // manager's surface parameters in one step, since both come from the same config
            // object read into the local.
            SurfaceAmplitude = config.SurfaceAmplitude;
            // The per-layer values are 0.45, 0.4, 0.4, 0.25, 0.35, 0.28, 0.31 and 0.27 for layers
            // 0 through 7. For example, Crystal Caverns at index 3 puts 0.25 here, and Molten Core
            // at index 4 puts 0.35. Only the threshold is copied. The ore texture, glow color,
            // outline and secondary gold settings stay on the LayerConfig and are not applied by
            // this method.
            OreThreshold = config.OreThreshold;
            // This is the last of the six copies. For example, index 5 (Wispy Waters) sets the
            // field to 17, and index 2 (Storm Peaks) sets it to 3. Storm Peaks' CloudSourceId of
            // 13 is not copied. Everything else a layer defines stays on its LayerConfig and is
            // not applied here: texture paths, decoration tables, parallax, fog, rain, sparkles,
            // particles, lighting colors, shaders, HealthMultiplier and structure settings.
            _currentTerrainSourceId = config.TerrainSourceId;
        }

        // Count is 8 every time this line runs, because the list was cleared and then given
        // exactly eight Add calls above. The message reads "[TerrainManager] Initialized 8 layer
        // configs".
        GD.Print($"[TerrainManager] Initialized {_layerConfigs.Count} layer configs");
        // This line sits outside the guard, so it runs whether or not the six values were copied.
        // It prints the raw CurrentLayerIndex next to the Name read from CurrentLayer. For
        // example, if CurrentLayerIndex is 3 and CurrentLayer returns the fourth entry added
        // above, this logs "Current layer: 3 - Crystal Caverns".
        GD.Print($"[TerrainManager] Current layer: {CurrentLayerIndex} - {CurrentLayer.Name}");
        // This logs the manager's field rather than re-reading the config, so it shows the source
        // id actually held after the method. When the guard passed, that is the copied id, for
        // example 22 for Core of the World at index 7. When the guard was skipped, it is whatever
        // value the field held before the call.
        GD.Print($"[TerrainManager] Using terrain source ID: {_currentTerrainSourceId}");
    }
}
