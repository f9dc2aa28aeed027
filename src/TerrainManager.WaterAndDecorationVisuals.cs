using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MiningGame
{
    public partial class TerrainManager : Node2D
    {
        /// <summary>
        /// Rebuilds the current layer's water effects. Geometry and waterfall positions are worked
        /// out before the old effects node is touched, so a missing water_effects.tscn returns
        /// early and leaves the previous effects in place. If the new node lacks its WaterOverlay
        /// or WaterBubbles sprite, the method returns with that node already added. In that case
        /// there are no waterfalls, no air bubbles and no SetupWaterAmbience call, which only the
        /// full path reaches.
        /// </summary>
        private void SetupWaterOverlay()
        {
            var layer = CurrentLayer;
            // Only this scene is required; the shader and the two scenes loaded next are optional,
            // and each one's null check further down turns off just its own feature.
            var waterEffectsScene = GD.Load<PackedScene>("res://Scenes/water_effects.tscn");
            if (waterEffectsScene == null)
            {
                GD.PrintErr("[TerrainManager] water_effects.tscn not found");
                return;
            }

            var waterShader = GD.Load<Shader>("res://Scenes/WaterShaderVisual.tres");
            var waterfallSplashScene = GD.Load<PackedScene>("res://Scenes/waterfall_splash_effect.tscn");
            var airBubbleScene = GD.Load<PackedScene>("res://Scenes/air_bubble.tscn");

            // The surface row in tiles, then in pixels. Example with TileSize 16, SurfaceBaseY 40
            // and an offset of 2: surfaceTileY 42 and pxY 672; spritePixelY is then 652, and with
            // WorldHeight 200 (3200 px) the overlay is 2548 px tall.
            float surfaceTileY = layer.SurfaceBaseY + layer.WaterSurfaceOffsetTiles;
            float pxY = surfaceTileY * TileSize;
            float waveMargin = 20f;
            float pixelWidth = WorldWidth * TileSize;
            float pixelHeight = WorldHeight * TileSize;
            // The overlay's top sits waveMargin pixels above the surface row and reaches the
            // bottom of the world; the same margin is handed to the shader as wave_margin_px.
            float spritePixelY = pxY - waveMargin;
            float spriteHeight = pixelHeight - spritePixelY;
            // Left edge of the world in pixels, shifted by WorldOffsetX; e.g. WorldOffsetX 100
            // with TileSize 16 gives -1600. Every overlay-local x below is measured from here.
            float spriteLeft = -WorldOffsetX * TileSize;
            // Height from the surface down to the world bottom, used only for the bubble sprite;
            // the waterfall sprites use the fixed waterfallVisualHeightPx instead.
            float waterfallHeightPx = pixelHeight - pxY;
            float waterfallVisualHeightPx = 1032f;
            float waterfallVisualYOffsetPx = -16f;
            float waterfallSplashYOffsetPx = 10f;
            // A fixed x that every waterfall must keep clear of by waterfallMinClearancePx plus
            // half its own width.
            float waterfallWorldX = 0f;
            float waterfallMinClearancePx = 120f;
            float waterfallMinSpacingPx = 520f;
            // Integer division, then clamped: WorldWidth 500 gives 5, 200 gives 2 raised to 4, and
            // 1000 gives 10 capped at 8. At most 8 waterfalls are placed, so the nine shader
            // impact slots below can hold all of them.
            int waterfallPairCount = Math.Clamp(WorldWidth / 96, 4, 8);
            var waterfallPositions = new List<(float WorldX, float WidthPx)>();
            // Candidates are kept 256 px inside both overlay edges.
            var waterfallRangeLeft = spriteLeft + 256f;
            var waterfallRangeRight = spriteLeft + pixelWidth - 256f;
            // The layer index is mixed into the seed so each layer of the same world gets its own,
            // repeatable waterfall layout.
            var waterfallRng = new Random((int)NoiseSeed + CurrentLayerIndex * 1009 + 8821);

            // Rejection sampling: up to 30 tries per wanted waterfall, stopping early once enough
            // are accepted. When spacing cannot be met, fewer than waterfallPairCount are placed,
            // possibly none.
            for (int attempt = 0; attempt < waterfallPairCount * 30 && waterfallPositions.Count < waterfallPairCount; attempt++)
            {
                // Width is drawn between 40 and 72 px, and it widens both distance checks below by
                // half its value.
                float waterfallWidthPx = 40f + (float)waterfallRng.NextDouble() * 32f;
                float waterfallSearchX = waterfallRangeLeft + (float)waterfallRng.NextDouble() * (waterfallRangeRight - waterfallRangeLeft);
                if (Math.Abs(waterfallSearchX - waterfallWorldX) < waterfallMinClearancePx + waterfallWidthPx * 0.5f)
                {
                    continue;
                }
                // Centres must be at least 520 px plus half the new candidate's width from every
                // waterfall already accepted; the width of the one already placed is not counted.
                if (waterfallPositions.Any(wf => Math.Abs(waterfallSearchX - wf.WorldX) < waterfallMinSpacingPx + waterfallWidthPx * 0.5f))
                {
                    continue;
                }
                waterfallPositions.Add((waterfallSearchX, waterfallWidthPx));
            }

            // Sorting by x makes shader slot 0 the leftmost impact and makes the sprite and splash
            // numbering follow left-to-right order.
            waterfallPositions.Sort((a, b) => a.WorldX.CompareTo(b.WorldX));
            // The shader takes x relative to the overlay's origin: with spriteLeft -1600, a
            // waterfall at world x 300 becomes 1900.
            var waterfallImpactLocalXs = waterfallPositions
                .Select(wf => wf.WorldX - spriteLeft)
                .ToList();
            // Slots without a waterfall get an x far off the overlay, so the shader draws no impact there.
            float ImpactParam(int i) => i < waterfallImpactLocalXs.Count ? waterfallImpactLocalXs[i] : -100000f;

            // QueueFree defers deletion to the end of the frame, so the old node still exists
            // while the new one is added. The IsInstanceValid check skips a node that was already
            // freed elsewhere.
            if (_waterEffects != null && GodotObject.IsInstanceValid(_waterEffects))
            {
                _waterEffects.QueueFree();
            }
            // Both lists referred to the old effects; clearing them here stops stale sprites and
            // sound points from building up across rebuilds.
            _waterfallSprites.Clear();
            _waterfallSoundXPositions.Clear();

            // Sound positions are recorded for every accepted waterfall, before any later step
            // that might fail to build its sprite.
            foreach (var wf in waterfallPositions)
            {
                _waterfallSoundXPositions.Add(wf.WorldX);
            }

            _waterEffects = waterEffectsScene.Instantiate<Node2D>();
            _waterEffects.Name = "AbyssalWaterEffects";
            AddChild(_waterEffects);
            _waterSprite = _waterEffects.GetNodeOrNull<Sprite2D>("WaterOverlay");
            var bubbleSprite = _waterEffects.GetNodeOrNull<Sprite2D>("WaterBubbles");
            if (_waterSprite == null || bubbleSprite == null)
            {
                GD.PrintErr("[TerrainManager] water_effects.tscn must contain WaterOverlay and WaterBubbles Sprite2D nodes");
                return;
            }
            // Scale is set to the pixel size each sprite must cover. The bubble sprite starts
            // exactly at the surface, without the wave margin.
            _waterSprite.Scale = new Vector2(pixelWidth, spriteHeight);
            _waterSprite.Position = new Vector2(spriteLeft, spritePixelY);
            bubbleSprite.Scale = new Vector2(pixelWidth, waterfallHeightPx);
            bubbleSprite.Position = new Vector2(spriteLeft, pxY);
            _waterMaterial = _waterSprite.Material as ShaderMaterial;
            if (_waterMaterial != null)
            {
                // The copy keeps the parameters set below on this instance only, not on the
                // material resource shared with the scene file; a shallow Duplicate still shares
                // its sub-resources.
                _waterMaterial = (ShaderMaterial)_waterMaterial.Duplicate(false);
                _waterSprite.Material = _waterMaterial;
                _waterMaterial.SetShaderParameter("coverage_px", new Vector2(pixelWidth, spriteHeight));
                _waterMaterial.SetShaderParameter("wave_margin_px", waveMargin);
                _waterMaterial.SetShaderParameter("sprite_origin_px", new Vector2(spriteLeft, spritePixelY));
                // Nine impact slots: slot 0 as a single float, slots 1–4 in waterfall_impacts_a_px
                // and 5–8 in waterfall_impacts_b_px, with unused slots pushed off the overlay by
                // ImpactParam.
                _waterMaterial.SetShaderParameter("waterfall_impact_x_px", ImpactParam(0));
                _waterMaterial.SetShaderParameter("waterfall_impacts_a_px", new Vector4(
                    ImpactParam(1),
                    ImpactParam(2),
                    ImpactParam(3),
                    ImpactParam(4)));
                _waterMaterial.SetShaderParameter("waterfall_impacts_b_px", new Vector4(
                    ImpactParam(5),
                    ImpactParam(6),
                    ImpactParam(7),
                    ImpactParam(8)));
            }
            else
            {
                GD.PrintErr("[TerrainManager] WaterOverlay is missing a ShaderMaterial");
            }

            // Duplicated for the same reason as the overlay material, so rect_size matches this
            // world's bubble area.
            var bubbleMaterial = bubbleSprite.Material as ShaderMaterial;
            if (bubbleMaterial != null)
            {
                bubbleMaterial = (ShaderMaterial)bubbleMaterial.Duplicate(false);
                bubbleSprite.Material = bubbleMaterial;
                bubbleMaterial.SetShaderParameter("rect_size", new Vector2(pixelWidth, waterfallHeightPx));
            }
            else
            {
                GD.PrintErr("[TerrainManager] WaterBubbles is missing a ShaderMaterial");
            }

            // Waterfall sprites reuse the overlay's texture, so they need both that texture and
            // the waterfall shader. The droplet texture and alpha curve are made once here and
            // shared by every waterfall's particles.
            if (waterShader != null && _waterSprite?.Texture != null)
            {
                var dropletTexture = CreateWaterfallDropletTexture();
                var dropletAlphaCurve = CreateWaterfallDropletAlphaCurve();

                for (int i = 0; i < waterfallPositions.Count; i++)
                {
                var wf = waterfallPositions[i];
                // Each waterfall gets its own ShaderMaterial around the shared shader.
                var material = new ShaderMaterial();
                material.Shader = waterShader;

                var waterfall = new Sprite2D();
                waterfall.Name = $"AbyssalSurfaceWaterfall{i + 1}";
                waterfall.Texture = _waterSprite.Texture;
                waterfall.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
                waterfall.Centered = false;
                // Same 0.28 alpha as the droplet colour, so the sheet and its particles match.
                waterfall.Modulate = new Color(1f, 1f, 1f, 0.28f);
                // The sprite is centred on the waterfall's x. Vertically its top is 1016 px above
                // the surface (-1000 plus the -16 offset), and with the 1032 px height its bottom
                // ends 16 px below the surface; at pxY 672 it spans y -344 to 688.
                waterfall.Position = new Vector2(wf.WorldX - wf.WidthPx * 0.5f, pxY - 1000f + waterfallVisualYOffsetPx);
                waterfall.Scale = new Vector2(wf.WidthPx, waterfallVisualHeightPx);
                // Draw order among these effects: air bubbles 11, waterfall sheet 14, droplets 15,
                // splash 16.
                waterfall.ZIndex = 14;
                waterfall.Material = material;
                _waterEffects.AddChild(waterfall);
                _waterfallSprites.Add(waterfall);

                // Droplets are built per waterfall but share the texture and curve created before
                // the loop.
                var droplets = CreateWaterfallDroplets(wf.WorldX, wf.WidthPx, pxY, waterfallVisualHeightPx, waterfallVisualYOffsetPx, dropletTexture, dropletAlphaCurve);
                _waterEffects.AddChild(droplets);

                // The splash is optional per waterfall; a missing splash scene still leaves the
                // sheet and droplets.
                if (waterfallSplashScene != null)
                {
                var splash = CreateWaterfallSplash(i, wf.WorldX, wf.WidthPx, pxY, waterfallSplashYOffsetPx, waterfallSplashScene);
                _waterEffects.AddChild(splash);
                }
            }
            }
            else
            {
                GD.PrintErr("[TerrainManager] WaterShaderVisual.tres not found; waterfall visual disabled");
            }

            // Air bubbles are spawned in tiles below the surface and attached to the same effects
            // node.
            if (airBubbleScene != null)
            {
                SpawnAirBubbles(airBubbleScene, pxY);
            }
            else
            {
                GD.PrintErr("[TerrainManager] air_bubble.tscn not found; oxygen bubble spawning disabled");
            }

            GD.Print($"[TerrainManager] Water overlay created for {layer.Name}");
            GD.Print($"  surface tile Y={surfaceTileY}, sprite top={spritePixelY}px, size={pixelWidth}x{spriteHeight}");

            // Ambience setup runs only after the full visual build succeeds.
            SetupWaterAmbience();
        }

        /// <summary>
        /// Builds a falling-droplet emitter that runs over one waterfall sheet. The emitter is
        /// centred on the waterfall's x, 8 px below the sheet's top edge. Lifetime is visual height
        /// / 245, which sits between the 215 and 285 launch speeds: for the 1032 px sheet that is
        /// about 4.21 s, roughly the time an average droplet takes to fall the sheet's length.
        /// </summary>
        private GpuParticles2D CreateWaterfallDroplets(
            float waterfallWorldX,
            float waterfallWidthPx,
            float surfacePxY,
            float waterfallHeightPx,
            float waterfallVisualYOffsetPx,
            Texture2D dropletTexture,
            Texture2D alphaCurve)
        {
            var droplets = new GpuParticles2D
            {
                Name = "AbyssalWaterfallDroplets"
            };
            droplets.ZIndex = 15;
            droplets.Position = new Vector2(
                waterfallWorldX,
                surfacePxY - 1000f + 8f + waterfallVisualYOffsetPx);
            // Twice the width, clamped: 40 px gives 80, 56 gives 112, 72 gives 144 capped at 140.
            droplets.Amount = Math.Clamp((int)(waterfallWidthPx * 2f), 80, 140);
            droplets.Lifetime = waterfallHeightPx / 245f;
            // Preprocessing a full lifetime makes the column already filled when it appears
            // instead of starting empty at the top.
            droplets.Preprocess = droplets.Lifetime;
            droplets.SpeedScale = 1.0;
            droplets.Explosiveness = 0f;
            droplets.Randomness = 0.85f;
            droplets.FixedFps = 60;
            droplets.Texture = dropletTexture;

            var material = new ParticleProcessMaterial();
            material.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box;
            // The box spans the whole waterfall width and ±8 px vertically; direction +y is
            // downward in Godot 2D, with a 5° spread.
            material.EmissionBoxExtents = new Vector3(waterfallWidthPx * 0.5f, 8f, 0f);
            material.Direction = new Vector3(0f, 1f, 0f);
            material.Spread = 5f;
            material.InitialVelocityMin = 215f;
            material.InitialVelocityMax = 285f;
            material.Gravity = new Vector3(0f, 20f, 0f);
            material.ScaleMin = 0.6f;
            material.ScaleMax = 1.4f;
            // Base alpha 0.28 is multiplied by the alpha curve over each droplet's life.
            material.Color = new Color(1f, 1f, 1f, 0.28f);
            material.AlphaCurve = alphaCurve;
            droplets.ProcessMaterial = material;

            droplets.Emitting = true;
            return droplets;
        }

        /// <summary>
        /// Instantiates a splash at the waterfall's x, 10 px below the surface. The splash scene's
        /// root must provide a configure method taking the index, width and NoiseSeed passed by the
        /// Call below.
        /// </summary>
        private Node2D CreateWaterfallSplash(
            int index,
            float waterfallWorldX,
            float waterfallWidthPx,
            float surfacePxY,
            float waterfallSplashYOffsetPx,
            PackedScene splashScene)
        {
            var splash = splashScene.Instantiate<Node2D>();
            splash.Name = $"AbyssalWaterfallSplash{index + 1}";
            splash.Position = new Vector2(
                waterfallWorldX,
                surfacePxY + waterfallSplashYOffsetPx);
            splash.ZIndex = 16;

            splash.Call("configure", index, waterfallWidthPx, NoiseSeed);
            return splash;
        }

        /// <summary>
        /// Scatters up to AirBubbleTargetCount bubbles in open water below the surface, working in
        /// tile coordinates. Example with TileSize 16, pxY 672 and MapHeight 200: minY is 42 + 5 =
        /// 47 and maxY 194. Because Random.Next excludes its upper bound, rows 47–193 and columns
        /// MapLeft+6 to MapRight-7 are tried.
        /// </summary>
        private void SpawnAirBubbles(PackedScene airBubbleScene, float surfacePxY)
        {
            // Bubbles are children of the effects node, so nothing can be spawned without it.
            if (_waterEffects == null)
            {
                return;
            }

            // The clamp keeps minY at least 4, and maxY is forced at least one row above it, so
            // Random.Next always gets a non-empty range.
            int minY = Math.Clamp(Mathf.CeilToInt(surfacePxY / TileSize) + 5, 4, Math.Max(4, MapHeight - 6));
            int maxY = Math.Max(minY + 1, MapHeight - 6);
            int minX = MapLeft + 6;
            int maxX = MapRight - 6;
            // A map too narrow for the 6-tile side margins gets no bubbles.
            if (maxX <= minX)
            {
                return;
            }

            // A separate seed mix from the waterfalls, so the two layouts do not draw from the
            // same random sequence.
            var rng = new Random((int)NoiseSeed + CurrentLayerIndex * 4099 + 7717);
            var spawned = new List<Vector2>();
            // 120 tries per wanted bubble; a crowded map may end with fewer bubbles than the
            // target, as the closing log reports.
            const int maxAttempts = AirBubbleTargetCount * 120;

            for (int attempt = 0; attempt < maxAttempts && spawned.Count < AirBubbleTargetCount; attempt++)
            {
                int worldX = rng.Next(minX, maxX);
                int worldY = rng.Next(minY, maxY);
                if (!IsAirBubbleSpawnOpen(worldX, worldY))
                {
                    continue;
                }

                // The bubble is placed at the centre of its tile in pixels.
                var pos = new Vector2(worldX * TileSize + TileSize * 0.5f, worldY * TileSize + TileSize * 0.5f);
                // Keeps every pair of bubbles at least AirBubbleMinSpacingPx apart; the check
                // scans all bubbles placed so far.
                if (spawned.Any(existing => existing.DistanceTo(pos) < AirBubbleMinSpacingPx))
                {
                    continue;
                }

                var bubble = airBubbleScene.Instantiate<Node2D>();
                bubble.Name = $"AirBubble{spawned.Count + 1}";
                bubble.Position = pos;
                bubble.ZIndex = 11;
                // radius_px is set on the instance as a property, so the bubble scene must expose
                // it.
                bubble.Set("radius_px", AirBubbleRadiusPx);
                _waterEffects.AddChild(bubble);
                spawned.Add(pos);
            }

            GD.Print($"[TerrainManager] Spawned {spawned.Count}/{AirBubbleTargetCount} air bubbles in open water");
        }

        /// <summary>
        /// Open means every tile within a 3-tile radius (dx² + dy² ≤ 9, 29 tiles) is inside the
        /// tile texture and EMPTY. A single solid tile rejects the spot, and so does any
        /// out-of-range tile, so spots within 3 tiles of the texture edge are always rejected.
        /// </summary>
        private bool IsAirBubbleSpawnOpen(int worldX, int worldY)
        {
            for (int dx = -3; dx <= 3; dx++)
            {
                for (int dy = -3; dy <= 3; dy++)
                {
                    if (dx * dx + dy * dy > 9)
                    {
                        continue;
                    }

                    var texPos = WorldToTex(new Vector2I(worldX + dx, worldY + dy));
                    if (!IsValidTexPos(texPos))
                    {
                        return false;
                    }
                    if (_tiles[texPos.X, texPos.Y] != EMPTY)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// A 2×2 radial white-to-transparent texture used as each droplet's sprite; the particle
        /// ScaleMin and ScaleMax size it from 0.6 to 1.4.
        /// </summary>
        private Texture2D CreateWaterfallDropletTexture()
        {
            var gradient = new Gradient();
            gradient.SetColor(0, new Color(1f, 1f, 1f, 1f));
            gradient.SetColor(1, new Color(1f, 1f, 1f, 0f));

            return new GradientTexture2D
            {
                Width = 2,
                Height = 2,
                Fill = GradientTexture2D.FillEnum.Radial,
                Gradient = gradient
            };
        }

        /// <summary>
        /// Alpha over a droplet's life: 0 at birth, full from 8% to 86%, back to 0 at death. With
        /// the 4.21 s lifetime that is a fade-in of about 0.34 s and a fade-out of about 0.59 s.
        /// </summary>
        private Texture2D CreateWaterfallDropletAlphaCurve()
        {
            var gradient = new Gradient();
            gradient.SetColor(0, new Color(1f, 1f, 1f, 0f));
            gradient.SetColor(1, new Color(1f, 1f, 1f, 0f));
            gradient.AddPoint(0.08f, new Color(1f, 1f, 1f, 1f));
            gradient.AddPoint(0.86f, new Color(1f, 1f, 1f, 1f));

            return new GradientTexture1D { Gradient = gradient };
        }

        /// <summary>
        /// Sets up the current layer's decoration resources. The grass texture is required: without
        /// it the method returns before the container, the pools or the TileSet are made. A missing
        /// deco or mushroom texture is logged and skipped.
        /// </summary>
        private void SetupGrassTileSet()
        {
            string grassPath = CurrentLayer.GrassTexturePath;
            _grassTexture = GD.Load<Texture2D>(grassPath);
            if (_grassTexture == null)
            {
                GD.PrintErr($"[TerrainManager] Could not load grass texture: {grassPath}");
                return;
            }

            // One variant per full tile column: a 128 px wide texture with TileSize 16 gives 8
            // variants, and leftover pixels narrower than a tile are ignored.
            _grassTileVariants = _grassTexture.GetWidth() / TileSize;
            GD.Print($"[TerrainManager] Grass texture loaded from {grassPath}: {_grassTexture.GetWidth()}x{_grassTexture.GetHeight()} ({_grassTileVariants} variants)");

            string decoPath = CurrentLayer.DecoTexturePath;
            _decoTexture = GD.Load<Texture2D>(decoPath);
            if (_decoTexture != null)
            {
                GD.Print($"[TerrainManager] Deco texture loaded from {decoPath}: {_decoTexture.GetWidth()}x{_decoTexture.GetHeight()}");
            }
            else
            {
                GD.PrintErr("[TerrainManager] Could not load Deco.png!");
            }

            // Load mushroom deco texture if configured
            string mushroomDecoPath = CurrentLayer.MushroomDecoTexturePath;
            if (!string.IsNullOrEmpty(mushroomDecoPath))
            {
                _mushroomDecoTexture = GD.Load<Texture2D>(mushroomDecoPath);
                if (_mushroomDecoTexture != null)
                {
                    GD.Print($"[TerrainManager] Mushroom deco texture loaded from {mushroomDecoPath}: {_mushroomDecoTexture.GetWidth()}x{_mushroomDecoTexture.GetHeight()}");
                }
                else
                {
                    GD.PrintErr($"[TerrainManager] Could not load mushroom deco texture: {mushroomDecoPath}");
                }
            }

            // Separate parent only: per-sprite positions are set in absolute pixel coordinates
            // (tilePos * TileSize + offset). If DecorationSprites were offset to match the
            // TileMapLayer's WorldOffsetX/Y, those same coordinates would be added twice.
            _decorationContainer = new Node2D();
            _decorationContainer.Name = "DecorationSprites";
            // Decorations draw behind z 0 content; layer index 4 puts them further back at -6.
            _decorationContainer.ZIndex = CurrentLayerIndex == 4 ? -6 : -3;
            AddChild(_decorationContainer);
            GD.Print($"[TerrainManager] Decoration sprite container created");

            // Runs only after the container has been created and added.
            InitializeDecorationPools();

            // Give the decoration TileMapLayer a TileSet
            if (_decorationLayer == null)
                return;

            // Source id 0 is grass and 1 is deco; cells painted on the decoration layer must use
            // these ids.
            var tileSet = new TileSet();
            tileSet.TileSize = new Vector2I(TileSize, TileSize);

            // Grass TileSet source
            var grassSource = new TileSetAtlasSource();
            grassSource.Texture = _grassTexture;
            grassSource.TextureRegionSize = new Vector2I(TileSize, TileSize);
            tileSet.AddSource(grassSource, 0);

            // Only row 0 of the grass texture becomes tiles, one per variant column.
            int grassCols = _grassTexture.GetWidth() / TileSize;
            for (int i = 0; i < _grassTileVariants && i < grassCols; i++)
            {
                var atlasCoords = new Vector2I(i, 0);
                if (!grassSource.HasTile(atlasCoords))
                {
                    grassSource.CreateTile(atlasCoords);
                }
            }

            // Deco TileSet source (optional)
            if (_decoTexture != null)
            {
                var decoSource = new TileSetAtlasSource();
                decoSource.Texture = _decoTexture;
                decoSource.TextureRegionSize = new Vector2I(TileSize, TileSize);
                tileSet.AddSource(decoSource, 1);

                // Every full TileSize cell of the deco texture becomes a tile; partial edge cells
                // are left out.
                int decoCols = _decoTexture.GetWidth() / TileSize;
                int decoRows = _decoTexture.GetHeight() / TileSize;
                for (int x = 0; x < decoCols; x++)
                {
                    for (int y = 0; y < decoRows; y++)
                    {
                        var coords = new Vector2I(x, y);
                        if (!decoSource.HasTile(coords))
                        {
                            decoSource.CreateTile(coords);
                        }
                    }
                }
                GD.Print($"[TerrainManager] Deco TileSet source added with {decoCols}x{decoRows} tiles");
            }
            else
            {
                GD.PrintErr("[TerrainManager] Could not load Deco.png!");
            }

            // Assigned after both sources are filled, so the layer gets the complete set.
            _decorationLayer.TileSet = tileSet;

            GD.Print($"[TerrainManager] Decoration TileSet created with grass and deco sources");
        }

        /// <summary>
        /// Builds the wind, glow and sparkle materials for decorations, all sampling one noise
        /// texture. The wind shader and the noise texture are required: if either is missing the
        /// method returns before any material is replaced and before SetupDecorationGlow runs.
        /// Grass sways from the bottom (pivot_top false); hanging decorations sway from the top
        /// with more amplitude and slower time.
        /// </summary>
        private void SetupWindShader()
        {
            var windShader = GD.Load<Shader>("res://Shaders/decoration_wind.gdshader");
            if (windShader == null)
            {
                GD.PrintErr("[TerrainManager] Could not load decoration_wind.gdshader!");
                return;
            }
            GD.Print("[TerrainManager] Wind shader loaded successfully");

            var noiseTexture = CreateNoiseImageTexture();
            if (noiseTexture == null)
            {
                GD.PrintErr("[TerrainManager] Failed to create noise texture!");
                return;
            }

            _grassWindMaterial = new ShaderMaterial();
            _grassWindMaterial.Shader = windShader;
            _grassWindMaterial.SetShaderParameter("noise_texture", noiseTexture);
            _grassWindMaterial.SetShaderParameter("amplitude", 8.0f);
            _grassWindMaterial.SetShaderParameter("time_scale", 2.0f);
            _grassWindMaterial.SetShaderParameter("noise_scale", 0.008f);
            _grassWindMaterial.SetShaderParameter("pivot_top", false);

            // Create glowing grass material (wind + plant glow shader)
            var glowGrassShader = GD.Load<Shader>("res://Shaders/void_plant_glow.gdshader");
            // Optional; without this shader _glowGrassWindMaterial keeps its previous value.
            if (glowGrassShader != null)
            {
                _glowGrassWindMaterial = new ShaderMaterial();
                _glowGrassWindMaterial.Shader = glowGrassShader;
                _glowGrassWindMaterial.SetShaderParameter("noise_texture", noiseTexture);
                _glowGrassWindMaterial.SetShaderParameter("amplitude", 8.0f);
                _glowGrassWindMaterial.SetShaderParameter("time_scale", 2.0f);
                _glowGrassWindMaterial.SetShaderParameter("noise_scale", 0.008f);
                _glowGrassWindMaterial.SetShaderParameter("pivot_top", false);
                _glowGrassWindMaterial.SetShaderParameter("glow_color", CurrentLayer.DecorationGlowColor);
                _glowGrassWindMaterial.SetShaderParameter("glow_intensity", 0.38f);
                _glowGrassWindMaterial.SetShaderParameter("pulse_speed", 1.0f);
                _glowGrassWindMaterial.SetShaderParameter("pulse_amount", 0.22f);
                var cm = CurrentLayer.CanvasModulateColor;
                _glowGrassWindMaterial.SetShaderParameter("canvas_modulate", new Vector3(cm.R, cm.G, cm.B));
                // modulate_cancel is 0.7 only on layers flagged GlowIgnoresCanvasModulate,
                // otherwise 0.
                _glowGrassWindMaterial.SetShaderParameter("modulate_cancel", CurrentLayer.GlowIgnoresCanvasModulate ? 0.7f : 0.0f);
                _glowGrassWindMaterial.SetShaderParameter("light_response", 0.10f);
            }

            _hangingWindMaterial = new ShaderMaterial();
            _hangingWindMaterial.Shader = windShader;
            _hangingWindMaterial.SetShaderParameter("noise_texture", noiseTexture);
            _hangingWindMaterial.SetShaderParameter("amplitude", 10.0f);
            _hangingWindMaterial.SetShaderParameter("time_scale", 1.8f);
            _hangingWindMaterial.SetShaderParameter("noise_scale", 0.006f);
            _hangingWindMaterial.SetShaderParameter("pivot_top", true);

            // Create decoration glow materials (glow + sparkle effect)
            // Crystal decorations get a glow + sparkle shimmer without wind
            var crystalGlowShader = GD.Load<Shader>("res://Shaders/mushroom_deco_wind_glow.gdshader");
            if (crystalGlowShader != null)
            {
                _crystalDecoMaterial = new ShaderMaterial();
                _crystalDecoMaterial.Shader = crystalGlowShader;
                _crystalDecoMaterial.SetShaderParameter("noise_texture", noiseTexture);
                var layer = CurrentLayer;
                // Zero amplitude, time and noise scale switch off the sway, leaving only the glow
                // and sparkle.
                _crystalDecoMaterial.SetShaderParameter("amplitude", 0.0f);
                _crystalDecoMaterial.SetShaderParameter("time_scale", 0.0f);
                _crystalDecoMaterial.SetShaderParameter("noise_scale", 0.0f);
                _crystalDecoMaterial.SetShaderParameter("pivot_top", false);
                _crystalDecoMaterial.SetShaderParameter("glow_color", layer.DecorationGlowColor);
                // The glow is doubled on layers with UseDecorationGlow on.
                _crystalDecoMaterial.SetShaderParameter("glow_intensity", layer.UseDecorationGlow ? 0.50f : 0.25f);
                _crystalDecoMaterial.SetShaderParameter("pulse_speed", 1.0f);
                _crystalDecoMaterial.SetShaderParameter("pulse_amount", 0.25f);
                _crystalDecoMaterial.SetShaderParameter("sparkle_intensity", 0.8f);
                _crystalDecoMaterial.SetShaderParameter("sparkle_speed", 4.0f);
                _crystalDecoMaterial.SetShaderParameter("sparkle_density", 10.0f);
                _crystalDecoMaterial.SetShaderParameter("sparkle_color", layer.DecorationGlowColor.Lightened(0.35f));
                GD.Print("[TerrainManager] Crystal decoration glow+sparkle shader created");
            }
            // Same shader file as the crystal material, but with the wind on and a fixed blue glow
            // rather than the layer's colour.
            var mushroomGlowShader = GD.Load<Shader>("res://Shaders/mushroom_deco_wind_glow.gdshader");
            if (mushroomGlowShader != null)
            {
                _mushroomDecoMaterial = new ShaderMaterial();
                _mushroomDecoMaterial.Shader = mushroomGlowShader;
                _mushroomDecoMaterial.SetShaderParameter("noise_texture", noiseTexture);
                _mushroomDecoMaterial.SetShaderParameter("amplitude", 5.0f);
                _mushroomDecoMaterial.SetShaderParameter("time_scale", 1.0f);
                _mushroomDecoMaterial.SetShaderParameter("noise_scale", 0.005f);
                _mushroomDecoMaterial.SetShaderParameter("pivot_top", false);
                _mushroomDecoMaterial.SetShaderParameter("glow_color", new Color(0.3f, 0.6f, 1.0f, 1.0f));
                _mushroomDecoMaterial.SetShaderParameter("glow_intensity", 0.6f);
                _mushroomDecoMaterial.SetShaderParameter("pulse_speed", 1.5f);
                _mushroomDecoMaterial.SetShaderParameter("pulse_amount", 0.2f);
                GD.Print("[TerrainManager] Mushroom decoration glow+wind shader created");
            }
            else
            {
                GD.PrintErr("[TerrainManager] Could not load mushroom_deco_wind_glow.gdshader!");
            }

            GD.Print("[TerrainManager] Wind shader materials created (grass + hanging + mushroom)");

            // Reached only when the wind materials were built.
            SetupDecorationGlow();
        }

        /// <summary>
        /// Builds the tileable noise texture the wind and glow shaders sample as noise_texture,
        /// seeded like the terrain. Each pixel blends the noise at its spot with the noise one
        /// texture size away, so opposite edges meet without a seam.
        /// </summary>
        private ImageTexture CreateNoiseImageTexture()
        {
            // 128×128 RGBA8 without mipmaps.
            const int size = 128;
            var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
            if (image == null)
                return null;

            var noise = new FastNoiseLite
            {
                NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex,
                Seed = (int)NoiseSeed,
                Frequency = 0.05f,
                FractalOctaves = 3
            };
            for (int x = 0; x < size; x++)
            {
                for (int y = 0; y < size; y++)
                {
                    float u = (float)x / size;
                    float v = (float)y / size;
                    // Bilinear blend of four samples, with weights that sum to 1. At x = 0 all
                    // weight is on noise(x, y); at x = 127 almost all is on noise(x - 128, y), the
                    // noise just left of x = 0, so the right edge runs into the left. The same
                    // holds for y, and at x = 64 the two columns count equally.
                    float n = noise.GetNoise2D(x, y) * (1f - u) * (1f - v)
                        + noise.GetNoise2D(x - size, y) * u * (1f - v)
                        + noise.GetNoise2D(x, y - size) * (1f - u) * v
                        + noise.GetNoise2D(x - size, y - size) * u * v;
                    // Because the weights sum to 1, n stays within the noise's -1..1 range; this
                    // maps it to 0..1 grey with full alpha.
                    float value = (n + 1f) * 0.5f;
                    image.SetPixel(x, y, new Color(value, value, value, 1f));
                }
            }
            return ImageTexture.CreateFromImage(image);
        }

        /// <summary>
        /// Creates the halo texture and additive material once; later calls return at once, so
        /// every halo shares these two resources.
        /// </summary>
        private void SetupDecorationGlow()
        {
            if (_decoGlowMaterial != null)
                return;

            // Generate a soft radial gradient texture for the glow halo
            var gradient = new Gradient();
            gradient.SetColor(0, new Color(1f, 1f, 1f, 1f));
            gradient.SetColor(1, new Color(1f, 1f, 1f, 0f));

            // The fill runs from the centre to the bottom middle, so alpha reaches 0 on a circle
            // touching the texture's edges and the corners stay transparent.
            _decoGlowTexture = new GradientTexture2D
            {
                Width = 64,
                Height = 64,
                Fill = GradientTexture2D.FillEnum.Radial,
                FillFrom = new Vector2(0.5f, 0.5f),
                FillTo = new Vector2(0.5f, 1.0f),
                Gradient = gradient
            };

            // Additive blending material
            _decoGlowMaterial = new CanvasItemMaterial();
            _decoGlowMaterial.BlendMode = CanvasItemMaterial.BlendModeEnum.Add;

            GD.Print("[TerrainManager] Decoration glow halo system initialized (additive)");
        }

        /// <summary>
        /// Compensates a color for CanvasModulate scene-color pipeline.
        /// CanvasModulate darkens drawn pixels by its color factor.
        /// To get a target emission: stored = target / modulate.
        /// Clamped to avoid blowout on very dark layers.
        /// </summary>
        private Color CompensateForCanvasModulate(Color c)
        {
            // Each channel is divided by the modulate channel, floored at 0.06 and capped at 6.
            // Example: target R 0.5 with modulate R 0.25 gives 2.0, while modulate R 0.02 uses
            // 0.06 instead, giving 8.33, capped to 6.
            var cm = CurrentLayer.CanvasModulateColor;
            return new Color(
                Mathf.Min(c.R / Mathf.Max(cm.R, 0.06f), 6.0f),
                Mathf.Min(c.G / Mathf.Max(cm.G, 0.06f), 6.0f),
                Mathf.Min(c.B / Mathf.Max(cm.B, 0.06f), 6.0f),
                c.A);
        }

        /// <summary>
        /// Ensures a glow halo as a child of the decoration sprite.
        /// The halo sits behind the sprite (z_index = -1 relative) and uses additive blending.
        /// </summary>
        private void EnsureGlowHalo(Sprite2D sprite, Color color, float intensity, float scaleMul, int spriteW, int spriteH)
        {
            // With glow off for the layer, or before SetupDecorationGlow has run, any existing
            // halo is hidden and kept rather than removed.
            if (!CurrentLayer.UseDecorationGlow || _decoGlowTexture == null || _decoGlowMaterial == null)
            {
                HideGlowHalo(sprite);
                return;
            }

            // Prevent double halos
            Sprite2D? glow = null;
            // A halo is found by its child name, so each sprite holds at most one GlowHalo created
            // here however often it is called.
            foreach (var child in sprite.GetChildren())
            {
                if (child is Sprite2D csp && csp.Name == "GlowHalo")
                {
                    glow = csp;
                    break;
                }
            }

            // Created once per sprite; later calls only update visibility, colour and scale.
            if (glow == null)
            {
                glow = new Sprite2D();
                glow.Name = "GlowHalo";
                glow.Texture = _decoGlowTexture;
                glow.Material = _decoGlowMaterial;
                glow.LightMask = 0; // No Light2D participation
                glow.TextureFilter = CanvasItem.TextureFilterEnum.Linear;
                // Glow sits just behind the parent sprite at the same level
                glow.ZIndex = -1;
                glow.ZAsRelative = true;
                glow.ShowBehindParent = true;
                sprite.AddChild(glow);
            }

            glow.Visible = true;

            // Compensate halo color so its on-screen appearance
            // matches the target glow color regardless of CanvasModulate.
            // Without compensation, dark layers make the halo appear way too dark.
            Color haloColor = CurrentLayer.GlowIgnoresCanvasModulate ? CompensateForCanvasModulate(color) : color;
            // The colour's own alpha is replaced by intensity, which sets the halo's strength.
            glow.Modulate = new Color(haloColor.R, haloColor.G, haloColor.B, intensity);

            // Scale the halo proportionally to the parent sprite so it covers the art
            float target = Mathf.Max(spriteW, spriteH) * scaleMul;
            // Example: a 32×48 sprite with scaleMul 1.5 targets 72 px; divided by the 64 px
            // texture that is a scale of 1.125.
            float glowTextureSize = _decoGlowTexture.GetWidth();
            glow.Scale = new Vector2(target / glowTextureSize, target / glowTextureSize);
        }

        /// <summary>
        /// Hides the halo EnsureGlowHalo added, keeping it for reuse; a sprite without one is left
        /// alone.
        /// </summary>
        private static void HideGlowHalo(Sprite2D sprite)
        {
            // Hides every child named GlowHalo.
            foreach (var child in sprite.GetChildren())
            {
                if (child is Sprite2D glow && glow.Name == "GlowHalo")
                    glow.Visible = false;
            }
        }
    }
}
