using Godot;

namespace MiningGame
{
    public partial class TerrainManager
    {
        /// <summary>
        /// Sets up far tileable parallax background layers
        /// </summary>
        private void SetupFarTileableParallax()
        {
            var config = CurrentLayer;

            // Reset sparkle camera-delta tracking + fog scroll accumulators so a
            // fresh scene's first frame snaps backdrop to camera and starts fog anew.
            _fogScrollPos = Vector2.Zero;
            _fogMidScrollPos = Vector2.Zero;
            // Clearing this flag makes the next UpdateCameraGluedBackdrops treat the camera
            // movement as zero instead of measuring it against the previous scene's last centre.
            _backdropCenterValid = false;

            if (string.IsNullOrEmpty(config.FarParallaxTexturePath))
            {
                GD.Print($"[TerrainManager] No far parallax texture for {config.Name}");
                // Still set up sparkles even without a far parallax texture
                if (config.UseParallaxSparkles)
                {
                    SetupParallaxSparkles();
                }
                if (config.UseParallaxRain)
                {
                    SetupParallaxRain();
                }
                if (config.UseParallaxFog)
                {
                    SetupParallaxFog();
                }
                return;
            }

            // Load the far parallax texture
            var farTileableTexture = GD.Load<Texture2D>(config.FarParallaxTexturePath);
            if (farTileableTexture == null)
            {
                GD.PrintErr($"[TerrainManager] Could not load far parallax texture: {config.FarParallaxTexturePath}");
                // A failed load returns here, so no sparkles, rain or fog are set up, unlike the
                // empty-path branch above.
                return;
            }

            // Stored for UpdateCameraGluedBackdrops, which multiplies the camera centre by it
            // every frame.
            _farParallaxScrollScale = config.FarParallaxScrollScale;

            // Create parallax container for tileable texture
            _parallaxFarTileable = new Node2D();
            _parallaxFarTileable.Name = "ParallaxFarTileable";
            _parallaxFarTileable.ZIndex = -20; // Well behind - far background

            _farTileableBackground = new Sprite2D();
            _farTileableBackground.Name = "FarTileableSprite";
            _farTileableBackground.Texture = farTileableTexture;
            _farTileableBackground.Centered = false;
            _farTileableBackground.TextureFilter = CanvasItem.TextureFilterEnum.Nearest; // Pixel-perfect
            _farTileableBackground.Scale = new Vector2(1f, 1f); // No scaling - keep original size
            _farTileableBackground.LightMask = 0; // Not affected by lighting
            _farTileableBackground.TextureRepeat = CanvasItem.TextureRepeatEnum.Enabled; // Texture tiles
            // Region mode together with Repeat lets RegionRect be larger than the texture and tile
            // it, which the per-frame update relies on.
            _farTileableBackground.RegionEnabled = true; // Enable region for tiling

            // Set modulate
            _farTileableBackground.Modulate = config.FarParallaxModulate;

            // Background is glued to the camera (see UpdateCameraGluedBackdrops) — never parent to Player,
            // or the layer follows ship roll and “turns” the backdrop.
            _parallaxFarTileable.TopLevel = true;

            _parallaxFarTileable.AddChild(_farTileableBackground);
            AddChild(_parallaxFarTileable);
            // Moving the layer to index 0 draws it before its siblings when z-indices tie. Layers
            // created later are moved to index 0 again and end up ahead of this one in child
            // order.
            MoveChild(_parallaxFarTileable, 0);

            GD.Print($"[TerrainManager] Far tileable parallax created for {config.Name}:");
            GD.Print($"  - Texture: {config.FarParallaxTexturePath} ({farTileableTexture.GetWidth()}x{farTileableTexture.GetHeight()})");
            GD.Print($"  - Scroll scale: {config.FarParallaxScrollScale}");
            GD.Print($"  - Z-Index: {_parallaxFarTileable.ZIndex}");

            // Second far parallax
            if (!string.IsNullOrEmpty(config.FarParallax2TexturePath))
            {
                var tex2 = GD.Load<Texture2D>(config.FarParallax2TexturePath);
                if (tex2 != null)
                {
                    // Only set when the second texture loads; UpdateCameraGluedBackdrops reads it
                    // only when this layer exists.
                    _farParallax2ScrollScale = config.FarParallax2ScrollScale;
                    _parallaxFarTileable2 = new Node2D();
                    _parallaxFarTileable2.Name = "ParallaxFarTileable2";
                    // At -22 this layer sits behind the first far layer at -20 and in front of the
                    // third at -24.
                    _parallaxFarTileable2.ZIndex = -22;

                    _farTileableBackground2 = new Sprite2D();
                    _farTileableBackground2.Name = "FarTileableSprite2";
                    _farTileableBackground2.Texture = tex2;
                    _farTileableBackground2.Centered = false;
                    _farTileableBackground2.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
                    _farTileableBackground2.Scale = new Vector2(1f, 1f);
                    _farTileableBackground2.LightMask = 0;
                    _farTileableBackground2.TextureRepeat = CanvasItem.TextureRepeatEnum.Enabled;
                    _farTileableBackground2.RegionEnabled = true;
                    _farTileableBackground2.Modulate = config.FarParallax2Modulate;

                    _parallaxFarTileable2.TopLevel = true;
                    _parallaxFarTileable2.AddChild(_farTileableBackground2);
                    AddChild(_parallaxFarTileable2);
                    MoveChild(_parallaxFarTileable2, 0);

                    GD.Print($"[TerrainManager] Second far tileable parallax created:");
                    GD.Print($"  - Texture: {config.FarParallax2TexturePath} ({tex2.GetWidth()}x{tex2.GetHeight()})");
                    GD.Print($"  - Scroll scale: {config.FarParallax2ScrollScale}");
                    GD.Print($"  - Z-Index: {_parallaxFarTileable2.ZIndex}");
                }
                else
                {
                    GD.PrintErr($"[TerrainManager] Could not load second far parallax texture: {config.FarParallax2TexturePath}");
                }
            }

            // Third background — camera-glued, not scrolled with the camera.
            // Positioned behind the other far layers so they stack in front of it.
            if (!string.IsNullOrEmpty(config.FarParallax3TexturePath))
            {
                var tex3 = GD.Load<Texture2D>(config.FarParallax3TexturePath);
                if (tex3 != null)
                {
                    _parallaxFarTileable3 = new Node2D();
                    _parallaxFarTileable3.Name = "ParallaxFarTileable3";
                    _parallaxFarTileable3.ZIndex = -24; // Behind the other two far layers
                    _parallaxFarTileable3.TopLevel = true;

                    _farTileableBackground3 = new Sprite2D();
                    _farTileableBackground3.Name = "FarTileableSprite3";
                    _farTileableBackground3.Texture = tex3;
                    _farTileableBackground3.Centered = false;
                    _farTileableBackground3.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
                    _farTileableBackground3.Scale = new Vector2(1f, 1f);
                    _farTileableBackground3.LightMask = 0;
                    // Keep Repeat enabled so RegionRect can extend past the source image's native size
                    // when zoomed out — otherwise the sprite clips at the texture's edge and the corners go black.
                    _farTileableBackground3.TextureRepeat = CanvasItem.TextureRepeatEnum.Enabled;
                    _farTileableBackground3.RegionEnabled = true;
                    _farTileableBackground3.Modulate = config.FarParallax3Modulate;

                    _parallaxFarTileable3.AddChild(_farTileableBackground3);
                    AddChild(_parallaxFarTileable3);
                    MoveChild(_parallaxFarTileable3, 0);

                    GD.Print($"[TerrainManager] Third background created (camera-glued, no slip):");
                    GD.Print($"  - Texture: {config.FarParallax3TexturePath} ({tex3.GetWidth()}x{tex3.GetHeight()})");
                    GD.Print($"  - Z-Index: {_parallaxFarTileable3.ZIndex}");
                }
                else
                {
                    GD.PrintErr($"[TerrainManager] Could not load third background texture: {config.FarParallax3TexturePath}");
                }
            }

            // Set up parallax shader sparkle layers
            if (config.UseParallaxSparkles)
            {
                SetupParallaxSparkles();
            }

            // Set up parallax rain layer
            if (config.UseParallaxRain)
            {
                SetupParallaxRain();
            }

            // Fog overlay
            if (config.UseParallaxFog)
            {
                SetupParallaxFog();
            }
        }

        /// <summary>
        /// Sets up per-pixel parallax sparkle layers using a shader.
        /// Three ColorRect layers with different ScrollScale values create depth:
        /// back layer scrolls at 0.5x, front layer at 0.6x, near layer at 0.8x.
        /// All sparkles are subtle and ambient — no bright stars.
        /// </summary>
        private void SetupParallaxSparkles()
        {
            var config = CurrentLayer;

            var shader = GD.Load<Shader>("res://Shaders/parallax_sparkle.gdshader");
            if (shader == null)
            {
                GD.PrintErr("[TerrainManager] Could not load parallax sparkle shader!");
                return;
            }

            // Name, z-index, scroll scale, density multiplier, arm length multiplier, seed offset
            var layerDefs = new[] {
                ("ParallaxSparkleBack",  -23, 0.5f,  0.85f, 0.55f, new Vector2(0, 0)),
                ("ParallaxSparkleFront", -21, 0.6f,  1.0f,  0.85f, new Vector2(173, 91)),
                ("ParallaxSparkleNear",  -17, 0.8f, 0.85f,  1.1f,  new Vector2(311, 47)),
            };

            foreach (var (name, zIndex, scrollScale, densityMult, lengthMult, seedOffset) in layerDefs)
            {
                // Each layer needs its own material because its density, arm length and seed
                // differ. A shared material would give every layer the same values.
                var mat = new ShaderMaterial();
                mat.Shader = shader;
                mat.SetShaderParameter("pixel_size", config.ParallaxSparklePixelSize);
                mat.SetShaderParameter("cell_size", config.ParallaxSparkleCellSize);
                // The per-layer multiplier can push density out of range, so it is clamped to
                // 0..1. For example, 1.0 × 1.0 stays at 1 and 0.5 × 0.85 gives 0.425.
                mat.SetShaderParameter("density", Mathf.Clamp(config.ParallaxSparkleDensity * densityMult, 0f, 1f));
                mat.SetShaderParameter("twinkle_speed", config.ParallaxSparkleTwinkleSpeed);
                mat.SetShaderParameter("sparkle_color_a", config.ParallaxSparkleColorWhite);
                mat.SetShaderParameter("sparkle_color_b", config.ParallaxSparkleColorPurple);
                mat.SetShaderParameter("sparkle_color_c", config.ParallaxSparkleColorPink);
                mat.SetShaderParameter("white_weight", config.ParallaxSparkleWhiteWeight);
                mat.SetShaderParameter("purple_weight", config.ParallaxSparklePurpleWeight);
                mat.SetShaderParameter("arm_length_min", config.ParallaxSparkleArmLengthMin);
                mat.SetShaderParameter("arm_length_max", config.ParallaxSparkleArmLengthMax * lengthMult);
                mat.SetShaderParameter("rect_size", new Vector2(1920, 1080));
                // Each layer gets a different seed offset so the layers do not show the same
                // sparkle pattern on top of each other.
                mat.SetShaderParameter("seed_offset", seedOffset);

                // Create Parallax2D container — camera-aware infinite scrolling
                var parallaxContainer = new Parallax2D();
                parallaxContainer.Name = name + "Container";
                // Lower scroll scales move less with the camera and so read as farther away. The
                // back layer at 0.5 has the lowest z and the near layer at 0.8 the highest.
                parallaxContainer.ScrollScale = new Vector2(scrollScale, scrollScale);
                parallaxContainer.ZIndex = zIndex;
                parallaxContainer.TopLevel = true;
                parallaxContainer.RepeatSize = new Vector2(1920, 1080);
                // The 1920x1080 tile is repeated so the layer still fills the view when the camera
                // is zoomed out.
                parallaxContainer.RepeatTimes = 25;

                var parallaxRect = new ColorRect();
                parallaxRect.Name = name;
                parallaxRect.Material = mat;
                parallaxRect.MouseFilter = Control.MouseFilterEnum.Ignore;
                parallaxRect.Size = new Vector2(1920, 1080);
                parallaxRect.LightMask = 0;

                parallaxContainer.AddChild(parallaxRect);
                AddChild(parallaxContainer);
                // Kept in a list so the sparkle layers can be reached after setup.
                _parallaxSparkleLayers.Add(parallaxContainer);

                GD.Print($"[TerrainManager] Parallax sparkle layer: {name} z={zIndex} scroll={scrollScale}");
            }

            // Foreground sparkle layer (z=-1, between background and tiles)
            SetupForegroundSparkleLayer(shader);
        }

        /// <summary>
        /// Sets up a foreground sparkle layer drawn just behind the tile layer.
        /// Uses a Node2D follower (snaps to camera) with world-locked ColorRect inside.
        /// </summary>
        private void SetupForegroundSparkleLayer(Shader sparkleShader)
        {
            var config = CurrentLayer;

            _foregroundSparkleMaterial = new ShaderMaterial();
            _foregroundSparkleMaterial.Shader = sparkleShader;
            _foregroundSparkleMaterial.SetShaderParameter("pixel_size", config.ParallaxSparklePixelSize);
            _foregroundSparkleMaterial.SetShaderParameter("cell_size", config.ParallaxSparkleCellSize);
            // The foreground layer is thinner than the background layers, at 0.7 of the configured
            // density, and is clamped to 0..1 the same way.
            _foregroundSparkleMaterial.SetShaderParameter("density", Mathf.Clamp(config.ParallaxSparkleDensity * 0.7f, 0f, 1f));
            _foregroundSparkleMaterial.SetShaderParameter("twinkle_speed", config.ParallaxSparkleTwinkleSpeed);
            _foregroundSparkleMaterial.SetShaderParameter("sparkle_color_a", config.ParallaxSparkleColorWhite);
            _foregroundSparkleMaterial.SetShaderParameter("sparkle_color_b", config.ParallaxSparkleColorPurple);
            _foregroundSparkleMaterial.SetShaderParameter("sparkle_color_c", config.ParallaxSparkleColorPink);
            _foregroundSparkleMaterial.SetShaderParameter("white_weight", config.ParallaxSparkleWhiteWeight);
            _foregroundSparkleMaterial.SetShaderParameter("purple_weight", config.ParallaxSparklePurpleWeight);
            _foregroundSparkleMaterial.SetShaderParameter("arm_length_min", config.ParallaxSparkleArmLengthMin);
            _foregroundSparkleMaterial.SetShaderParameter("arm_length_max", config.ParallaxSparkleArmLengthMax * 0.75f);
            _foregroundSparkleMaterial.SetShaderParameter("rect_size", new Vector2(1920, 1080));
            // Its own seed offset keeps its pattern distinct from the three background layers.
            _foregroundSparkleMaterial.SetShaderParameter("seed_offset", new Vector2(523, 211));
            _foregroundSparkleMaterial.SetShaderParameter("world_offset", Vector2.Zero);

            // Follower container — snaps to camera (no parallax lag)
            _foregroundSparkleContainer = new Node2D();
            _foregroundSparkleContainer.Name = "ParallaxSparkleForegroundContainer";
            // At z = -1 it draws after every backdrop layer but before z = 0 content.
            _foregroundSparkleContainer.ZIndex = -1;
            _foregroundSparkleContainer.TopLevel = true;

            _foregroundSparkleRect = new ColorRect();
            _foregroundSparkleRect.Name = "ParallaxSparkleForeground";
            _foregroundSparkleRect.Material = _foregroundSparkleMaterial;
            _foregroundSparkleRect.MouseFilter = Control.MouseFilterEnum.Ignore;
            _foregroundSparkleRect.Size = new Vector2(1920, 1080);
            _foregroundSparkleRect.LightMask = 0;

            _foregroundSparkleContainer.AddChild(_foregroundSparkleRect);
            AddChild(_foregroundSparkleContainer);

            // Positions the layer right away so its first drawn frame already matches the camera
            // instead of sitting at the world origin.
            UpdateForegroundSparklePosition();

            GD.Print("[TerrainManager] Foreground sparkle layer (world-locked) created at z=-1");
        }

        /// <summary>
        /// Snaps the foreground sparkle container to the camera each frame.
        /// The shader gets a world offset so sparkles stay anchored to world coords.
        /// </summary>
        private void UpdateForegroundSparklePosition()
        {
            // This method can run before the foreground layer exists or when sparkles are off, so
            // it does nothing until all three parts are set.
            if (_foregroundSparkleContainer == null || _foregroundSparkleRect == null || _foregroundSparkleMaterial == null)
                return;

            var camera = GetViewport()?.GetCamera2D();
            if (camera == null)
                return;

            var camGlobal = camera.GlobalPosition;
            // Falls back to 1920x1080 when there is no viewport.
            var vp = GetViewport()?.GetVisibleRect().Size ?? new Vector2(1920, 1080);
            // This is the world position of the view's top-left corner, taken from the camera
            // centre minus half the viewport.
            var worldOffset = camGlobal - vp * 0.5f;

            // Snap container to camera
            _foregroundSparkleContainer.GlobalPosition = worldOffset;

            // Resize ColorRect to match viewport
            if (_foregroundSparkleRect.Size != vp)
            {
                _foregroundSparkleRect.Size = vp;
                _foregroundSparkleMaterial.SetShaderParameter("rect_size", vp);
            }

            // World offset → sparkles don't slide
            _foregroundSparkleMaterial.SetShaderParameter("world_offset", worldOffset);
        }

        // The backdrop and fog are glued to the camera instead of relying on Parallax2D, which lagged the
        // camera and caused visible slip during fast motion. The containers cover the zoomed screen plus a
        // 256px margin on every side; fog scrolling is driven through the shader's `pos` uniform.

        /// <summary>
        /// Glues the backdrop layers and fog containers to the camera each physics frame.
        /// Replaces Parallax2D anchoring that lagged the camera and caused backdrop slip.
        /// </summary>
        private void UpdateCameraGluedBackdrops()
        {
            // Nothing to align when no glued layer was created, for example when the level has no
            // far textures and no fog.
            if (_parallaxFogContainer == null
                && _parallaxFogMidContainer == null
                && _parallaxFarTileable == null
                && _parallaxFarTileable2 == null
                && _parallaxFarTileable3 == null)
            {
                return;
            }

            var camera = GetViewport()?.GetCamera2D();
            if (camera == null)
            {
                return;
            }

            Vector2 center = camera.GetScreenCenterPosition();
            var viewportSize = GetViewport()?.GetVisibleRect().Size ?? new Vector2(1920, 1080);
            var zoom = camera.Zoom;
            // Works out the world-space area the camera shows. The zoom is floored at 0.01 to
            // avoid dividing by zero. For example, a 1920x1080 viewport at zoom 0.5 covers
            // 3840x2160 world pixels.
            Vector2 screenSize = new Vector2(
                viewportSize.X / Mathf.Max(zoom.X, 0.01f),
                viewportSize.Y / Mathf.Max(zoom.Y, 0.01f)
            );
            Vector2 extent = new Vector2(256f, 256f);
            // Adds a 256px margin on every side. With the 3840x2160 example this gives a 4352x2672
            // container, so edges stay covered during fast motion.
            Vector2 containerSize = screenSize + extent * 2f;
            // Places the top-left corner so the container is centred on the camera's screen
            // centre.
            Vector2 containerPos = center - containerSize * 0.5f;
            // On the first frame after setup the delta is zero rather than the jump from the
            // previous scene's camera position, because setup clears _backdropCenterValid. This
            // keeps the fog from leaping on a scene change.
            Vector2 cameraDelta = _backdropCenterValid ? center - _backdropLastCenter : Vector2.Zero;
            // The stored centre becomes the baseline for the next frame's delta.
            _backdropLastCenter = center;
            _backdropCenterValid = true;

            if (_parallaxFogContainer != null && _parallaxFogLayer != null)
            {
                _parallaxFogContainer.GlobalPosition = containerPos;
                if (_parallaxFogLayer.Size != containerSize)
                {
                    _parallaxFogLayer.Size = containerSize;
                }
                // Turns the camera's world-pixel movement into fog texture units, so the fog
                // drifts by the same fraction of its texture as the camera moves across the
                // container. For example, with a 2432px wide container, a resolution of 512 and a
                // 100px move, the result is 100 * 512 / 2432 ≈ 21.05 units before the front scroll
                // factor. The Max(…, 1) guards against a zero-size container.
                _fogScrollPos += new Vector2(cameraDelta.X * FogTextureResolution / Mathf.Max(containerSize.X, 1f),
                    cameraDelta.Y * FogTextureResolution / Mathf.Max(containerSize.Y, 1f)) * ParallaxFogFrontScroll;
                // PosMod keeps the accumulator inside [0, FogTextureResolution) even after moving
                // left or up, where the value would go negative. Without it the value would grow
                // without bound over long play and lose float precision.
                _fogScrollPos = new Vector2(Mathf.PosMod(_fogScrollPos.X, FogTextureResolution),
                    Mathf.PosMod(_fogScrollPos.Y, FogTextureResolution));
                _fogMaterial?.SetShaderParameter("pos", _fogScrollPos);
            }

            if (_parallaxFogMidContainer != null && _parallaxFogMidLayer != null)
            {
                _parallaxFogMidContainer.GlobalPosition = containerPos;
                if (_parallaxFogMidLayer.Size != containerSize)
                {
                    _parallaxFogMidLayer.Size = containerSize;
                }
                // Uses the same conversion as the front fog, with the mid scroll factor, so the
                // two fog layers drift at different rates for depth.
                _fogMidScrollPos += new Vector2(cameraDelta.X * FogTextureResolution / Mathf.Max(containerSize.X, 1f),
                    cameraDelta.Y * FogTextureResolution / Mathf.Max(containerSize.Y, 1f)) * ParallaxFogMidScroll;
                // Wraps the mid fog accumulator the same way as the front one.
                _fogMidScrollPos = new Vector2(Mathf.PosMod(_fogMidScrollPos.X, FogTextureResolution),
                    Mathf.PosMod(_fogMidScrollPos.Y, FogTextureResolution));
                _fogMidMaterial?.SetShaderParameter("pos", _fogMidScrollPos);
            }

            if (_parallaxFarTileable != null && _farTileableBackground != null)
            {
                _parallaxFarTileable.GlobalPosition = containerPos;
                // Scale stays at one because the region size is already in world pixels; any other
                // scale would stretch the texture and break the alignment with containerPos.
                _farTileableBackground.Scale = Vector2.One;
                // Scrolls by moving the sampled region, not the node. The origin is the camera
                // centre scaled by the layer's scroll scale, wrapped into one texture tile, then
                // shifted back by half the container so the region is centred. With a scale of
                // 0.2, centre x = 5000 and a 640px wide texture, 1000 wraps to 360. Because the
                // texture repeats, wrapping does not change what is drawn; it only keeps the
                // coordinates small.
                _farTileableBackground.RegionRect = new Rect2(
                    WrapRegionOrigin(center * _farParallaxScrollScale, _farTileableBackground.Texture) - containerSize * 0.5f,
                    containerSize);
            }
            if (_parallaxFarTileable2 != null && _farTileableBackground2 != null)
            {
                _parallaxFarTileable2.GlobalPosition = containerPos;
                _farTileableBackground2.Scale = Vector2.One;
                _farTileableBackground2.RegionRect = new Rect2(
                    WrapRegionOrigin(center * _farParallax2ScrollScale, _farTileableBackground2.Texture) - containerSize * 0.5f,
                    containerSize);
            }
            if (_parallaxFarTileable3 != null && _farTileableBackground3 != null)
            {
                _parallaxFarTileable3.GlobalPosition = containerPos;
                _farTileableBackground3.Scale = Vector2.One;
                // Named FarTileable3, but this backdrop should not scroll. Glue one image around the
                // camera instead of moving through the texture when the player moves.
                _farTileableBackground3.RegionRect = new Rect2(-containerSize * 0.5f, containerSize);
            }
        }

        /// <summary>
        /// Wraps a region origin into a single texture tile on each axis. A null or zero-size
        /// texture returns the origin unchanged, because it has no tile size to wrap by.
        /// </summary>
        private static Vector2 WrapRegionOrigin(Vector2 origin, Texture2D? texture)
        {
            if (texture == null)
            {
                return origin;
            }

            Vector2 textureSize = texture.GetSize();
            if (textureSize.X <= 0 || textureSize.Y <= 0)
            {
                return origin;
            }

            // PosMod rather than % keeps negative origins in [0, size), so moving left or up does
            // not flip which part of the tile is shown.
            return new Vector2(
                Mathf.PosMod(origin.X, textureSize.X),
                Mathf.PosMod(origin.Y, textureSize.Y));
        }

        // ===== SETUP SPACEY RAIN =====
        /// <summary>
        /// Sets up a parallax layer with directional rain streaks.
        /// Rain is purely atmospheric — no collision, drawn behind gameplay.
        /// </summary>
        private void SetupParallaxRain()
        {
            var config = CurrentLayer;

            var shader = GD.Load<Shader>("res://Shaders/rain.gdshader");
            if (shader == null)
            {
                GD.PrintErr("[TerrainManager] Could not load rain shader!");
                return;
            }

            _rainMaterial = new ShaderMaterial();
            _rainMaterial.Shader = shader;
            _rainMaterial.SetShaderParameter("rain_speed", config.RainSpeed);
            _rainMaterial.SetShaderParameter("rain_density", config.RainDensity);
            _rainMaterial.SetShaderParameter("rain_angle", config.RainAngle);
            _rainMaterial.SetShaderParameter("drop_length", config.RainDropLength);
            _rainMaterial.SetShaderParameter("drop_thickness", config.RainDropThickness);
            _rainMaterial.SetShaderParameter("rain_color", config.RainColor);
            _rainMaterial.SetShaderParameter("layer_count", 3.0f);
            // Tells the shader the rect size, which matches the 1920x1080 rect below.
            _rainMaterial.SetShaderParameter("screen_size", new Vector2(1920, 1080));

            // Create Parallax2D container — no ScrollScale so it doesn't push the viewport left
            _parallaxRainContainer = new Parallax2D();
            _parallaxRainContainer.Name = "ParallaxRainContainer";
            // A scroll scale of zero keeps the rain from moving with the camera.
            _parallaxRainContainer.ScrollScale = new Vector2(0f, 0f);  // Static
            // At -19 the rain sits in front of the first far background at -20 and behind gameplay
            // at 0.
            _parallaxRainContainer.ZIndex = -19; // Between background (-20) and game (0)
            _parallaxRainContainer.TopLevel = true;
            _parallaxRainContainer.RepeatSize = new Vector2(1920, 1080);
            // A single copy is enough because the rain rect is one screen-sized area.
            _parallaxRainContainer.RepeatTimes = 1; // Single covering rect

            // Create ColorRect with rain shader
            _parallaxRainLayer = new ColorRect();
            _parallaxRainLayer.Name = "ParallaxRainLayer";
            _parallaxRainLayer.Material = _rainMaterial;
            _parallaxRainLayer.MouseFilter = Control.MouseFilterEnum.Ignore;
            // The rect is sized to match the screen_size uniform given to the shader.
            _parallaxRainLayer.Size = new Vector2(1920, 1080);

            _parallaxRainContainer.AddChild(_parallaxRainLayer);
            AddChild(_parallaxRainContainer);

            GD.Print($"[TerrainManager] Parallax rain layer created:");
            GD.Print($"  - Density: {config.RainDensity}");
            GD.Print($"  - Speed: {config.RainSpeed}");
            GD.Print($"  - Color: {config.RainColor}");
            GD.Print($"  - Z-Index: -19");
        }
    }
}
