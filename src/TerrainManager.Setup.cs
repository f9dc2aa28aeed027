using Godot;
using System;
using System.Linq;

namespace MiningGame
{
    /// <summary>
    /// Manages procedural terrain generation, tile storage, and rendering.
    /// Uses TileMapLayers for rendering the cave world.
    ///
    /// Features: 47-tile blob autotile, parallax backgrounds, lava effects,
    /// and multi-layer depth progression.
    /// </summary>
    public partial class TerrainManager : Node2D
    {
        /// <summary>
        /// Get config for a specific layer index.
        /// </summary>
        public LayerConfig GetLayerConfig(int index)
        {
            // Any out-of-range index, negative or too large, silently falls back to the first
            // layer config, so this throws only when the config list is empty.
            if (index >= 0 && index < _layerConfigs.Count)
                return _layerConfigs[index];
            return _layerConfigs[0];
        }

        /// <summary>
        /// Switch to a different layer configuration.
        /// Updates terrain parameters from the layer config.
        /// </summary>
        public void SetLayer(int layerIndex)
        {
            // Unlike GetLayerConfig, an invalid index here is rejected and logged, and every
            // parameter keeps its previous value.
            if (layerIndex < 0 || layerIndex >= _layerConfigs.Count)
            {
                GD.PrintErr($"[TerrainManager] Invalid layer index: {layerIndex}");
                return;
            }

            CurrentLayerIndex = layerIndex;
            var layer = CurrentLayer;

            // Update terrain parameters from layer config
            CaveFrequency = layer.CaveFrequency;
            // These only change the stored parameters. Noise generators and the cached per-column
            // surface heights are built in SetupNoise, so they keep the old values until
            // SetupNoise runs again.
            CaveThreshold = layer.CaveThreshold;
            SurfaceBaseY = layer.SurfaceBaseY;
            SurfaceAmplitude = layer.SurfaceAmplitude;
            OreThreshold = layer.OreThreshold;

            // Update terrain source ID for this layer's tiles
            _currentTerrainSourceId = layer.TerrainSourceId;

            GD.Print($"[TerrainManager] Switched to layer {layerIndex}: {layer.Name} (source: {_currentTerrainSourceId})");
        }

        /// <summary>
        /// Update background colors for layer and biome transitions.
        /// Combines layer base color with biome tint.
        /// </summary>
        public void SetBackgroundModulate(Color modulate)
        {
            // Each parallax depth gets the layer color times the tint, darkened by a fixed factor.
            // Near is 1.0, mid 0.85, very far 0.7, tileable 0.6 and deepest tileable 0.5. For
            // example, layer red 0.8 with tint red 0.5 gives near 0.4 and deepest 0.2.
            var layerColor = CurrentLayer.BackgroundModulate;

            // Near layer - brightest
            if (_parallax1 != null)
            {
                // Alpha is forced to 1 on every depth, so any alpha in the layer color or the tint
                // is dropped.
                var near = new Color(layerColor.R * modulate.R, layerColor.G * modulate.G, layerColor.B * modulate.B, 1.0f);
                // Near and mid apply the tint to every CanvasItem child. The farther depths tint
                // only their single background node.
                foreach (var child in _parallax1.GetChildren())
                    if (child is CanvasItem ci) ci.Modulate = near;
            }

            // Mid layer
            if (_parallax2 != null)
            {
                var mid = new Color(layerColor.R * modulate.R * 0.85f, layerColor.G * modulate.G * 0.85f, layerColor.B * modulate.B * 0.85f, 1.0f);
                foreach (var child in _parallax2.GetChildren())
                    if (child is CanvasItem ci) ci.Modulate = mid;
            }

            // Far layer
            if (_parallaxVeryFar != null && _veryFarBackground != null)
            {
                var far = new Color(layerColor.R * modulate.R * 0.7f, layerColor.G * modulate.G * 0.7f, layerColor.B * modulate.B * 0.7f, 1.0f);
                _veryFarBackground.Modulate = far;
            }

            // Deep tileable layer
            if (_parallaxFarTileable != null && _farTileableBackground != null)
            {
                var deep = new Color(layerColor.R * modulate.R * 0.6f, layerColor.G * modulate.G * 0.6f, layerColor.B * modulate.B * 0.6f, 1.0f);
                _farTileableBackground.Modulate = deep;
            }

            // Deepest tileable layer
            if (_parallaxFarTileable2 != null && _farTileableBackground2 != null)
            {
                var deepest = new Color(layerColor.R * modulate.R * 0.5f, layerColor.G * modulate.G * 0.5f, layerColor.B * modulate.B * 0.5f, 1.0f);
                _farTileableBackground2.Modulate = deepest;
            }
        }

        /// <summary>
        /// Initialize the 47-tile blob lookup table.
        /// Maps every 8-bit neighbor mask to its atlas coordinates.
        /// Run once at startup.
        /// </summary>
        private static void InitializeBlobTileMap()
        {
            // The lookup tables are static and filled once for all instances. Later calls return
            // early and never rebuild them.
            if (_blobMapInitialized)
                return;

            // Build the explicit blob map: specific masks -> atlas coords
            BlobTileMap[4] = new Vector2I(0, 0);
            BlobTileMap[6] = new Vector2I(1, 0);
            BlobTileMap[14] = new Vector2I(2, 0);
            BlobTileMap[12] = new Vector2I(3, 0);
            BlobTileMap[47] = new Vector2I(4, 0);
            BlobTileMap[78] = new Vector2I(5, 0);
            BlobTileMap[142] = new Vector2I(6, 0);
            BlobTileMap[31] = new Vector2I(7, 0);
            BlobTileMap[70] = new Vector2I(8, 0);
            BlobTileMap[207] = new Vector2I(9, 0);
            BlobTileMap[206] = new Vector2I(10, 0);
            BlobTileMap[140] = new Vector2I(11, 0);

            BlobTileMap[5] = new Vector2I(0, 1);
            BlobTileMap[7] = new Vector2I(1, 1);
            BlobTileMap[15] = new Vector2I(2, 1);
            BlobTileMap[13] = new Vector2I(3, 1);
            BlobTileMap[71] = new Vector2I(4, 1);
            BlobTileMap[223] = new Vector2I(5, 1);
            BlobTileMap[239] = new Vector2I(6, 1);
            // 255 means all edges and all corners are solid. Its atlas cell (9, 2) is also the
            // fallback for masks with no mapping.
            BlobTileMap[255] = new Vector2I(9, 2); // Fully surrounded
            BlobTileMap[141] = new Vector2I(7, 1);
            BlobTileMap[87] = new Vector2I(8, 1);
            BlobTileMap[159] = new Vector2I(9, 1);
            BlobTileMap[175] = new Vector2I(11, 1);

            BlobTileMap[1] = new Vector2I(0, 2);
            BlobTileMap[3] = new Vector2I(1, 2);
            BlobTileMap[11] = new Vector2I(2, 2);
            BlobTileMap[9] = new Vector2I(3, 2);
            BlobTileMap[23] = new Vector2I(4, 2);
            BlobTileMap[127] = new Vector2I(5, 2);
            BlobTileMap[191] = new Vector2I(6, 2);
            BlobTileMap[45] = new Vector2I(7, 2);
            BlobTileMap[95] = new Vector2I(8, 2);
            BlobTileMap[111] = new Vector2I(10, 2);
            BlobTileMap[173] = new Vector2I(11, 2);

            BlobTileMap[0] = new Vector2I(0, 3);  // Isolated
            BlobTileMap[2] = new Vector2I(1, 3);
            BlobTileMap[10] = new Vector2I(2, 3);
            BlobTileMap[8] = new Vector2I(3, 3);
            BlobTileMap[143] = new Vector2I(4, 3);
            BlobTileMap[27] = new Vector2I(5, 3);
            BlobTileMap[43] = new Vector2I(6, 3);
            BlobTileMap[79] = new Vector2I(7, 3);
            BlobTileMap[19] = new Vector2I(8, 3);
            BlobTileMap[59] = new Vector2I(9, 3);
            BlobTileMap[63] = new Vector2I(10, 3);
            BlobTileMap[41] = new Vector2I(11, 3);

            // Build the complete 256-entry lookup table
            for (int mask = 0; mask < 256; mask++)
            {
                // Every mask from 0 to 255 gets an entry, so BlobLookup[mask] never misses for any
                // mask GetNeighborMask can produce.
                if (BlobTileMap.TryGetValue(mask, out var coords))
                {
                    BlobLookup[mask] = coords;
                }
                else
                {
                    // For unmapped masks, try to derive from the 4-bit core mask
                    int coreMask = mask & 0b00001111;
                    if (BlobTileMap.TryGetValue(coreMask, out coords))
                        BlobLookup[mask] = coords;
                    else
                        BlobLookup[mask] = new Vector2I(9, 2); // Fallback to fully surrounded tile
                }
            }

            // Set only after the whole table is filled. That order matters because the
            // early-return check at the top relies on it.
            _blobMapInitialized = true;
            GD.Print($"[TerrainManager] 47-tile blob map initialized ({BlobTileMap.Count} entries)");
        }

        /// <summary>
        /// Calculate the 8-neighbor bitmask for a tile position.
        /// Bits 0-3: top, right, bottom, left. Bits 4-7: top-right, top-left,
        /// bottom-right, bottom-left corners (only set when both adjacent edges are solid).
        /// Out of bounds = not solid.
        /// </summary>
        private int GetNeighborMask(Vector2I worldPos)
        {
            // Callers pass world tile coordinates. Adding WorldOffsetX turns them into array
            // indices, while Y is used as-is.
            int tx = worldPos.X + WorldOffsetX;
            int ty = worldPos.Y;

            // Check 4 cardinal neighbors
            bool top = IsSolidTex(tx, ty - 1);
            bool right = IsSolidTex(tx + 1, ty);
            bool bottom = IsSolidTex(tx, ty + 1);
            bool left = IsSolidTex(tx - 1, ty);

            // Check 4 diagonal neighbors
            bool topRight = IsSolidTex(tx + 1, ty - 1);
            bool topLeft = IsSolidTex(tx - 1, ty - 1);
            bool bottomRight = IsSolidTex(tx + 1, ty + 1);
            bool bottomLeft = IsSolidTex(tx - 1, ty + 1);

            // Build 8-bit mask
            int mask = 0;
            // Edge bits are 1 = top, 2 = right, 4 = bottom, 8 = left. Corner bits are 16 =
            // top-right, 32 = top-left, 64 = bottom-right, 128 = bottom-left.
            if (top)    mask |= 1;
            if (right)  mask |= 2;
            if (bottom) mask |= 4;
            if (left)   mask |= 8;
            // A diagonal counts only when both edges next to it are also solid. This keeps
            // corner-only variants out of the mask. For example, a solid top-right cell with an
            // open top still gives mask 2 when only the right is solid.
            if (topRight   && top    && right) mask |= 16;
            if (topLeft    && top    && left)  mask |= 32;
            if (bottomRight && bottom && right)  mask |= 64;
            if (bottomLeft  && bottom && left)   mask |= 128;

            return mask;
        }

        /// <summary>
        /// Calculate neighbor bitmask ONLY counting neighbors of the SAME tile type.
        /// This prevents edge artifacts when different tile types meet.
        /// </summary>
        private int GetNeighborMaskForType(Vector2I worldPos, byte tileType)
        {
            int tx = worldPos.X + WorldOffsetX;
            int ty = worldPos.Y;

            // Check 4 cardinal neighbors (only same type)
            bool top = IsTileTypeTex(tx, ty - 1, tileType);
            bool right = IsTileTypeTex(tx + 1, ty, tileType);
            bool bottom = IsTileTypeTex(tx, ty + 1, tileType);
            bool left = IsTileTypeTex(tx - 1, ty, tileType);

            // Check 4 diagonal neighbors (only same type)
            bool topRight = IsTileTypeTex(tx + 1, ty - 1, tileType);
            bool topLeft = IsTileTypeTex(tx - 1, ty - 1, tileType);
            bool bottomRight = IsTileTypeTex(tx + 1, ty + 1, tileType);
            bool bottomLeft = IsTileTypeTex(tx - 1, ty + 1, tileType);

            // Build 8-bit mask
            int mask = 0;
            // The bit layout matches GetNeighborMask, so both results can index the same
            // BlobLookup.
            if (top)    mask |= 1;
            if (right)  mask |= 2;
            if (bottom) mask |= 4;
            if (left)   mask |= 8;
            if (topRight   && top    && right) mask |= 16;
            if (topLeft    && top    && left)  mask |= 32;
            if (bottomRight && bottom && right)  mask |= 64;
            if (bottomLeft  && bottom && left)   mask |= 128;

            return mask;
        }

        /// <summary>
        /// Get atlas coordinates for auto-tile using the 47-tile blob layout.
        /// matchType: if set, only counts neighbors of the same tile type (prevents edge artifacts
        /// when different tile types meet).
        /// </summary>
        private Vector2I GetAutoTileAtlasCoords(Vector2I worldPos, byte? matchType = null)
        {
            // Calculate neighbor mask and look up the atlas coords
            int mask = matchType.HasValue
                ? GetNeighborMaskForType(worldPos, matchType.Value)
                : GetNeighborMask(worldPos);
            // The mask is always in the range 0 to 255 by construction, so this index stays within
            // BlobLookup.
            return BlobLookup[mask];
        }

        /// <summary>
        /// Check if tile at texture coordinates is solid (for blob bitmask calculation).
        /// Treats out-of-bounds as not solid.
        /// </summary>
        private bool IsSolidTex(int tx, int ty)
        {
            if (tx < 0 || tx >= WorldWidth || ty < 0 || ty >= WorldHeight)
                return false;

            // Empty and cloud tiles both count as empty for shape selection. Every other type joins
            // the same blob.
            byte type = _tiles[tx, ty];
            return type != EMPTY && type != CLOUD;
        }

        /// <summary>
        /// Check if tile at texture coordinates is the same type (for type-aware blob).
        /// Out-of-bounds only matches tile type 0.
        /// </summary>
        private bool IsTileTypeTex(int tx, int ty, byte tileType)
        {
            // Off-map cells match only type 0. Type-0 tiles blend into the border, while every
            // other type shows an edge there.
            if (tx < 0 || tx >= WorldWidth || ty < 0 || ty >= WorldHeight)
                return tileType == EMPTY;

            return _tiles[tx, ty] == tileType;
        }

        /// <summary>
        /// Initialize the tile storage arrays.
        /// </summary>
        private void InitializeArrays()
        {
            // All per-tile arrays share the dimensions WorldWidth by WorldHeight. They are indexed
            // by texture coordinates, where x already includes WorldOffsetX.
            _tiles = new byte[WorldWidth, WorldHeight];
            _health = new int[WorldWidth, WorldHeight];
            _hasGold = new bool[WorldWidth, WorldHeight];
            _hasSecondaryGold = new bool[WorldWidth, WorldHeight];
            _hasGem = new bool[WorldWidth, WorldHeight];
            _crystalHits = new int[WorldWidth, WorldHeight];
        }

        /// <summary>
        /// Set up the noise generators with current parameters.
        /// </summary>
        private void SetupNoise()
        {
            // Generate a random seed if not set
            if (NoiseSeed == 0)
            {
                // Zero means "pick one". The result is a value from 0 up to 100000. The cast to
                // int below truncates it, so seeds that differ only in their fraction give the
                // same noise.
                NoiseSeed = GD.Randf() * 100000;
            }

            // Cave noise for tunnel generation
            _caveNoise = new FastNoiseLite
            {
                NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin,
                Seed = (int)NoiseSeed,
                Frequency = CaveFrequency,
                FractalType = FastNoiseLite.FractalTypeEnum.Fbm,
                FractalOctaves = 4,
                FractalLacunarity = 2.0f,
                FractalGain = 0.5f
            };

            // Surface noise for terrain height variation
            _surfaceNoise = new FastNoiseLite
            {
                NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin,
                Seed = (int)NoiseSeed,
                Frequency = 0.02f,
                FractalType = FastNoiseLite.FractalTypeEnum.Fbm,
                FractalOctaves = 6,
                FractalLacunarity = 2.0f,
                FractalGain = 0.5f
            };

            // Precompute surface height for all columns
            _surfaceHeightByColumn = new float[WorldWidth];
            // Surface height is cached per array column but sampled at the world X, so the shape
            // is the same whatever offset is used. For example, noise 0.5 with base 100 and
            // amplitude 20 gives height 110.
            for (int x = 0; x < WorldWidth; x++)
            {
                int worldX = x - WorldOffsetX;
                float noiseVal = _surfaceNoise.GetNoise1D(worldX);
                _surfaceHeightByColumn[x] = SurfaceBaseY + (noiseVal * SurfaceAmplitude);
            }
        }

        /// <summary>
        /// Get references to the TileMapLayer nodes.
        /// </summary>
        private void SetupTileMapLayers()
        {
            // Missing layers are only logged. The fields stay null, so later code has to check
            // them.
            _renderLayer = GetNodeOrNull<TileMapLayer>("RenderLayer");
            _oreLayer = GetNodeOrNull<TileMapLayer>("OreLayer");
            _collisionLayer = GetNodeOrNull<TileMapLayer>("CollisionLayer");

            if (_renderLayer == null)
            {
                GD.PrintErr("[TerrainManager] RenderLayer not found!");
            }
            else
            {
                // Disable collision on RenderLayer - all collision handled by CollisionLayer
                // This prevents double-collision when both layers have collision shapes
                _renderLayer.CollisionEnabled = false;
                var tileSetPath = _renderLayer.TileSet?.ResourcePath;
                GD.Print($"[TerrainManager] RenderLayer found, TileSet: {tileSetPath ?? "null"}");
            }

            if (_oreLayer == null)
            {
                GD.PrintErr("[TerrainManager] OreLayer not found - ore overlays disabled!");
            }
            else
            {
                SetupOreTileSet();
                GD.Print($"[TerrainManager] OreLayer configured:");
                GD.Print($"  TileSet sources: {_oreLayer.TileSet?.GetSourceCount() ?? 0}");
                GD.Print($"  z_index: {_oreLayer.ZIndex}");
                GD.Print($"  Visible: {_oreLayer.Visible}");
            }

            if (_collisionLayer == null)
            {
                GD.PrintErr("[TerrainManager] CollisionLayer not found!");
            }

            // Cloud layer is optional
            _cloudLayer = GetNodeOrNull<TileMapLayer>("CloudLayer");
            if (_cloudLayer != null)
            {
                GD.Print($"[TerrainManager] CloudLayer found with shader: {(_cloudLayer.Material != null ? "yes" : "no")}");
            }

            // The decoration layer is created if the scene lacks it, while the render, ore and
            // collision layers are not.
            SetupCrystalChunkLayer();

            // Decoration layer
            _decorationLayer = GetNodeOrNull<TileMapLayer>("DecorationLayer");
            if (_decorationLayer == null)
            {
                _decorationLayer = new TileMapLayer();
                _decorationLayer.Name = "DecorationLayer";
                _decorationLayer.ZIndex = -3; // Between background and tiles
                AddChild(_decorationLayer);
                GD.Print("[TerrainManager] Created DecorationLayer");
            }

            // Background layer for tinted non-solid tiles behind middle layer walls
            SetupBackgroundLayer();

            // Setup GrassLayer TileSet
            SetupGrassTileSet();

            // Setup wind shader
            SetupWindShader();
        }

        /// <summary>
        /// Gives the OreLayer its own TileSet: source 0 is the layer's ore and source 1 its
        /// secondary ore, each a vertical strip of TileSize variants at (0, variant). The variant
        /// count is the number of cells both strips hold.
        /// </summary>
        private void SetupOreTileSet()
        {
            var tileSet = new TileSet();
            tileSet.TileSize = new Vector2I(TileSize, TileSize);

            string[] orePaths = { CurrentLayer.OreTexturePath, CurrentLayer.SecondaryOreTexturePath };
            for (int sourceId = 0; sourceId < orePaths.Length; sourceId++)
            {
                var texture = GD.Load<Texture2D>(orePaths[sourceId]);
                if (texture == null)
                {
                    GD.PrintErr($"[TerrainManager] Could not load ore texture: {orePaths[sourceId]}");
                    continue;
                }

                var oreSource = new TileSetAtlasSource();
                oreSource.Texture = texture;
                oreSource.TextureRegionSize = new Vector2I(TileSize, TileSize);
                tileSet.AddSource(oreSource, sourceId);

                int variants = texture.GetHeight() / TileSize;
                for (int variant = 0; variant < variants; variant++)
                    oreSource.CreateTile(new Vector2I(0, variant));
                _goldTileVariants = sourceId == 0 ? variants : Math.Min(_goldTileVariants, variants);
            }

            _oreLayer.TileSet = tileSet;
        }

        /// <summary>
        /// Set up the background layers (tinted versions of middle layer tiles).
        /// IMPORTANT: RenderLayer must have its TileSet set before this is called,
        /// since TileMapLayer.TileSet holds a reference (not a copy).
        ///
        /// Creates TWO background layers:
        /// - BackgroundLayer (z_index -10): Tinted layer (disabled when the layer config says so)
        /// - SolidBackgroundLayer (z_index -15): layer-specific background texture
        /// </summary>
        private void SetupBackgroundLayer()
        {
            // The tinted background shares the RenderLayer's TileSet, so it can only be built
            // after that TileSet exists.
            if (_renderLayer == null || _renderLayer.TileSet == null)
            {
                GD.PrintErr("[TerrainManager] Cannot setup background - RenderLayer or its TileSet is null!");
                return;
            }

            var layer = CurrentLayer;

            // --- 1. Tinted Background Layer (z_index -10) ---
            if (!layer.DisableProceduralBackground)
            {
                _backgroundLayer = new TileMapLayer();
                _backgroundLayer.Name = "BackgroundLayer";
                _backgroundLayer.ZIndex = -10;
                _backgroundLayer.Modulate = layer.BackgroundModulate;
                _backgroundLayer.SelfModulate = layer.BackgroundSelfModulate;
                _backgroundLayer.CollisionEnabled = false;
                _backgroundLayer.TileSet = _renderLayer.TileSet;
                AddChild(_backgroundLayer);

                GD.Print("[TerrainManager] Procedural background layer created");
            }
            else
            {
                GD.Print($"[TerrainManager] Procedural background layer DISABLED for {layer.Name}");
            }

            // --- 2. Solid Background Layer (z_index -15) ---
            SetupSolidBackgroundLayer();
            // This is called on every background setup. It returns at once unless the current
            // layer index is 4.
            SetupMoltenLavaWaterfalls();

            GD.Print($"[TerrainManager] Background layers created for {layer.Name}:");
            GD.Print($"  - BackgroundLayer: z_index=-10, modulate={layer.BackgroundModulate}");
            GD.Print($"  - SolidBackgroundLayer: z_index=-15, selfModulate={layer.BackgroundSelfModulate}");
        }

        /// <summary>
        /// Create a solid background layer using the layer-specific background art.
        /// This renders behind ALL tiles (z_index -15).
        ///
        /// Supports an optional per-layer glow tint (UseBackgroundGlow).
        /// </summary>
        private void SetupSolidBackgroundLayer()
        {
            var layer = CurrentLayer;
            // The far tileable parallax is set up before the texture load, so it still runs even
            // when the texture fails to load and this method returns early.
            SetupFarTileableParallax();

            var texture = GD.Load<Texture2D>(layer.BackgroundTexturePath);
            if (texture == null)
            {
                GD.PrintErr($"[TerrainManager] Could not load {layer.BackgroundTexturePath} for solid background!");
                return;
            }

            // Create a TileSet for the background texture
            var bgTileSet = new TileSet();
            bgTileSet.TileSize = new Vector2I(TileSize, TileSize);

            var atlasSource = new TileSetAtlasSource();
            atlasSource.Texture = texture;
            atlasSource.TextureRegionSize = new Vector2I(TileSize, TileSize);

            bgTileSet.AddSource(atlasSource, 0);

            // Integer division drops partial tiles. For example, a 100px-wide texture with 32px
            // tiles gives 3 columns.
            int columns = texture.GetWidth() / TileSize;
            int rows = texture.GetHeight() / TileSize;

            if (columns <= 0 || rows <= 0)
            {
                GD.PrintErr($"[TerrainManager] Solid background texture is smaller than one {TileSize}x{TileSize} tile: {layer.BackgroundTexturePath}");
                return;
            }

            // Create all tile slots so every cell is independently selectable.
            for (int ty = 0; ty < rows; ty++)
            {
                for (int tx = 0; tx < columns; tx++)
                {
                    var cell = new Vector2I(tx, ty);
                    if (!atlasSource.HasTile(cell))
                        atlasSource.CreateTile(cell);
                }
            }

            // A bad coordinate is clamped into the atlas and written back into the layer config,
            // so the correction stays on that config object.
            if (!atlasSource.HasTile(layer.BackgroundTileCoords))
            {
                var fallback = new Vector2I(
                    Math.Clamp(layer.BackgroundTileCoords.X, 0, columns - 1),
                    Math.Clamp(layer.BackgroundTileCoords.Y, 0, rows - 1));
                if (!atlasSource.HasTile(fallback))
                    fallback = Vector2I.Zero;
                GD.PrintErr($"[TerrainManager] BackgroundTileCoords {layer.BackgroundTileCoords} is invalid for {layer.BackgroundTexturePath}; using {fallback} instead.");
                layer.BackgroundTileCoords = fallback;
            }

            // Create the solid background TileMapLayer
            _solidBackgroundLayer = new TileMapLayer();
            _solidBackgroundLayer.Name = "SolidBackgroundLayer";
            _solidBackgroundLayer.ZIndex = -15; // Behind tinted background and all tiles
            _solidBackgroundLayer.Modulate = Colors.White;
            _solidBackgroundLayer.SelfModulate = layer.BackgroundSelfModulate;
            _solidBackgroundLayer.CollisionEnabled = false;
            _solidBackgroundLayer.TileSet = bgTileSet;

            AddChild(_solidBackgroundLayer);
            // Moving it to child index 0 makes it draw before its siblings, as well as sitting
            // behind them by z_index.
            MoveChild(_solidBackgroundLayer, 0); // Render first, behind all other layers

            GD.Print($"[TerrainManager] Solid background layer created for {layer.Name}:");
            GD.Print($"  - Texture: {layer.BackgroundTexturePath}");
            GD.Print($"  - Tile coords: {layer.BackgroundTileCoords}");
            GD.Print($"  - Z-Index: {_solidBackgroundLayer.ZIndex}");
            GD.Print($"  - SelfModulate: {_solidBackgroundLayer.SelfModulate}");

            // --- Background Glow (optional, per-layer) ---
            _useBackgroundGlow = layer.UseBackgroundGlow;
            _baseBackgroundModulate = _solidBackgroundLayer.Modulate;

            // Apply a subtle color tint from the glow color immediately
            if (_useBackgroundGlow)
            {
                // Each channel starts from a fixed base and gets a partial share of the glow
                // color. Blue gets the largest share, so for blue 1.0 the tint's blue channel is
                // 1.2 and can go above 1.
                var glowTint = new Color(
                    0.6f + layer.BackgroundGlowColor.R * 0.2f,
                    0.7f + layer.BackgroundGlowColor.G * 0.2f,
                    0.9f + layer.BackgroundGlowColor.B * 0.3f,
                    1.0f
                );
                _solidBackgroundLayer.Modulate = glowTint;
                // The base modulate keeps the tinted value, so anything that restores the base
                // returns to the glow tint rather than to white.
                _baseBackgroundModulate = glowTint;
                GD.Print($"  - Background glow enabled: color={layer.BackgroundGlowColor}, intensity={layer.BackgroundGlowIntensity}");
            }
        }

        private void SetupMoltenLavaWaterfalls()
        {
            if (CurrentLayerIndex != 4)
            {
                return;
            }

            // Any streams from a previous setup are freed before a new set is built, so calling
            // this again replaces the streams instead of stacking them.
            if (_lavaWaterfallContainer != null && GodotObject.IsInstanceValid(_lavaWaterfallContainer))
            {
                _lavaWaterfallContainer.QueueFree();
            }

            _lavaWaterfalls.Clear();

            // The lava material is required. Without it no streams are spawned, while the glow and
            // bubble shaders are each optional.
            var shaderMaterial = GD.Load<ShaderMaterial>("res://Scenes/LavaShaderScript.tres");
            if (shaderMaterial == null)
            {
                GD.PrintErr("[TerrainManager] LavaShaderScript.tres not found");
                return;
            }

            var bubbleShader = GD.Load<Shader>("res://Shaders/lavabubble.gdshader");
            if (bubbleShader == null)
            {
                GD.PrintErr("[TerrainManager] lavabubble.gdshader not found; spawning lava streams without bubbles");
            }
            var glowShader = GD.Load<Shader>("res://Shaders/lava_stream_glow.gdshader");
            if (glowShader == null)
            {
                GD.PrintErr("[TerrainManager] lava_stream_glow.gdshader not found; spawning lava streams without glow");
            }

            // Each stream gets its own shader resource while sharing
            // one lightweight white texture instance.
            _lavaWaterfallContainer = new Node2D();
            _lavaWaterfallContainer.Name = "MoltenLavaStreams";
            _lavaWaterfallContainer.ZIndex = -7;
            AddChild(_lavaWaterfallContainer);

            var whiteImage = Image.CreateEmpty(1, 1, false, Image.Format.Rgba8);
            whiteImage.SetPixel(0, 0, Colors.White);
            _lavaWaterfallWhiteTexture = ImageTexture.CreateFromImage(whiteImage);

            // Deriving the RNG from the noise seed gives the same stream layout for the same seed.
            var rng = new Random((int)NoiseSeed + 9400);

            // Random.Next has an exclusive upper bound, so this yields 12 to 18 streams. Wide
            // streams below are 9 to 16 tiles and normal ones 2 to 8.
            int streamCount = rng.Next(12, 19);
            float leftEdge = MapLeft * TileSize;
            float rightEdge = MapRight * TileSize;
            float spanWidth = rightEdge - leftEdge;
            // Generous margins: start well above the visible viewport and
            // extend past the bottom so no hard end edge is ever on-screen.
            float startY = -1200f;
            float endY = (MapHeight * TileSize) + 1200f;
            float wallSpacing = spanWidth / streamCount;

            for (int i = 0; i < streamCount; i++)
            {
                bool exceptionallyWide = rng.NextDouble() < 0.22;
                int lavaWidth = (exceptionallyWide ? rng.Next(9, 17) : rng.Next(2, 9)) * TileSize;
                // Each stream sits at the centre of its equal slot, moved by up to ±35% of the
                // slot width. For example, 1600px of span with 16 streams gives 100px slots and up
                // to ±35px of jitter.
                float jitter = ((float)rng.NextDouble() - 0.5f) * wallSpacing * 0.7f;
                float wallX = leftEdge + wallSpacing * (i + 0.5f) + jitter;
                // The clamp keeps the whole stream inside the map span. If a stream is wider than
                // the span, the lower bound exceeds the upper one and Math.Clamp throws.
                wallX = Math.Clamp(wallX, leftEdge + lavaWidth * 0.5f, rightEdge - lavaWidth * 0.5f);

                // Align to the tile grid, then shift left by half the stream width.
                float lavaLeft = Mathf.Round(wallX / TileSize) * TileSize - (lavaWidth * 0.5f);
                var lavaSize = new Vector2(lavaWidth, endY - startY);
                float streamSeed = NoiseSeed + i * 37f;

                // Optional glow halo behind each stream
                if (glowShader != null)
                {
                    // The halo is at least 64px on each side. It adds 2 × glowRadius to the width,
                    // and the sprite is shifted left by glowRadius so it stays centred on the
                    // lava.
                    float glowRadius = Math.Max(64f, lavaWidth * 0.65f);
                    var glowSize = new Vector2(lavaWidth + glowRadius * 2f, endY - startY);

                    var glowMaterial = new ShaderMaterial();
                    glowMaterial.Shader = glowShader;
                    glowMaterial.SetShaderParameter("rect_size", glowSize);
                    glowMaterial.SetShaderParameter("lava_width_px", (float)lavaWidth);
                    glowMaterial.SetShaderParameter("glow_radius_px", glowRadius);
                    glowMaterial.SetShaderParameter("core_alpha", 0.38f);
                    glowMaterial.SetShaderParameter("glow_alpha", 0.68f);
                    glowMaterial.SetShaderParameter("pulse_speed", 1.1f + (float)rng.NextDouble() * 0.5f);
                    glowMaterial.SetShaderParameter("pulse_amount", 0.12f);
                    glowMaterial.SetShaderParameter("glow_color", new Color(1f, 0.36f, 0.07f, 1f));
                    glowMaterial.SetShaderParameter("hot_color", new Color(1f, 0.82f, 0.18f, 1f));

                    var glowSprite = new Sprite2D();
                    glowSprite.Name = $"MoltenLavaGlow_{i}";
                    glowSprite.Texture = _lavaWaterfallWhiteTexture;
                    glowSprite.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
                    glowSprite.Centered = false;
                    glowSprite.Position = new Vector2(lavaLeft - glowRadius, startY);
                    glowSprite.Scale = glowSize;
                    glowSprite.ZIndex = -1;
                    glowSprite.Material = glowMaterial;
                    _lavaWaterfallContainer.AddChild(glowSprite);
                }

                // The visual spans the lava footprint plus 12px on each side for the wobbling edges.
                var lavaVisualSize = new Vector2(lavaWidth + 24f, endY - startY);
                // A deep duplicate gives each stream its own parameters. Setting them on the
                // shared resource would give every stream the last stream's values.
                var lavaMaterial = (ShaderMaterial)shaderMaterial.Duplicate(true);
                lavaMaterial.SetShaderParameter("visual_size_px", lavaVisualSize);
                lavaMaterial.SetShaderParameter("lava_size_px", lavaSize);
                // This 12px inset matches the +24 visual width and the -12 position offset, so the
                // lava body lands exactly at lavaLeft.
                lavaMaterial.SetShaderParameter("lava_left_px", 12f);
                lavaMaterial.SetShaderParameter("seed", streamSeed);
                lavaMaterial.SetShaderParameter("edge_wobble_px", 7f);
                lavaMaterial.SetShaderParameter("body_sway_px", 3f);
                lavaMaterial.SetShaderParameter("edge_segment_px", 16f);
                lavaMaterial.SetShaderParameter("edge_speed", 0.75f);

                // One Sprite2D per stream with its own ShaderMaterial.
                var segment = new Sprite2D();
                segment.Name = $"MoltenLavaStream_{i}";
                segment.Texture = _lavaWaterfallWhiteTexture;
                segment.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
                segment.Centered = false;
                // The sprites use a 1×1 white texture scaled to the target size, so Scale is the
                // size in pixels.
                segment.Position = new Vector2(lavaLeft - 12f, startY);
                segment.Scale = lavaVisualSize;
                segment.ZIndex = 0;
                segment.Material = lavaMaterial;
                _lavaWaterfallContainer.AddChild(segment);
                _lavaWaterfalls.Add(segment);

                // Rising bubbles over the stream
                if (bubbleShader != null)
                {

                    var bubbleMaterial = new ShaderMaterial();
                    bubbleMaterial.Shader = bubbleShader;
                    bubbleMaterial.SetShaderParameter("rect_size", lavaSize);
                    bubbleMaterial.SetShaderParameter("pixel_size", 1.0f);
                    bubbleMaterial.SetShaderParameter("bubble_size_px", 4.0f);
                    bubbleMaterial.SetShaderParameter("cell_size_px", 18.0f);
                    // Negative rise speed moves the bubbles upward.
                    bubbleMaterial.SetShaderParameter("rise_speed_px", -58.925f);
                    bubbleMaterial.SetShaderParameter("drift_amount_px", 4.636f);
                    bubbleMaterial.SetShaderParameter("density", 0.55f);
                    bubbleMaterial.SetShaderParameter("seed", streamSeed);
                    bubbleMaterial.SetShaderParameter("use_lava_mask", true);
                    bubbleMaterial.SetShaderParameter("lavafall_width", 1f);
                    bubbleMaterial.SetShaderParameter("mask_edge_softness_px", 0f);
                    bubbleMaterial.SetShaderParameter("bubble_color", new Color(1f, 0.84773356f, 0.6279009f, 0.6392157f));
                    bubbleMaterial.SetShaderParameter("highlight_color", Colors.White);

                    // The bubble layer covers just the lava footprint, with no wobble margin, so
                    // it is placed at lavaLeft.
                    var bubbleSprite = new Sprite2D();
                    bubbleSprite.Name = $"MoltenLavaBubbles_{i}";
                    bubbleSprite.Texture = _lavaWaterfallWhiteTexture;
                    bubbleSprite.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
                    bubbleSprite.Centered = false;
                    bubbleSprite.Position = new Vector2(lavaLeft, startY);
                    bubbleSprite.Scale = lavaSize;
                    bubbleSprite.ZIndex = 1;
                    bubbleSprite.Material = bubbleMaterial;
                    _lavaWaterfallContainer.AddChild(bubbleSprite);
                }
            }

            GD.Print($"[TerrainManager] Spawned {_lavaWaterfalls.Count} molten lava streams behind terrain");
        }

        /// <summary>
        /// Creates a repeatable lava texture using integer pixel blocks
        /// and a fixed palette.
        /// </summary>
        private Texture2D CreateLavaWaterfallFlowTexture(int widthPx, int seed)
        {
            // This is an integer hash that works without allocation. Multiplying lets int overflow
            // wrap, which is the default unchecked behaviour in C#.
            int Hash(int x, int y, int salt)
            {
                var n = x * 374761393 + y * 668265263 + salt * 1442695041;
                n = (n ^ (n >> 13)) * 1274126177;
                return n ^ (n >> 16);
            }

            int HashMod(int x, int y, int salt, int mod)
            {
                // The sign bit is masked off before the modulo, so the result is always between 0
                // and mod-1.
                return (Hash(x, y, salt) & int.MaxValue) % mod;
            }

            int width = Mathf.Max(TileSize, widthPx);
            const int height = 256;
            var image = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);

            var palette = new Color[]
            {
                new Color(0.42f, 0.04f, 0.00f, 0.82f),
                new Color(0.74f, 0.10f, 0.00f, 0.86f),
                new Color(0.95f, 0.24f, 0.02f, 0.90f),
                new Color(1.00f, 0.50f, 0.08f, 0.94f),
                new Color(1.00f, 0.82f, 0.20f, 0.96f)
            };

            for (int y = 0; y < height; y++)
            {
                int row = y / 16; // 16px tall horizontal bands
                // Each 16px band trims 2 to 8 transparent pixels from each side, which makes the
                // edges ragged.
                int leftEdge = 2 + HashMod(0, row, seed, 7);
                int rightEdge = 2 + HashMod(1, row, seed, 7);

                for (int x = 0; x < width; x++)
                {
                    if (x < leftEdge || x >= width - rightEdge)
                    {
                        image.SetPixel(x, y, Colors.Transparent);
                        continue;
                    }

                    int block = x / 8;
                    int value = HashMod(block, y / 8, seed, 5);
                    // A negative seed can make this remainder negative. The clamp above it maps
                    // such values to index 0.
                    int crackCycle = (y / 8 + x / 16 + seed) % 5;
                    // The sum of value (0 to 4) and crack (0 to 4) is halved, giving 0 to 4. The
                    // clamp keeps the index valid if the palette ever shrinks.
                    int paletteIndex = Math.Clamp((value + crackCycle) / 2, 0, palette.Length - 1);
                    var color = palette[paletteIndex];
                    // Every fifth 8px column is shifted one palette step brighter, capped at the
                    // last color.
                    if (block % 5 == 0)
                    {
                        color = palette[Math.Min(paletteIndex + 1, palette.Length - 1)];
                    }

                    if ((x / 16 + y / 16 + seed) % 7 == 0)
                        color.A = 0.68f;

                    image.SetPixel(x, y, color);
                }
            }

            return ImageTexture.CreateFromImage(image);
        }
    }
}
