/*
 * Builds the ambient atmosphere for the current terrain layer: shader-driven fog overlays, several
 * GPU particle systems and hovering bug sprites placed near decorations. SetupParallaxFog is the
 * entry point for most of it. It loads the fog shader, builds a front fog and an optional mid fog,
 * then calls the particle and water-overlay setups that the layer's flags turn on. If the shader
 * fails to load, none of those later effects are created. Ambient bugs are set up separately by
 * SetupAmbientBugs, which discards the previous bugs and places new ones on empty tiles.
 * UpdateAmbientBugs must then be called each frame to move and animate them.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiningGame
{
    public partial class TerrainManager : Node2D
    {
        private void SetupParallaxFog()
        {
            // Every fog and particle value below comes from this one layer config, so calling this
            // again after the layer changes builds effects for the new layer.
            var layerConfig = CurrentLayer;
            
            var fogShader = GD.Load<Shader>("res://Assets/Shaders/fog.gdshader");
            // Returning here skips the fog and also the particle and water setups further down,
            // because they are only reached from the end of this method.
            if (fogShader == null)
            {
                GD.PrintErr("[TerrainManager] Could not load fog shader!");
                return;
            }
            
            // Two seamless 2048x2048 noise textures are fed to the shader as "noise" and "noise2".
            // Seamless makes them tile without visible edges. The lower-frequency, three-octave
            // one gives broad shapes and the second gives finer detail. Both fog layers share
            // these same two textures.
            var noiseTexture = new NoiseTexture2D();
            var fastNoise = new FastNoiseLite();
            fastNoise.Frequency = 0.003f;
            fastNoise.FractalOctaves = 3;
            noiseTexture.Width = 2048;
            noiseTexture.Height = 2048;
            noiseTexture.Noise = fastNoise;
            noiseTexture.Seamless = true;
            
            var noiseTexture2 = new NoiseTexture2D();
            var fastNoise2 = new FastNoiseLite();
            fastNoise2.Frequency = 0.005f;
            fastNoise2.FractalOctaves = 2;
            noiseTexture2.Width = 2048;
            noiseTexture2.Height = 2048;
            noiseTexture2.Noise = fastNoise2;
            noiseTexture2.Seamless = true;
            
            // Kept in a field so the shader parameters, such as "pos" or "density", can be changed
            // after setup.
            _fogMaterial = new ShaderMaterial();
            _fogMaterial.Shader = fogShader;
            _fogMaterial.SetShaderParameter("pos", new Vector2(0, 0));
            _fogMaterial.SetShaderParameter("textureResolution", FogTextureResolution);
            _fogMaterial.SetShaderParameter("moveDir", new Vector2(0.3f, 0.1f));
            _fogMaterial.SetShaderParameter("noise", noiseTexture);
            _fogMaterial.SetShaderParameter("noise2", noiseTexture2);
            _fogMaterial.SetShaderParameter("density", layerConfig.ParallaxFogDensity);
            
            _parallaxFogContainer = new Node2D();
            _parallaxFogContainer.Name = "ParallaxFogFrontContainer";
            // TopLevel means the container does not inherit this node's transform, so its position
            // is independent of the terrain. A ZIndex of -18 sits above the mid fog at -21.
            _parallaxFogContainer.ZIndex = -18;
            _parallaxFogContainer.TopLevel = true;
            
            _parallaxFogLayer = new ColorRect();
            _parallaxFogLayer.Name = "ParallaxFogFront";
            _parallaxFogLayer.Material = _fogMaterial;
            _parallaxFogLayer.SelfModulate = layerConfig.ParallaxFogColor;
            // Ignoring the mouse stops this full-size ColorRect from swallowing clicks meant for
            // the game underneath it.
            _parallaxFogLayer.MouseFilter = Control.MouseFilterEnum.Ignore;
            // The front fog sits in light mask 1, like the particle layers, while the mid fog
            // below uses mask 0.
            _parallaxFogLayer.LightMask = 1;
            _parallaxFogLayer.Size = new Vector2(1920, 1080);
            
            _parallaxFogContainer.AddChild(_parallaxFogLayer);
            AddChild(_parallaxFogContainer);
            
            GD.Print("[TerrainManager] Front parallax fog layer created:");
            GD.Print($"  - Color: {layerConfig.ParallaxFogColor}");
            GD.Print("  - Z-Index: -18");

            // The mid fog is built only when its configured colour has a visible alpha. A layer
            // config with a fully transparent mid colour therefore gets just the front fog.
            if (layerConfig.ParallaxFogMidColor.A > 0.001f)
            {
                _fogMidMaterial = new ShaderMaterial();
                _fogMidMaterial.Shader = fogShader;
                _fogMidMaterial.SetShaderParameter("pos", new Vector2(0, 0));
                _fogMidMaterial.SetShaderParameter("textureResolution", FogTextureResolution);
                // A smaller move direction than the front layer's (0.3, 0.1) makes this deeper
                // layer drift more slowly.
                _fogMidMaterial.SetShaderParameter("moveDir", new Vector2(0.2f, 0.07f));
                _fogMidMaterial.SetShaderParameter("noise", noiseTexture);
                _fogMidMaterial.SetShaderParameter("noise2", noiseTexture2);
                _fogMidMaterial.SetShaderParameter("density", layerConfig.ParallaxFogMidDensity);

                _parallaxFogMidContainer = new Node2D();
                _parallaxFogMidContainer.Name = "ParallaxFogMidContainer";
                _parallaxFogMidContainer.ZIndex = -21;
                _parallaxFogMidContainer.TopLevel = true;

                _parallaxFogMidLayer = new ColorRect();
                _parallaxFogMidLayer.Name = "ParallaxFogMid";
                _parallaxFogMidLayer.Material = _fogMidMaterial;
                _parallaxFogMidLayer.SelfModulate = layerConfig.ParallaxFogMidColor;
                _parallaxFogMidLayer.MouseFilter = Control.MouseFilterEnum.Ignore;
                // A light mask of 0 keeps Light2D nodes that work on mask 1 from lighting this
                // layer.
                _parallaxFogMidLayer.LightMask = 0;
                _parallaxFogMidLayer.Size = new Vector2(1920, 1080);

                _parallaxFogMidContainer.AddChild(_parallaxFogMidLayer);
                AddChild(_parallaxFogMidContainer);

                GD.Print("[TerrainManager] Mid parallax fog layer created (between bg2 and bg1):");
                GD.Print($"  - Color: {layerConfig.ParallaxFogMidColor}");
                GD.Print("  - Z-Index: -21");
            }

            // Each effect below is independent and driven by its own flag, so a layer can combine
            // any of them.
            if (layerConfig.UseFloatingParticles)
            {
                SetupFloatingParticles();
            }

            if (layerConfig.UseSporeParticles)
            {
                SetupSporeParticles();
            }

            if (layerConfig.UseEmberParticles)
            {
                SetupEmberParticles();
            }

            if (layerConfig.UseSparkleParticles)
            {
                SetupSparkleParticles();
            }

            if (layerConfig.UseWaterOverlay)
            {
                SetupWaterOverlay();
            }
        }


        private void SetupFloatingParticles()
        {
            var config = CurrentLayer;
            
            // One GPU particle system of 150 soft dots, top-level at the same ZIndex (-18) as the
            // front fog.
            _floatingParticles = new GpuParticles2D();
            _floatingParticles.Name = "FloatingParticles";
            _floatingParticles.ZIndex = -18;
            _floatingParticles.TopLevel = true;
            
            _floatingParticles.Amount = 150;
            _floatingParticles.Lifetime = 8.0;
            // Preprocess simulates 4 seconds, half the 8-second lifetime, before the first frame,
            // so the motes are already spread out when the layer appears.
            _floatingParticles.Preprocess = 4.0;
            _floatingParticles.SpeedScale = 0.8;
            _floatingParticles.Explosiveness = 0f;
            _floatingParticles.Randomness = 1f;
            
            var processMaterial = new ParticleProcessMaterial();
            processMaterial.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box;
            // Box extents are half-sizes, so 960x540 emits over a 1920x1080 area matching the fog
            // rectangle's size.
            processMaterial.EmissionBoxExtents = new Vector3(960, 540, 0);
            processMaterial.Direction = new Vector3(0, -1, 0);
            processMaterial.Spread = 20f;
            processMaterial.InitialVelocityMin = 15f;
            processMaterial.InitialVelocityMax = 35f;
            // A negative Y is upward in Godot 2D. Together with the upward direction and 20
            // degrees of spread, the motes drift slowly up at 15 to 35 px/s.
            processMaterial.Gravity = new Vector3(0, -5, 0);
            processMaterial.ScaleMin = 0.5f;
            processMaterial.ScaleMax = 1.5f;
            processMaterial.Color = config.FloatingParticleColor;
            
            // This alpha curve fades each particle in over the first 10% of its life and out over
            // the last 10%. With an 8-second lifetime, that is 0.8 s in and 0.8 s out, at full
            // opacity between.
            var alphaGradient = new Gradient();
            alphaGradient.SetColor(0, new Color(1, 1, 1, 0));
            alphaGradient.SetColor(1, new Color(1, 1, 1, 0));
            alphaGradient.AddPoint(0.1f, new Color(1, 1, 1, 1));
            alphaGradient.AddPoint(0.9f, new Color(1, 1, 1, 1));
            var alphaGradientTexture = new GradientTexture1D();
            alphaGradientTexture.Gradient = alphaGradient;
            processMaterial.AlphaCurve = alphaGradientTexture;
            
            _floatingParticles.ProcessMaterial = processMaterial;
            
            // A 2x2 radial gradient from opaque to half-alpha white makes a tiny soft dot. The
            // configured particle colour tints it, and ScaleMin/ScaleMax size it at 0.5 to 1.5
            // times.
            var gradientTexture = new GradientTexture2D();
            gradientTexture.Width = 2;
            gradientTexture.Height = 2;
            gradientTexture.Fill = GradientTexture2D.FillEnum.Radial;
            var gradient = new Gradient();
            gradient.SetColor(0, new Color(1, 1, 1, 1));
            gradient.SetColor(1, new Color(1, 1, 1, 0.5f));
            gradientTexture.Gradient = gradient;
            _floatingParticles.Texture = gradientTexture;
            
            _floatingParticles.LightMask = 1;
            
            AddChild(_floatingParticles);
            
            GD.Print("[TerrainManager] Floating particles created behind fog layer");
        }

        private void SetupSporeParticles()
        {
            var config = CurrentLayer;
            // A texture that fails to load only skips spores. The fog and the other particle
            // setups are unaffected.
            var texture = GD.Load<Texture2D>(config.SporeParticleTexturePath);
            if (texture == null)
            {
                GD.PrintErr("[TerrainManager] Failed to load spore particle texture: " + config.SporeParticleTexturePath);
                return;
            }

            _sporeParticles = new GpuParticles2D();
            _sporeParticles.Name = "SporeParticles";
            // ZIndex -8 draws spores above the fog and floating particles, which are at -18.
            _sporeParticles.ZIndex = -8;
            _sporeParticles.TopLevel = true;

            _sporeParticles.Amount = config.SporeParticleAmount;
            _sporeParticles.Lifetime = config.SporeParticleLifetime;
            // Preprocess equals the lifetime, so a whole cycle of spores is already in flight on
            // the first frame.
            _sporeParticles.Preprocess = config.SporeParticleLifetime;
            _sporeParticles.SpeedScale = 0.5;
            _sporeParticles.Explosiveness = 0f;
            _sporeParticles.Randomness = 1f;

            var processMaterial = new ParticleProcessMaterial();
            processMaterial.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box;
            // The 2100x1240 emission box is larger than the 1920x1080 fog rect. This lets spores
            // enter from beyond its edges.
            processMaterial.EmissionBoxExtents = new Vector3(1050, 620, 0);
            processMaterial.Direction = new Vector3(0, -1, 0);
            processMaterial.Spread = 45f;
            processMaterial.InitialVelocityMin = 8f;
            processMaterial.InitialVelocityMax = 25f;
            processMaterial.Gravity = new Vector3(0, -5, 0);
            processMaterial.ScaleMin = config.SporeParticleScaleMin;
            processMaterial.ScaleMax = config.SporeParticleScaleMax;
            // Each spore turns at a random rate between -30 and 30 degrees per second, so they
            // tumble as they rise.
            processMaterial.AngularVelocityMin = -30f;
            processMaterial.AngularVelocityMax = 30f;
            processMaterial.Color = config.SporeParticleColor;

            // Spores fade in over the first 15% of their life and fade out over the last 15%.
            var alphaGradient = new Gradient();
            alphaGradient.SetColor(0, new Color(1, 1, 1, 0));
            alphaGradient.SetColor(1, new Color(1, 1, 1, 0));
            alphaGradient.AddPoint(0.15f, new Color(1, 1, 1, 1));
            alphaGradient.AddPoint(0.85f, new Color(1, 1, 1, 1));
            var alphaGradientTexture = new GradientTexture1D();
            alphaGradientTexture.Gradient = alphaGradient;
            processMaterial.AlphaCurve = alphaGradientTexture;

            _sporeParticles.ProcessMaterial = processMaterial;
            _sporeParticles.Texture = texture;
            _sporeParticles.LightMask = 1;

            AddChild(_sporeParticles);

            GD.Print($"[TerrainManager] Spore particles created behind stone layer (z_index=-8, amount={config.SporeParticleAmount})");
        }

        private void SetupAmbientBugs()
        {
            // The previous container is freed together with all its bug sprites. IsInstanceValid
            // guards against a container that was already freed elsewhere.
            if (_ambientBugContainer != null && IsInstanceValid(_ambientBugContainer))
            {
                _ambientBugContainer.QueueFree();
            }

            // State is reset before the config check, so switching to a layer without bugs leaves
            // no stale bugs or texture for UpdateAmbientBugs to animate.
            _ambientBugContainer = null;
            _ambientBugTexture = null;
            _ambientBugs.Clear();

            var config = CurrentLayer;
            if (!config.UseAmbientBugs || string.IsNullOrEmpty(config.AmbientBugTexturePath))
                return;

            _ambientBugTexture = GD.Load<Texture2D>(config.AmbientBugTexturePath);
            if (_ambientBugTexture == null)
            {
                GD.PrintErr("[TerrainManager] Failed to load ambient bug texture: " + config.AmbientBugTexturePath);
                return;
            }

            var anchors = CollectAmbientBugAnchors();
            // With no decorations to anchor to, no container is created and no bugs exist for this
            // layer.
            if (anchors.Count == 0)
                return;

            // The texture is treated as a horizontal strip of frameCount equal frames. For
            // example, a 64-pixel-wide texture with 4 frames gives 16-pixel frames. Each Math.Max
            // keeps the divisor and the sizes at least 1.
            int frameCount = Math.Max(1, config.AmbientBugFrameCount);
            int baseFrameSize = Math.Max(1, _ambientBugTexture.GetWidth() / frameCount);
            int baseFrameHeight = Math.Max(1, _ambientBugTexture.GetHeight());
            int targetCount = Math.Max(0, config.AmbientBugCount);
            int clusterMin = Math.Max(1, config.AmbientBugClusterMin);
            // Raising clusterMax to at least clusterMin keeps rng.Next below valid when the config
            // has them reversed.
            int clusterMax = Math.Max(clusterMin, config.AmbientBugClusterMax);
            // Seeding from the noise seed and the layer index makes placement repeat for the same
            // world and layer. For example, seed 42 on layer 2 gives 42 + 2018 + 7521 = 9581.
            var rng = new Random((int)NoiseSeed + CurrentLayerIndex * 1009 + 7521);

            _ambientBugContainer = new Node2D();
            _ambientBugContainer.Name = "AmbientBugs";
            // This container is not TopLevel, so bug positions are in this node's space, the same
            // pixel space that tile coordinates are converted into.
            _ambientBugContainer.ZIndex = -2;
            AddChild(_ambientBugContainer);

            int attempts = 0;
            // Attempts are capped at eight per wanted bug, so the loop ends even when most spawn
            // positions are blocked. When targetCount is 0, it never runs.
            while (_ambientBugs.Count < targetCount && attempts < targetCount * 8)
            {
                attempts++;
                var anchor = anchors[rng.Next(anchors.Count)];
                // Next's upper bound is exclusive, hence the +1. The cluster is also clipped to
                // the number still needed. For example, with a target of 10, 8 placed and a roll
                // of 4, only 2 are tried.
                int clusterSize = Math.Min(targetCount - _ambientBugs.Count, rng.Next(clusterMin, clusterMax + 1));
                for (int i = 0; i < clusterSize; i++)
                {
                    // A member with no open spot is skipped rather than retried, so a cluster can
                    // end up smaller than its rolled size.
                    if (!TryFindAmbientBugSpawnPosition(anchor, rng, config.AmbientBugSpawnRadius, out Vector2 spawnPos))
                        continue;

                    var sprite = new Sprite2D();
                    sprite.Name = "AmbientBug";
                    sprite.Texture = _ambientBugTexture;
                    sprite.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
                    sprite.Centered = true;
                    sprite.RegionEnabled = true;
                    // Every bug starts on the first frame. UpdateAmbientBugs later moves the
                    // region across the strip.
                    sprite.RegionRect = new Rect2(0, 0, baseFrameSize, baseFrameHeight);
                    sprite.Position = spawnPos;
                    sprite.Scale = Vector2.One * config.AmbientBugScale;
                    sprite.LightMask = 1;
                    _ambientBugContainer.AddChild(sprite);

                    // Randomised per-bug values keep bugs from moving in sync. HoverRadius ranges
                    // from 0.65 to 1.35 times the configured radius, VerticalRadius from 0.25 to
                    // 0.6 times, Speed from 0.65 to 1.2, and FrameOffset anywhere within the
                    // animation.
                    _ambientBugs.Add(new AmbientBug
                    {
                        Sprite = sprite,
                        Center = spawnPos,
                        PreviousPosition = spawnPos,
                        Phase = (float)rng.NextDouble() * (MathF.PI * 2.0f),
                        SecondaryPhase = (float)rng.NextDouble() * (MathF.PI * 2.0f),
                        HoverRadius = config.AmbientBugHoverRadius * (0.65f + (float)rng.NextDouble() * 0.7f),
                        VerticalRadius = config.AmbientBugHoverRadius * (0.25f + (float)rng.NextDouble() * 0.35f),
                        Speed = 0.65f + (float)rng.NextDouble() * 0.55f,
                        FrameOffset = (float)rng.NextDouble() * frameCount
                    });
                }
            }

            GD.Print($"[TerrainManager] Spawned {_ambientBugs.Count} ambient bugs for {config.Name}");
        }

        private List<Vector2I> CollectAmbientBugAnchors()
        {
            // A HashSet removes duplicates when one tile appears in several decoration maps, so
            // each tile gets the same chance of being picked as an anchor.
            var anchors = new HashSet<Vector2I>();

            foreach (var key in _decorationToBlock.Keys)
                anchors.Add(key);
            foreach (var key in _groundDeco2x2.Keys)
                anchors.Add(key);
            foreach (var key in _crystalDecos.Keys)
                anchors.Add(key);
            foreach (var key in _crystalGrass.Keys)
                anchors.Add(key);
            foreach (var key in _mushroomDecos.Keys)
                anchors.Add(key);

            return anchors.ToList();
        }

        private bool TryFindAmbientBugSpawnPosition(Vector2I anchor, Random rng, float radius, out Vector2 spawnPos)
        {
            // Converts the anchor tile to the pixel centre of that tile.
            var anchorPixel = new Vector2(
                anchor.X * TileSize + TileSize * 0.5f,
                anchor.Y * TileSize + TileSize * 0.5f
            );

            // Twelve random tries per call. If none lands in open space, the caller gets false and
            // a zero position.
            for (int attempts = 0; attempts < 12; attempts++)
            {
                // X is spread evenly within ±radius. Y runs from -1.15 to +0.35 times the radius,
                // so spawns lean upward, above the decoration. For example, radius 40 gives Y
                // offsets from -46 to +14.
                float offsetX = ((float)rng.NextDouble() * 2.0f - 1.0f) * radius;
                float offsetY = ((float)rng.NextDouble() * 1.5f - 1.15f) * radius;
                var candidate = anchorPixel + new Vector2(offsetX, offsetY);
                if (IsAmbientBugSpawnOpen(candidate))
                {
                    spawnPos = candidate;
                    return true;
                }
            }

            spawnPos = Vector2.Zero;
            return false;
        }

        private bool IsAmbientBugSpawnOpen(Vector2 pixelPos)
        {
            var tilePos = PixelToTile(pixelPos);
            // Rejects pixels outside the map's tile bounds, where MapLeft is inclusive and
            // MapRight and MapHeight are exclusive, before any array lookup.
            if (tilePos.X < MapLeft || tilePos.X >= MapRight || tilePos.Y < 0 || tilePos.Y >= MapHeight)
                return false;

            var texPos = WorldToTex(tilePos);
            // A bug may only spawn in a tile that is EMPTY, so it never appears inside solid
            // terrain.
            return IsValidTexPos(texPos) && _tiles[texPos.X, texPos.Y] == EMPTY;
        }

        private void UpdateAmbientBugs(float delta)
        {
            // Returning here makes the call harmless on layers without bugs, or after setup bailed
            // out.
            if (_ambientBugTexture == null || _ambientBugs.Count == 0)
                return;

            var config = CurrentLayer;
            // The frame count and frame sizes are recomputed from CurrentLayer on every call, so
            // they must describe the same texture that SetupAmbientBugs loaded.
            int frameCount = Math.Max(1, config.AmbientBugFrameCount);
            int baseFrameSize = Math.Max(1, _ambientBugTexture.GetWidth() / frameCount);
            int baseFrameHeight = Math.Max(1, _ambientBugTexture.GetHeight());
            // Motion is driven by absolute engine time rather than by summing delta, so each bug's
            // path depends only on the clock and its own phases.
            float time = Time.GetTicksMsec() / 1000.0f;

            foreach (var bug in _ambientBugs)
            {
                if (!IsInstanceValid(bug.Sprite))
                    continue;

                float wanderPhase = time * bug.Speed;
                // X combines a main sine with a slower one at 0.43 times the rate and 35% of the
                // amplitude. This gives a figure-of-eight wander reaching up to 1.35 times
                // HoverRadius. Y bobs at 1.4 times the rate within VerticalRadius.
                Vector2 target = bug.Center + new Vector2(
                    Mathf.Sin(wanderPhase + bug.Phase) * bug.HoverRadius
                    + Mathf.Sin(wanderPhase * 0.43f + bug.SecondaryPhase) * bug.HoverRadius * 0.35f,
                    Mathf.Sin(wanderPhase * 1.4f + bug.SecondaryPhase) * bug.VerticalRadius
                );

                // Easing toward the target instead of jumping smooths the motion. At 60 fps the
                // factor is about 0.083, so the bug covers roughly 8% of the gap each frame. The
                // clamp makes it snap when delta reaches 0.2 s or more.
                Vector2 next = bug.Sprite.Position.Lerp(target, Mathf.Clamp(delta * 5.0f, 0.0f, 1.0f));
                float moveX = next.X - bug.PreviousPosition.X;
                // The small threshold stops the sprite flipping back and forth when it is barely
                // moving sideways.
                if (Math.Abs(moveX) > 0.010f)
                    bug.Sprite.FlipH = moveX < 0.0f;

                // Frames advance at the configured rate and wrap with modulo. For example, rate 8,
                // time 1.3 s, offset 0.5 and 4 frames give (10.4 + 0.5) % 4 = 2.9, which is frame
                // 2, so the region starts at 2 × frameSize.
                int frame = (int)(MathF.Floor((time * config.AmbientBugFrameRate + bug.FrameOffset) % frameCount));
                bug.Sprite.RegionRect = new Rect2(frame * baseFrameSize, 0, baseFrameSize, baseFrameHeight);
                bug.Sprite.Position = next;
                bug.PreviousPosition = next;
            }
        }

        private void SetupEmberParticles()
        {
            // The list starts empty here and receives each ember layer created below, in order.
            _emberLayers.Clear();

            // Each tuple holds the name, ZIndex, amount, lifetime, minimum and maximum initial
            // speed, and Y gravity. The nested tuple holds the scale range, alpha multiplier and
            // texture size. Deeper layers have fewer, slower, larger and fainter embers.
            var layerConfigs = new[]
            {
                ("EmberFront", -2, 120, 4.5f, 18f, 45f, -14f, (0.4f, 1.0f, 0.9f, 8)),
                ("EmberMidStone", -7, 80, 6f, 10f, 28f, -10f, (0.5f, 1.4f, 0.5f, 10)),
                ("EmberBehindBG", -12, 60, 8f, 6f, 18f, -6f, (0.8f, 2.0f, 0.3f, 12)),
                ("EmberDeepParallax", -16, 40, 10f, 4f, 12f, -4f, (1.0f, 2.5f, 0.18f, 14))
            };

            foreach (var layerDef in layerConfigs)
            {
                var emberLayer = new GpuParticles2D();
                emberLayer.Name = layerDef.Item1;
                emberLayer.ZIndex = layerDef.Item2;
                emberLayer.TopLevel = true;

                emberLayer.Amount = layerDef.Item3;
                emberLayer.Lifetime = layerDef.Item4;
                // Preprocess equals the lifetime, so every layer starts already full of embers.
                emberLayer.Preprocess = layerDef.Item4;
                emberLayer.SpeedScale = 1.0;
                emberLayer.Explosiveness = 0f;
                emberLayer.Randomness = 1f;

                var processMaterial = new ParticleProcessMaterial();
                processMaterial.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box;
                processMaterial.EmissionBoxExtents = new Vector3(1050, 620, 0);
                processMaterial.Direction = new Vector3(0, -1, 0);
                processMaterial.Spread = 30f;
                processMaterial.InitialVelocityMin = layerDef.Item5;
                processMaterial.InitialVelocityMax = layerDef.Item6;
                // Negative gravity accelerates embers upward. The front layer rises fastest (-14)
                // and the deepest layer slowest (-4).
                processMaterial.Gravity = new Vector3(0, layerDef.Item7, 0);
                processMaterial.ScaleMin = layerDef.Item8.Item1;
                processMaterial.ScaleMax = layerDef.Item8.Item2;
                processMaterial.AngularVelocityMin = -50f;
                processMaterial.AngularVelocityMax = 50f;

                // The alpha multiplier scales the opacity of the whole colour ramp, so the same
                // gradient looks dimmer on deeper layers. For example, the deep layer at 0.18
                // peaks at 0.18 alpha.
                float alphaMultiplier = layerDef.Item8.Item3;
                // Over each ember's life the colour goes from transparent to bright yellow-orange
                // by 10%, to deeper orange at 80% alpha by 50%, to dark red at 35% alpha by 85%,
                // and then fades out.
                var colorGradient = new Gradient();
                colorGradient.SetColor(0, new Color(1.0f, 0.7f, 0.15f, 0));
                colorGradient.SetColor(1, new Color(0.8f, 0.15f, 0.0f, 0));
                colorGradient.AddPoint(0.1f, new Color(1.0f, 0.75f, 0.2f, alphaMultiplier));
                colorGradient.AddPoint(0.5f, new Color(1.0f, 0.45f, 0.05f, alphaMultiplier * 0.8f));
                colorGradient.AddPoint(0.85f, new Color(0.7f, 0.18f, 0.0f, alphaMultiplier * 0.35f));
                var colorRampTexture = new GradientTexture1D();
                colorRampTexture.Gradient = colorGradient;
                processMaterial.ColorRamp = colorRampTexture;

                // Embers start at half size, swell to full size by a quarter of their life and
                // shrink to 8% by the end.
                var scaleCurve = new Curve();
                scaleCurve.AddPoint(new Vector2(0, 0.5f));
                scaleCurve.AddPoint(new Vector2(0.25f, 1.0f));
                scaleCurve.AddPoint(new Vector2(1.0f, 0.08f));
                var scaleCurveTexture = new CurveTexture();
                scaleCurveTexture.Curve = scaleCurve;
                processMaterial.ScaleCurve = scaleCurveTexture;

                emberLayer.ProcessMaterial = processMaterial;

                var gradientTexture = new GradientTexture2D();
                // A square radial texture of 8 to 14 pixels. FillTo at (0.5, 1) puts the fade-out
                // edge half a texture from the centre, which makes a round glow.
                gradientTexture.Width = layerDef.Item8.Item4;
                gradientTexture.Height = layerDef.Item8.Item4;
                gradientTexture.Fill = GradientTexture2D.FillEnum.Radial;
                gradientTexture.FillFrom = new Vector2(0.5f, 0.5f);
                gradientTexture.FillTo = new Vector2(0.5f, 1.0f);
                var gradient = new Gradient();
                gradient.SetColor(0, new Color(1, 1, 1, 1));
                gradient.SetColor(1, new Color(1, 1, 1, 0));
                gradientTexture.Gradient = gradient;
                emberLayer.Texture = gradientTexture;

                emberLayer.LightMask = 1;

                AddChild(emberLayer);
                _emberLayers.Add(emberLayer);
            }

            // The 300 in the message is a literal matching the sum of the amounts (120 + 80 + 60 +
            // 40), so it has to be updated by hand when they change.
            GD.Print($"[TerrainManager] Ember particles: {_emberLayers.Count} layers (300 total) for Molten Core");
        }

        private void SetupSparkleParticles()
        {
            _sparkleLayers.Clear();

            // Uses the same tuple layout as the embers. Sparkles are short-lived (1.8 to 3.5 s)
            // and slow, and deeper layers are fainter and larger.
            var layerConfigs = new[]
            {
                ("SparkleFront", -2, 50, 1.8f, 4f, 12f, 2f, (0.3f, 0.7f, 0.75f, 4)),
                ("SparkleMid", -7, 35, 2.5f, 3f, 8f, 1f, (0.4f, 0.9f, 0.45f, 5)),
                ("SparkleDeep", -13, 25, 3.5f, 2f, 5f, 0f, (0.5f, 1.2f, 0.22f, 6))
            };

            foreach (var layerDef in layerConfigs)
            {
                var sparkleLayer = new GpuParticles2D();
                sparkleLayer.Name = layerDef.Item1;
                sparkleLayer.ZIndex = layerDef.Item2;
                sparkleLayer.TopLevel = true;

                sparkleLayer.Amount = layerDef.Item3;
                sparkleLayer.Lifetime = layerDef.Item4;
                sparkleLayer.Preprocess = layerDef.Item4;
                sparkleLayer.SpeedScale = 1.0;
                sparkleLayer.Explosiveness = 0f;
                sparkleLayer.Randomness = 1f;

                var processMaterial = new ParticleProcessMaterial();
                processMaterial.EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box;
                processMaterial.EmissionBoxExtents = new Vector3(1050, 620, 0);
                processMaterial.Direction = new Vector3(0, 1, 0);
                // A spread of 180 degrees around the downward direction covers every direction, so
                // sparkles scatter evenly. Small positive gravity pulls the front layers gently
                // down, and the deep layer has none.
                processMaterial.Spread = 180f;
                processMaterial.InitialVelocityMin = layerDef.Item5;
                processMaterial.InitialVelocityMax = layerDef.Item6;
                processMaterial.Gravity = new Vector3(0, layerDef.Item7, 0);
                processMaterial.ScaleMin = layerDef.Item8.Item1;
                processMaterial.ScaleMax = layerDef.Item8.Item2;
                processMaterial.AngularVelocityMin = -20f;
                processMaterial.AngularVelocityMax = 20f;

                float alphaMultiplier = layerDef.Item8.Item3;
                // The colour goes from white through pale blue to violet as each sparkle ages,
                // peaking at 15% of its life and fading to transparent at the end.
                var colorGradient = new Gradient();
                colorGradient.SetColor(0, new Color(1.0f, 1.0f, 1.0f, 0));
                colorGradient.SetColor(1, new Color(0.6f, 0.5f, 1.0f, 0));
                colorGradient.AddPoint(0.15f, new Color(0.85f, 0.9f, 1.0f, alphaMultiplier));
                colorGradient.AddPoint(0.4f, new Color(0.7f, 0.8f, 1.0f, alphaMultiplier * 0.9f));
                colorGradient.AddPoint(0.75f, new Color(0.5f, 0.4f, 0.9f, alphaMultiplier * 0.4f));
                var colorRampTexture = new GradientTexture1D();
                colorRampTexture.Gradient = colorGradient;
                processMaterial.ColorRamp = colorRampTexture;

                // Sparkles pop from zero to full size by 15% of their life, ease to 60% by the
                // middle and shrink to nothing, which gives a twinkle.
                var scaleCurve = new Curve();
                scaleCurve.AddPoint(new Vector2(0, 0f));
                scaleCurve.AddPoint(new Vector2(0.15f, 1.0f));
                scaleCurve.AddPoint(new Vector2(0.5f, 0.6f));
                scaleCurve.AddPoint(new Vector2(1.0f, 0f));
                var scaleCurveTexture = new CurveTexture();
                scaleCurveTexture.Curve = scaleCurve;
                processMaterial.ScaleCurve = scaleCurveTexture;

                sparkleLayer.ProcessMaterial = processMaterial;

                var gradientTexture = new GradientTexture2D();
                gradientTexture.Width = layerDef.Item8.Item4;
                gradientTexture.Height = layerDef.Item8.Item4;
                gradientTexture.Fill = GradientTexture2D.FillEnum.Radial;
                gradientTexture.FillFrom = new Vector2(0.5f, 0.5f);
                gradientTexture.FillTo = new Vector2(0.5f, 1.0f);
                var gradient = new Gradient();
                gradient.SetColor(0, new Color(1, 1, 1, 1));
                gradient.SetColor(1, new Color(1, 1, 1, 0));
                gradientTexture.Gradient = gradient;
                sparkleLayer.Texture = gradientTexture;

                sparkleLayer.LightMask = 1;

                AddChild(sparkleLayer);
                _sparkleLayers.Add(sparkleLayer);
            }

            // The 110 in the message is a literal matching 50 + 35 + 25, so it has to be kept in
            // step with the tuple amounts.
            GD.Print($"[TerrainManager] Sparkle particles: {_sparkleLayers.Count} layers (110 total) for Crystal Caverns");
        }
    }
}
