/*
 * Handles two jobs for the terrain manager: water ambience audio and the procedural generators for
 * particular layer types, together with the shared passes they call. On the audio side, entering
 * or leaving water sets flags and starts tweens, and the waterfall volume tween calls back into a
 * distance update every step so the fade and the distance falloff combine. On the terrain side,
 * each generator fills the `_tiles`, `_health` and `_hasGold` grids, which are indexed in texture
 * space where world X equals texture X minus `WorldOffsetX`. It then runs the ore, gem,
 * decoration, background and structure passes in a fixed order. Gem placement depends on that
 * order because it skips tiles already flagged as gold.
 */
using Godot;
using System;
using System.Linq;
using System.Collections.Generic;

namespace MiningGame;

public partial class TerrainManager : Node2D
{
    /// <summary>
    /// Returns a duplicated copy of a WAV, Ogg Vorbis or MP3 stream with looping switched on, so
    /// the shared source resource keeps its own settings. A null input gives null, and any other
    /// stream type is returned unchanged and not looped.
    /// </summary>
    private AudioStream MakeLoopingStream(AudioStream stream)
    {
        if (stream is null)
        {
            return null;
        }

        if (stream is AudioStreamWav wav)
        {
            // Only the duplicate is changed; the caller's resource keeps its loop settings.
            AudioStreamWav looped = (AudioStreamWav)wav.Duplicate();
            looped.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
            looped.LoopBegin = 0;
            // A WAV with no loop range set has `LoopEnd` at or before `LoopBegin`, so the end is
            // set to the clip length in samples. For example, 2.5 s at 44100 Hz gives 110250.
            // `Max(1, …)` keeps the end past the start even for a zero-length clip.
            if (looped.LoopEnd <= looped.LoopBegin)
            {
                int loopLength = Mathf.Max(1, (int)Mathf.Round(looped.GetLength() * looped.MixRate));
                looped.LoopEnd = loopLength;
            }
            return looped;
        }

        if (stream is AudioStreamOggVorbis ogg)
        {
            AudioStreamOggVorbis looped = (AudioStreamOggVorbis)ogg.Duplicate();
            looped.Loop = true;
            return looped;
        }

        if (stream is AudioStreamMP3 mp3)
        {
            AudioStreamMP3 looped = (AudioStreamMP3)mp3.Duplicate();
            looped.Loop = true;
            return looped;
        }

        return stream;
    }

    /// <summary>
    /// Marks the player as submerged and starts three sine tweens over `WaterAudioFadeTime`:
    /// waterfall base volume to the underwater level, waterfall pitch to the underwater pitch, and
    /// the underwater ambience up to `UnderwaterAmbientDb`. Each player is skipped when null.
    /// </summary>
    public void OnPlayerEnteredWater()
    {
        _waterfallPlayerSubmerged = true;
        // Distance attenuation must be on before the tween starts, or
        // `UpdateWaterAmbienceDistance` would return early on every tween step and the fade would
        // never reach `VolumeDb`.
        _waterfallUseDistance = true;
        if (_waterfallAmbientPlayer != null)
        {
            // The base volume is tweened through `SetWaterfallBaseDb` rather than the `volume_db`
            // property, so each step also reapplies the distance falloff. The tween starts from
            // whatever `_waterfallBaseDb` holds at call time.
            _waterfallAmbientPlayer.CreateTween()
                .TweenMethod(Callable.From<float>(SetWaterfallBaseDb), _waterfallBaseDb, WaterfallUnderwaterDb, WaterAudioFadeTime)
                .SetTrans(Tween.TransitionType.Sine)
                .SetEase(Tween.EaseType.Out);
            // The pitch tween runs on its own tween and plays in parallel with the volume tween.
            _waterfallAmbientPlayer.CreateTween()
                .TweenProperty(_waterfallAmbientPlayer, "pitch_scale", WaterfallUnderwaterPitch, WaterAudioFadeTime)
                .SetTrans(Tween.TransitionType.Sine)
                .SetEase(Tween.EaseType.Out);
        }

        if (_underwaterAmbientPlayer != null)
        {
            _underwaterAmbientPlayer.CreateTween()
                .TweenProperty(_underwaterAmbientPlayer, "volume_db", UnderwaterAmbientDb, WaterAudioFadeTime)
                .SetTrans(Tween.TransitionType.Sine)
                .SetEase(Tween.EaseType.Out);
        }
    }

    /// <summary>
    /// Reverses `OnPlayerEnteredWater`: the base volume returns to `WaterfallSurfaceDb`, pitch
    /// returns to 1, and the underwater ambience fades to -80 dB, which is effectively silent. The
    /// underwater fade uses ease-in, so it starts slowly and drops fastest at the end.
    /// </summary>
    public void OnPlayerExitedWater()
    {
        _waterfallPlayerSubmerged = false;
        // Distance mode stays on above water as well, so the surface branch of
        // `UpdateWaterAmbienceDistance` takes over.
        _waterfallUseDistance = true;
        if (_waterfallAmbientPlayer != null)
        {
            _waterfallAmbientPlayer.CreateTween()
                .TweenMethod(Callable.From<float>(SetWaterfallBaseDb), _waterfallBaseDb, WaterfallSurfaceDb, WaterAudioFadeTime)
                .SetTrans(Tween.TransitionType.Sine)
                .SetEase(Tween.EaseType.Out);
            _waterfallAmbientPlayer.CreateTween()
                .TweenProperty(_waterfallAmbientPlayer, "pitch_scale", 1f, WaterAudioFadeTime)
                .SetTrans(Tween.TransitionType.Sine)
                .SetEase(Tween.EaseType.Out);
        }

        if (_underwaterAmbientPlayer != null)
        {
            _underwaterAmbientPlayer.CreateTween()
                .TweenProperty(_underwaterAmbientPlayer, "volume_db", -80f, WaterAudioFadeTime)
                .SetTrans(Tween.TransitionType.Sine)
                .SetEase(Tween.EaseType.In);
        }
    }

    /// <summary>
    /// Tween callback: stores the interpolated base level, then recomputes the final `VolumeDb`
    /// from it and the player's distance.
    /// </summary>
    private void SetWaterfallBaseDb(float value)
    {
        _waterfallBaseDb = value;
        UpdateWaterAmbienceDistance();
    }

    /// <summary>
    /// Sets the waterfall player's `VolumeDb` from the horizontal distance between the player and
    /// the nearest waterfall source X. It leaves the volume untouched when there is no audio
    /// player, distance mode is off, there are no sources, or no player node can be found.
    /// </summary>
    private void UpdateWaterAmbienceDistance()
    {
        if (_waterfallAmbientPlayer == null || !_waterfallUseDistance)
        {
            return;
        }

        if (_waterfallSoundXPositions.Count == 0)
        {
            return;
        }

        // Cache player reference if we don't have it
        if (_playerRef == null || !GodotObject.IsInstanceValid(_playerRef))
        {
            // The first node in the `"player"` group is cached, and looked up again only when the
            // cached one is null or has been freed.
            _playerRef = GetTree().GetFirstNodeInGroup("player") as Node2D;
            if (_playerRef == null)
            {
                return;
            }
        }

        float playerX = _playerRef.GlobalPosition.X;
        // The source list is known to be non-empty at this point, so the minimum always ends up
        // finite.
        float minDistance = float.PositiveInfinity;

        foreach (float sourceX in _waterfallSoundXPositions)
        {
            float distance = Mathf.Abs(playerX - sourceX);
            if (distance < minDistance)
            {
                minDistance = distance;
            }
        }

        if (_waterfallPlayerSubmerged)
        {
            // Underwater the sound fades out completely over `WaterfallUnderwaterMaxDistancePx`;
            // at or beyond that distance `normalized` is 1 and the volume reaches -80 dB.
            float normalized = Mathf.Clamp(minDistance / WaterfallUnderwaterMaxDistancePx, 0f, 1f);
            // Smoothstep easing: 0.25 maps to 0.15625, 0.5 to 0.5 and 0.75 to 0.84375. The volume
            // therefore stays near the base level close to a source and drops quickly in the
            // middle range.
            float eased = normalized * normalized * (3f - 2f * normalized);
            _waterfallAmbientPlayer.VolumeDb = Mathf.Lerp(_waterfallBaseDb, -80f, eased);
        }
        else
        {
            // Above water with sound effect still playing
            float normalized = Mathf.Clamp(minDistance / WaterfallMaxDistancePx, 0f, 1f);
            // Linear falloff: half of `WaterfallMaxDistancePx` applies half of
            // `WaterfallDistanceAttenDb`, and at or beyond the max distance the whole offset
            // applies.
            float volumeAdjust = WaterfallDistanceAttenDb * normalized; // Reduce by up to 8dB as distance increases
            _waterfallAmbientPlayer.VolumeDb = _waterfallBaseDb + volumeAdjust;
        }
    }

    /// <summary>
    /// Generate Warped Ridged terrain specifically for the Abyssal Depths layer.
    /// 
    /// Architecture:
    ///   A ridged noise field is sampled through a domain warp (a separate noise field
    ///   that bends the coordinate space), creating organic tunnel paths.
    ///   In some regions the result is blended with cellular noise.
    ///   Values BELOW the threshold become SOLID rock, values above it stay empty.
    ///
    ///   Depth-scaled threshold: close to the surface the threshold is highest, making
    ///   the rock more solid near the top. As we descend the threshold relaxes, and large
    ///   low-frequency chambers lower it further in the deep parts.
    /// </summary>
    private void GenerateWarpedRidgedTerrain()
    {
        // Every noise seed below is `NoiseSeed` plus a fixed offset, so the five fields differ
        // from each other but repeat exactly for the same seed.
        GD.Print("[TerrainManager] Generating warped ridged terrain (Abyssal Depths)...");
        LayerConfig layer = CurrentLayer;

        // Main ridged noise
        FastNoiseLite ridgedNoise = new FastNoiseLite();
        ridgedNoise.NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex;
        ridgedNoise.Seed = (int)NoiseSeed;
        ridgedNoise.Frequency = layer.WarpedRidgedFrequency;
        ridgedNoise.FractalType = FastNoiseLite.FractalTypeEnum.Ridged;
        // Four ridged octaves, each at double the frequency and half the amplitude of the one
        // before.
        ridgedNoise.FractalOctaves = 4;
        ridgedNoise.FractalLacunarity = 2f;
        ridgedNoise.FractalGain = 0.5f;

        // Domain warp noise
        FastNoiseLite warpNoise = new FastNoiseLite();
        warpNoise.NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex;
        warpNoise.Seed = (int)(NoiseSeed + 300f);
        // The warp field is a little lower in frequency than the ridged field, so the bends are
        // broader than the ridges they move.
        warpNoise.Frequency = layer.WarpedRidgedFrequency * 0.8f;
        warpNoise.FractalType = FastNoiseLite.FractalTypeEnum.Fbm;
        warpNoise.FractalOctaves = 3;

        // Decides where cellular noise is blended in
        FastNoiseLite blendNoise = new FastNoiseLite();
        blendNoise.NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin;
        blendNoise.Seed = (int)(NoiseSeed + 900f);
        blendNoise.Frequency = 0.008f;
        blendNoise.FractalType = FastNoiseLite.FractalTypeEnum.Fbm;
        blendNoise.FractalOctaves = 2;

        FastNoiseLite cellNoise = new FastNoiseLite();
        cellNoise.NoiseType = FastNoiseLite.NoiseTypeEnum.Cellular;
        cellNoise.Seed = (int)(NoiseSeed + 1800f);
        cellNoise.Frequency = layer.WarpedRidgedFrequency * 1.5f;
        // `Distance2` returns the distance to the second-nearest cell point, which gives cell-wall
        // shapes when blended with the ridged value.
        cellNoise.CellularReturnType = FastNoiseLite.CellularReturnTypeEnum.Distance2;
        cellNoise.CellularDistanceFunction = FastNoiseLite.CellularDistanceFunctionEnum.Euclidean;

        // Large chambers in the deep parts
        FastNoiseLite chamberNoise = new FastNoiseLite();
        chamberNoise.NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex;
        chamberNoise.Seed = (int)(NoiseSeed + 4200f);
        chamberNoise.Frequency = 0.005f;
        chamberNoise.FractalType = FastNoiseLite.FractalTypeEnum.Fbm;
        chamberNoise.FractalOctaves = 3;
        chamberNoise.FractalGain = 0.4f;

        float warpStrength = layer.WarpedRidgedWarpStrength;
        float depthScale = layer.WarpedRidgedDepthScale;

        // `PumpOsEvents` is called once per column, so it runs `WorldWidth` times across the full
        // pass.
        for (int x = 0; x < WorldWidth; x++)
        {
            PumpOsEvents();
            for (int y = 0; y < WorldHeight; y++)
            {
                int worldX = x - WorldOffsetX;
                int worldY = y;
                float surfaceY = GetSurfaceHeight(worldX);

                // Cells above the surface line are always cleared, whatever the noise says.
                if (worldY < surfaceY)
                {
                    _tiles[x, y] = EMPTY;
                    _health[x, y] = 0;
                    _hasGold[x, y] = false;
                }
                else if (worldX < MapLeft || worldX >= MapRight || worldY >= MapHeight)
                {
                    _tiles[x, y] = EMPTY;
                    _health[x, y] = 0;
                    _hasGold[x, y] = false;
                }
                else
                {
                    // One warp field gives two independent offsets by sampling it with X and Y
                    // swapped. Each offset lies within ±`warpStrength`, because the noise output
                    // is in [-1, 1].
                    float warpX = warpNoise.GetNoise2D(worldX, worldY) * warpStrength;
                    float warpY = warpNoise.GetNoise2D(worldY, worldX) * warpStrength;
                    float sampleX = worldX + warpX;
                    float sampleY = worldY + warpY;

                    // Remaps the ridged noise from [-1, 1] to [0, 1] so it can be compared with
                    // the threshold.
                    float ridgedValue = (ridgedNoise.GetNoise2D(sampleX, sampleY) + 1f) / 2f;
                    float blendValue = (blendNoise.GetNoise2D(worldX, worldY) + 1f) / 2f;

                    float value;
                    // Cellular noise is blended in only where the blend field is above 0.6, rising
                    // linearly to a full blend at 1.0. For example, a blend value of 0.8 gives
                    // factor 0.5, an even mix of ridged and cellular values.
                    if (blendValue > 0.6f)
                    {
                        float cellValue = (cellNoise.GetNoise2D(sampleX, sampleY) + 1f) / 2f;
                        float blendFactor = (blendValue - 0.6f) / 0.4f;
                        value = ridgedValue * (1f - blendFactor) + cellValue * blendFactor;
                    }
                    else
                    {
                        value = ridgedValue;
                    }

                    float depth = worldY - surfaceY;
                    // `depthRelax` is capped at 0.4, so depth alone can lower the threshold to no
                    // less than 60% of its base. For example, with `depthScale` 0.002 and depth
                    // 100, `depthRelax` is 0.2 and the threshold is 80% of base.
                    float depthRelax = Mathf.Clamp(depth * depthScale, 0f, 0.4f);
                    float threshold = layer.WarpedRidgedThreshold * (1f - depthRelax);

                    // Scaling Y by 0.6 before sampling stretches chamber features vertically by
                    // about 1.67×.
                    float chamberValue = (chamberNoise.GetNoise2D(worldX, worldY * 0.6f) + 1f) / 2f;
                    // Chambers can start only where `chamberDepth` exceeds 0.3, which means more
                    // than 50 cells below the surface. The depth factor reaches full strength at
                    // about 167 cells.
                    float chamberDepth = Mathf.Clamp(depth * 0.006f, 0f, 1f);
                    if (chamberValue > 0.62f && chamberDepth > 0.3f)
                    {
                        // For example, `chamberValue` 0.81 at full depth gives strength 0.5, and
                        // the threshold is multiplied by 0.65. The largest possible cut is 70%.
                        float chamberStrength = (chamberValue - 0.62f) / 0.38f * chamberDepth;
                        threshold *= 1f - chamberStrength * 0.7f;
                    }

                    if (value < threshold)
                    {
                        _tiles[x, y] = STONE;
                        _health[x, y] = GetMaxHealth(STONE);
                    }
                    else
                    {
                        _tiles[x, y] = EMPTY;
                        _health[x, y] = 0;
                    }
                    // Gold flags are cleared for every in-map cell here; `GenerateOreClusters`
                    // sets them afterwards.
                    _hasGold[x, y] = false;
                }
            }
        }

        // Ores must come before gems, because gem placement rejects gold tiles. The background is
        // rebuilt after the decorations, and structure positions are chosen last.
        GenerateOreClusters();
        GenerateGemBlocks();
        GenerateGrassDecorations();
        GenerateHangingDecorations();
        Generate2x2GroundDecorations();
        GenerateAbyssalSurfaceDecorations();
        GenerateCrystalDecorations();
        GenerateCrystalGrassDecorations();
        GenerateBackgroundTerrain();
        GenerateStructurePositions();

        GD.Print("[TerrainManager] Warped ridged terrain generation complete");
    }

    /// <summary>
    /// Generate floating islands terrain with varied island shapes and sizes
    /// </summary>
    private void GenerateFloatingIslandsTerrain()
    {
        // Builds the layer from scratch: a full clear, a cloud field in the upper part of the
        // grid, then 1200 noisy rotated rectangle clusters of stone. Bridge, ore, gem, grass,
        // background and structure passes follow.
        GD.Print("[TerrainManager] Generating floating islands terrain...");

        // Step 1: Clear region
        for (int x = 0; x < WorldWidth; x++)
        {
            for (int y = 0; y < WorldHeight; y++)
            {
                // Every cell is reset, so nothing from an earlier layer survives into this one.
                _tiles[x, y] = EMPTY;
                _health[x, y] = 0;
                _hasGold[x, y] = false;
            }
        }

        // Step 2: Generate Starting Cloud Platform
        System.Random rng = new System.Random((int)NoiseSeed);
        int cloudBlocks = 0;
        int islandBlocks = 0;
        
        FastNoiseLite platformNoise = new FastNoiseLite();
        platformNoise.NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex;
        platformNoise.Seed = (int)(NoiseSeed + 2000f);
        platformNoise.Frequency = 0.025f;
        platformNoise.FractalType = FastNoiseLite.FractalTypeEnum.Fbm;
        platformNoise.FractalOctaves = 3;

        FastNoiseLite edgeNoise = new FastNoiseLite();
        edgeNoise.NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex;
        edgeNoise.Seed = (int)(NoiseSeed + 1000f);
        edgeNoise.Frequency = 0.08f;
        float edgeStrength = 3.0f;

        int cloudStartHealth = GetMaxHealth(CLOUD);
        for (int x = 0; x < WorldWidth; x++)
        {
            PumpOsEvents();
            int relX = x - WorldOffsetX;
            for (int y = 0; y < WorldHeight; y++)
            {
                int relY = y;
                // `progress` is 1 at the top row and falls toward 0 at the bottom. The break stops
                // each column once `y` reaches 70% of `WorldHeight`, so clouds only appear above
                // that row.
                float progress = 1.0f - ((float)relY / WorldHeight);
                if (progress <= 0.3f) break;
                
                float noiseVal = platformNoise.GetNoise2D(relX, relY);
                // The threshold runs from about 0.30 at the top to about 0.405 where clouds stop,
                // so clouds are denser higher up. A second sample at double frequency, scaled to
                // ±0.3, roughens the shapes.
                float threshold = 0.45f - (progress * 0.15f); 
                float n2 = platformNoise.GetNoise2D(relX * 2f, relY * 2f) * 0.3f;
                noiseVal += n2;

                if (noiseVal > threshold)
                {
                    _tiles[x, y] = CLOUD; 
                    _health[x, y] = cloudStartHealth;
                    cloudBlocks++;
                }
            }
        }

        // Step 3: Generate Composite Islands (Clusters)
        float[,] edgeOffsetsX = new float[WorldWidth, WorldHeight];
        float[,] edgeOffsetsY = new float[WorldWidth, WorldHeight];
        for (int x = 0; x < WorldWidth; x++)
        {
            PumpOsEvents();
            for (int y = 0; y < WorldHeight; y++)
            {
                edgeOffsetsX[x, y] = edgeNoise.GetNoise2D(x * 0.5f, y * 0.5f) * edgeStrength;
                edgeOffsetsY[x, y] = edgeNoise.GetNoise2D(x * 0.5f + 100f, y * 0.5f) * edgeStrength;
            }
        }

        // `Random.Next` excludes its upper bound, so each cluster has 3–6 rectangles with `w`
        // 4–10, `t` 10–25, and offsets of -6..6 in X and -8..8 in Y.
        int islandCount = 1200;
        int gap = 50;
        int maxHealth = GetMaxHealth(STONE);

        for (int i = 0; i < islandCount; i++)
        {
            PumpOsEvents();
            // Cluster centres stay `gap` cells from every edge. `Next` throws if the lower bound
            // exceeds the upper, so each dimension must be at least 100 cells.
            int islandX = rng.Next(gap, WorldWidth - gap);
            int islandY = rng.Next(gap, WorldHeight - gap);

            int subCount = rng.Next(3, 7);
            for (int s = 0; s < subCount; s++)
            {
                int w = rng.Next(4, 11); 
                int t = rng.Next(10, 26);
                int offX = rng.Next(-6, 7);
                int offY = rng.Next(-8, 9);

                int centerX = islandX + offX;
                int centerY = islandY + offY;

                // Rotation angle is within ±π/12, which is ±15°.
                float angle = (float)((rng.NextDouble() - 0.5) * Math.PI / 6.0);
                float cosA = Mathf.Cos(angle);
                float sinA = Mathf.Sin(angle);

                // The half extents are padded by 3 to cover the largest edge jitter, so the scan
                // box contains every cell the jittered rectangle can reach.
                float halfW = w / 2f + 3; 
                float halfT = t / 2f + 3;
                
                float ac = Mathf.Abs(cosA);
                float as_ = Mathf.Abs(sinA);
                // Half extents of the rotated rectangle's axis-aligned bounding box, plus one
                // cell. For example, `halfW` 8, `halfT` 10 and angle 0 give `boundsX` 9 and
                // `boundsY` 11.
                int boundsX = (int)Mathf.Ceil(halfW * ac + halfT * as_) + 1;
                int boundsY = (int)Mathf.Ceil(halfW * as_ + halfT * ac) + 1;

                for (int dx = -boundsX; dx <= boundsX; dx++)
                {
                    for (int dy = -boundsY; dy <= boundsY; dy++)
                    {
                        int px = centerX + dx;
                        int py = centerY + dy;

                        if (px < 0 || px >= WorldWidth || py < 0 || py >= WorldHeight)
                            continue;

                        // Rotates the cell offset into the rectangle's local frame, so the inside
                        // test below is an axis-aligned comparison.
                        float relX = dx * cosA + dy * sinA;
                        float relY = -dx * sinA + dy * cosA;

                        float offX_edge = edgeOffsetsX[px, py];
                        float offY_edge = edgeOffsetsY[px, py];
                        
                        float curHalfW = w / 2f + offX_edge;
                        float curHalfT = t / 2f + offY_edge;

                        // Stone overwrites whatever is there, including clouds. `islandBlocks`
                        // counts a cell again each time another rectangle covers it.
                        if (Mathf.Abs(relX) <= curHalfW && Mathf.Abs(relY) <= curHalfT)
                        {
                            _tiles[px, py] = STONE;
                            _health[px, py] = maxHealth;
                            islandBlocks++;
                        }
                    }
                }
            }
        }

        // Step 4: Bridges
        GenerateIslandBridges();

        // Step 5: Ores
        GenerateOreClusters();

        // Step 6: Gems
        GenerateGemBlocks();

        // Step 7: Decorations
        GenerateGrassDecorations();

        // Step 8: Background
        GenerateFloatingIslandsBackground();
        
        // Step 9: Structures
        GenerateStructurePositions();

        GD.Print($"[TerrainManager] Generated {islandCount} composite islands ({islandBlocks} blocks), {cloudBlocks} cloud blocks");
    }

    /// <summary>
    /// Generate bridge connections between floating islands
    /// </summary>
    private void GenerateIslandBridges()
    {
        // Scans every interior cell and turns an empty cell into stone when it has a stone
        // neighbour above, below, left or right, and the bridge noise there exceeds 0.6. Cloud
        // cells are neither filled nor counted as neighbours.
        FastNoiseLite bridgeNoise = new FastNoiseLite();
        bridgeNoise.NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex;
        bridgeNoise.Seed = (int)(NoiseSeed + 3000f);
        bridgeNoise.Frequency = 0.1f;

        int bridgeBlocks = 0;
        int maxHealth = GetMaxHealth(STONE);
        
        // Scan for adjacent islands and create bridges
        for (int x = 1; x < WorldWidth - 1; x++)
        {
            PumpOsEvents();
            // `_tiles` is updated during the scan, which runs column by column from the top. A
            // newly placed block can therefore act as the neighbour for cells further right or
            // below, letting bridges grow through high-noise patches within a single pass.
            for (int y = 1; y < WorldHeight - 1; y++)
            {
                if (_tiles[x, y] == EMPTY) // Empty space
                {
                    // Check if this could be a bridge location
                    bool hasLeft = _tiles[x - 1, y] == STONE;
                    bool hasRight = _tiles[x + 1, y] == STONE;
                    bool hasUp = _tiles[x, y - 1] == STONE;
                    bool hasDown = _tiles[x, y + 1] == STONE;

                    // Bridge should connect islands
                    if (hasLeft || hasRight || hasUp || hasDown)
                    {
                        // Sample bridge noise
                        int absX = x - WorldOffsetX;
                        int absY = y;
                        // The noise is sampled in world coordinates, so the bridge pattern stays
                        // put in world space whatever `WorldOffsetX` is.
                        float bridgeValue = bridgeNoise.GetNoise2D(absX, absY);
                        
                        // Higher bridge value = more likely to place bridge block
                        if (bridgeValue > 0.6f)
                        {
                            _tiles[x, y] = STONE; // Solid bridge block
                            _health[x, y] = maxHealth;
                            bridgeBlocks++;
                        }
                    }
                }
            }
        }

        GD.Print($"[TerrainManager] Generated {bridgeBlocks} bridge blocks");
    }

    /// <summary>
    /// Clear blocks to create elevator shaft to well layer
    /// </summary>
    private void ClearElevatorShaft()
    {
        // Only clear shaft for floating islands layer
        if (CurrentLayer.GenType != GenerationType.FloatingIslands)
            return;
        
        // Elevator shaft: clear from sky (y=0) to well layer spawn area
        int shaftStartY = 0;  // Start at top of world
        // `CurrentLayer.SpawnY` is in world rows; the shaft covers rows 0 through `shaftEndY`
        // inclusive.
        int shaftEndY = CurrentLayer.SpawnY + 30;  // 30 blocks past spawn to ensure clearance
        
        // Shaft dimensions: 5 blocks wide (center + 2 left + 2 right)
        int clearedCount = 0;
        // X runs from -2 to 2 in world coordinates around world column 0. `WorldToTex` converts
        // each cell, and cells outside the grid are skipped.
        for (int x = -2; x <= 2; x++) // 5 blocks centered at player spawn
        {
            for (int y = shaftStartY; y <= shaftEndY; y++)
            {
                var pos = WorldToTex(new Vector2I(x, y));
                if (IsValidTexPos(pos))
                {
                    // Clear everything except cloud platform blocks
                    if (_tiles[pos.X, pos.Y] != EMPTY && _tiles[pos.X, pos.Y] != CLOUD)
                    {
                        _tiles[pos.X, pos.Y] = EMPTY;
                        _health[pos.X, pos.Y] = 0;
                        _hasGold[pos.X, pos.Y] = false;
                        clearedCount++;
                    }
                }
            }
        }

        GD.Print($"[TerrainManager] Cleared {clearedCount} blocks for elevator shaft (width: 5, depth: {shaftEndY - shaftStartY})");
    }

    /// <summary>
    /// Generate background for floating islands
    /// </summary>
    private void GenerateFloatingIslandsBackground()
    {
        // Returns without logging when there is no background layer, unlike
        // `GenerateBackgroundTerrain`.
        if (_backgroundLayer == null)
            return;

        // A fresh array replaces any earlier background data, so every cell ends up as 0 or 1.
        _backgroundTiles = new byte[WorldWidth, WorldHeight];
        
        FastNoiseLite bgNoise = new FastNoiseLite();
        bgNoise.NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex;
        bgNoise.Seed = (int)(NoiseSeed + 5000f);
        bgNoise.Frequency = 0.015f;

        for (int x = 0; x < WorldWidth; x++)
        {
            PumpOsEvents();
            for (int y = 0; y < WorldHeight; y++)
            {
                int absX = x - WorldOffsetX;
                int absY = y;
                
                float bgValue = bgNoise.GetNoise2D(absX, absY);
                
                // Sparse background tiles for subtle depth
                if (bgValue > 0.7f)
                {
                    _backgroundTiles[x, y] = 1;
                }
                else
                {
                    _backgroundTiles[x, y] = 0;
                }
            }
        }

        GD.Print("[TerrainManager] Generated floating islands background");
    }

    private void GenerateBackgroundTerrain()
    {
        // Marks background cells in the band from 300 units above the local surface downwards,
        // wherever the remapped Perlin value is at or below `CaveThreshold`. A missing background
        // layer is logged as an error and no data is produced.
        if (_backgroundLayer == null)
        {
            GD.PrintErr("[TerrainManager] GenerateBackgroundTerrain: BackgroundLayer is null!");
            return;
        }

        GD.Print("[TerrainManager] Generating background terrain...");
        _backgroundTiles = new byte[WorldWidth, WorldHeight];

        // Create a separate noise generator for background tiles
        FastNoiseLite bgNoise = new FastNoiseLite();
        bgNoise.NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin;
        bgNoise.Seed = (int)(NoiseSeed + BackgroundSeedOffset); // Use a different seed for background
        bgNoise.Frequency = 0.02f; // Less frequent than ground tiles
        bgNoise.FractalOctaves = 3;

        int bgTileCount = 0;

        for (int x = 0; x < WorldWidth; x++)
        {
            PumpOsEvents();
            for (int y = 0; y < WorldHeight; y++)
            {
                int worldX = x - WorldOffsetX;
                int worldY = y;

                // Check surface height at this x
                float surfaceHeightAtX = _surfaceNoise.GetNoise1D(worldX) * SurfaceAmplitude;
                float surfaceY = SurfaceBaseY + surfaceHeightAtX;

                bool shouldHaveBackgroundTile = false;

                // Only place background tiles from 300px above the surface downward
                if (worldY >= surfaceY - 300)
                {
                    // Use noise to determine if background tile should be placed
                    float noiseValue = (bgNoise.GetNoise2D(worldX, worldY) + 1.0f) / 2.0f;
                    
                    // The noise is in [0, 1] after remapping, so a higher `CaveThreshold` gives
                    // more background coverage.
                    shouldHaveBackgroundTile = noiseValue <= CaveThreshold;
                }

                _backgroundTiles[x, y] = (byte)(shouldHaveBackgroundTile ? 1 : 0);

                if (shouldHaveBackgroundTile)
                {
                    bgTileCount++;
                }
            }
        }

        GD.Print($"[TerrainManager] Generated {bgTileCount} background tiles");
    }

    /// <summary>
    /// Resets both gold flag grids. It then marks gold on stone or lush stone below the surface
    /// podium wherever the doubled-frequency cave noise exceeds 0.35, with an optional seeded roll
    /// for secondary gold. The tile type is not changed.
    /// </summary>
    private void GenerateOreClusters() { 
        // Clear all ore positions
        for (int x = 0; x < WorldWidth; x++)
        {
            for (int y = 0; y < WorldHeight; y++)
            {
                _hasGold[x, y] = false;
                _hasSecondaryGold[x, y] = false;
            }
        }

        int oreTilesGenerated = 0;
        int secondaryGoldCount = 0;
        // The fixed seed offset of 500 keeps the secondary-gold rolls repeatable and separate from
        // the island generator's `Random`.
        var rng = new System.Random((int)NoiseSeed + 500);

        // Secondary gold chance for this layer
        float secondaryGoldChance = CurrentLayer.SecondaryGoldChance;

        // Simple approach: direct noise-based generation
        float primaryThreshold = 0.35f; // Base noise threshold
        // The effective cut-off is 0.7 - 0.35 = 0.35 on the raw [-1, 1] noise.
        float threshold = 0.7f - primaryThreshold;

        for (int x = 0; x < WorldWidth; x++)
        {
            PumpOsEvents();
            for (int y = 0; y < WorldHeight; y++)
            {
                if (_tiles[x, y] == STONE || _tiles[x, y] == LUSH_STONE)
                {
                    int absX = x - WorldOffsetX;
                    int absY = y;

                    // Skip ore generation in the surface podium area
                    if (absY < SurfaceBaseY + 5)
                        continue;

                    // Use noise for organic ore distribution
                    float noiseValue = _caveNoise.GetNoise2D(absX * 2f, absY * 2f + 1000);

                    // Primary gold
                    if (noiseValue > threshold)
                    {
                        _hasGold[x, y] = true;
                        // Ore is shown through the gold flag and the raised health; `_tiles` keeps
                        // its `STONE` or `LUSH_STONE` value.
                        _health[x, y] = GetMaxHealth(GOLD_ORE); // Gold ore tile
                        oreTilesGenerated++;

                        // Secondary gold (only when chance > 0)
                        if (secondaryGoldChance > 0 && rng.NextDouble() < secondaryGoldChance)
                        {
                            _hasSecondaryGold[x, y] = true;
                            secondaryGoldCount++;
                        }
                    }
                }
            }
        }

        if (secondaryGoldCount > 0)
        {
            GD.Print($"[TerrainManager] Generated {oreTilesGenerated} ore tiles ({secondaryGoldCount} secondary gold)");
        }
        else
        {
            GD.Print($"[TerrainManager] Generated {oreTilesGenerated} ore tiles using simple noise threshold");
        }
    }

    private void GenerateGemBlocks()
    {
        // ============================================================
        // PROGRESSION-BASED PROCEDURAL SPAWN
        // Crystal chunks spawn in Layers 0-7 based on
        // player progression toward layer completion.
        // ============================================================

        // Reset crystal chunk tracking for this layer
        _crystalChunkPositions.Clear();

        // This function now handles all chunk spawning based on player progression
        _crystalChunksGenerated = true;

        // Only generate chunks for layers 0-7
        if (CurrentLayerIndex > MaxCrystalChunkLayerIndex)
        {
            // Layers beyond the cap keep an empty position list and get no chunks.
            GD.Print($"[TerrainManager] Layer {CurrentLayerIndex} - no crystal chunks (only layers 0-7 have them)");
            return;
        }

        // Get player's current chunk count for this layer
        int chunkCount = GetPlayerCrystalChunkCount();
        // Comes from `PlayerUpgrades` when that node exposes the method, otherwise from the fixed
        // default.
        int chunksRequired = GetChunksRequiredForCurrentLayer();

        // Calculate player's current level and progression within this layer
        int playerLevel = GetPlayerLevel();
        
        // Calculate base boost multiplier based on player's progress within the layer's level range.
        int layerMinLevel = CurrentLayerIndex * 10 + 1;
        // Layer n covers levels 10n+1 through 10(n+1); layer 1, for example, covers levels 11–20.
        int layerMaxLevel = (CurrentLayerIndex + 1) * 10;
        
        // Layer 0 uses a shorter level range ending at level 5.
        if (CurrentLayerIndex == 0)
        {
            // Layer 0 covers levels 1–5, so its divisor is 4. The other layers use 9, so the
            // divisor is never zero.
            layerMaxLevel = 5;
        }
        
        // For example, level 15 on layer 1 gives (15-11)/9 ≈ 0.44. Levels below or above the range
        // clamp to 0 or 1.
        float progressionRatio = Mathf.Clamp((float)(playerLevel - layerMinLevel) / (layerMaxLevel - layerMinLevel), 0.0f, 1.0f);
        
        // Quadratic boost from 1× to 3×: a ratio of 0.5 gives 1.5×, and a ratio of 1 gives 3×.
        float boostMultiplier = 1.0f + (2.0f * Mathf.Pow(progressionRatio, 2));
        
        if (CurrentLayerIndex == 0)
        {
            // Layer 0 always gets at least a 1.5× boost.
            boostMultiplier = Mathf.Max(boostMultiplier, 1.5f);
        }

        // Base minimum chunks to guarantee progress is always makeable in the last level of the layer.
        int guaranteedBaseMin = Mathf.Max(0, chunksRequired - chunkCount);
        
        // Random chunks boosted by level progression 
        var rng = new System.Random((int)NoiseSeed + CurrentLayerIndex * 1000);
        // `randomAmount` is 4–6. For example, 5 × 1.5 = 7.5 rounds up to 8 chunks.
        int randomAmount = rng.Next(4, 7);
        int randomChunksToSpawn = (int)Mathf.Ceil(randomAmount * boostMultiplier);
        
        // Spawns at least as many chunks as the player still needs for the layer, even when the
        // random amount is lower.
        int totalChunksToSpawn = Mathf.Max(randomChunksToSpawn, guaranteedBaseMin);
        
        GD.Print($"[TerrainManager] Crystal chunk spawn: level {playerLevel}, progression {progressionRatio:P0}, multiplier {boostMultiplier:F2}x, spawning {totalChunksToSpawn} chunks (need {guaranteedBaseMin})");
        
        // Random samples and the fallback scan both stay 20 cells away from every texture edge.
        int edgeExclusion = 20; // Blocks from map edges

        for (int i = 0; i < totalChunksToSpawn; i++)
        {
            PumpOsEvents();
            
            // Increase cave spawn probability as player progresses through the level
            bool preferCave = progressionRatio > 0.05f || CurrentLayerIndex == 0;
            
            // Later progress pulls chunks toward world X = 0: within 100 cells from a ratio of
            // 0.8, within 200 from 0.5, otherwise within half the world width. These caps apply
            // only when `preferCave` is true; otherwise any valid spot is accepted on the first
            // hit.
            float maxCaveDist = WorldWidth / 2f; // Default: any cave
            if (progressionRatio >= 0.8f)
            {
                maxCaveDist = 100f; // Close to spawn
            }
            else if (progressionRatio >= 0.5f)
            {
                maxCaveDist = 200f; // Medium distance
            }

            bool foundValidSpot = false;
            Vector2I chosenPos = Vector2I.Zero;
            
            // 1. Try Cave Priority spawning (only if probability passes)
            for (int attempt = 0; attempt < 20000; attempt++)
            {
                // Up to 20000 random samples. Candidates must be non-gold stone or lush stone, and
                // no earlier chunk may be within 24 cells on both axes.
                int textureX = rng.Next(edgeExclusion, WorldWidth - edgeExclusion);
                int textureY = rng.Next(edgeExclusion, WorldHeight - edgeExclusion);

                if (_tiles[textureX, textureY] == STONE || _tiles[textureX, textureY] == LUSH_STONE)
                {
                    if (!_hasGold[textureX, textureY])
                    {
                        Vector2I worldPos = new Vector2I(textureX - WorldOffsetX, textureY);
                        
                        bool tooClose = false;
                        foreach (Vector2I prevPos in _crystalChunkPositions)
                        {
                            if (Math.Abs(prevPos.X - worldPos.X) < 25 && Math.Abs(prevPos.Y - worldPos.Y) < 25)
                            {
                                tooClose = true;
                                break;
                            }
                        }

                        if (!tooClose)
                        {
                            if (preferCave)
                            {
                                // Distance is measured along X only, from world column 0.
                                float absDistanceX = Math.Abs(worldPos.X);
                                if (absDistanceX > maxCaveDist)
                                {
                                    continue; // Skip this attempt if too far from spawn
                                }
                                
                                // Within range: check the tapering distance probability
                                // Further spots get a lower chance, close spots get a higher chance
                                float distanceFactor = 1.0f - (absDistanceX / maxCaveDist);
                                // Acceptance probability is `chanceToSpawn` / 10.1. At X = 0 this
                                // is 1; halfway to the cap it is 2.6/10.1 ≈ 26%; at the cap it is
                                // about 1%.
                                float chanceToSpawn = 0.1f + Mathf.Pow(distanceFactor, 2) * 10f; // Range 0.1 to 10.1
                                
                                if ((float)rng.NextDouble() * 10.1f > chanceToSpawn)
                                {
                                    continue; // Failed random chance at this distance
                                }
                            }
                            
                            chosenPos = worldPos;
                            foundValidSpot = true;
                            break;
                        }
                    }
                }
            }

            // 2. Comprehensive scan if random sampling fails (or no valid cave spawn was found/passed)
            if (!foundValidSpot)
            {
                // Fallback: gathers every valid cell with a weight that falls linearly from 5.1 at
                // X = 0 toward 0.1 at half the world width, then picks one by weighted roll.
                List<(Vector2I pos, float weight)> validSpots = new List<(Vector2I, float)>();
                float totalCaveWeight = 0f;

                for (int textureX = edgeExclusion; textureX < WorldWidth - edgeExclusion; textureX++)
                {
                    PumpOsEvents();
                    for (int textureY = edgeExclusion; textureY < WorldHeight - edgeExclusion; textureY++)
                    {
                        if (_tiles[textureX, textureY] == STONE || _tiles[textureX, textureY] == LUSH_STONE)
                        {
                            if (!_hasGold[textureX, textureY])
                            {
                                Vector2I worldPos = new Vector2I(textureX - WorldOffsetX, textureY);
                                
                                bool tooClose = false;
                                foreach (Vector2I prevPos in _crystalChunkPositions)
                                {
                                    if (Math.Abs(prevPos.X - worldPos.X) < 25 && Math.Abs(prevPos.Y - worldPos.Y) < 25)
                                    {
                                        tooClose = true;
                                        break;
                                    }
                                }

                                if (!tooClose)
                                {
                                    // Calculate weight: closer to center gives higher weight
                                    float absDistanceX = Math.Abs(worldPos.X);
                                    float maxDist = WorldWidth / 2f;
                                    
                                    float distanceFactor = 1.0f - (absDistanceX / maxDist);
                                    // Weight between 0.1 and 5.1
                                    float weight = 0.1f + distanceFactor * 5f;
                                    
                                    validSpots.Add((worldPos, weight));
                                    totalCaveWeight += weight;
                                }
                            }
                        }
                    }
                }

                // No remaining valid cell ends the whole spawn loop, so fewer chunks than planned
                // may be placed.
                if (validSpots.Count == 0)
                {
                    GD.Print($"[TerrainManager] No valid positions for crystal chunks (placed {_crystalChunkPositions.Count})");
                    break;
                }

                // Weighted random selection for comprehensive scan results (favoring spots near the center)
                float roll = (float)rng.NextDouble() * totalCaveWeight;
                float cumulative = 0f;
                chosenPos = validSpots[0].pos;
                
                foreach (var (pos, weight) in validSpots)
                {
                    cumulative += weight;
                    if (roll <= cumulative)
                    {
                        chosenPos = pos;
                        break;
                    }
                }
                
                foundValidSpot = true;
            }

            // Spawn Chunk at chosenPos
            Vector2I finalTexPos = WorldToTex(chosenPos);
            if (IsValidTexPos(finalTexPos))
            {
                _hasGem[finalTexPos.X, finalTexPos.Y] = true;
                _tiles[finalTexPos.X, finalTexPos.Y] = CRYSTAL_CHUNK;
                _health[finalTexPos.X, finalTexPos.Y] = GetMaxHealth(CRYSTAL_CHUNK);
                _crystalChunkPositions.Add(chosenPos);
                
                // Only layers 0–3 have names; the others log as `"Unknown"`, and the name is used
                // only in the log.
                string layerName = CurrentLayerIndex switch
                {
                    0 => "Gold",
                    1 => "Cobalt",
                    2 => "Iron",
                    3 => "Crystal",
                    _ => "Unknown"
                };
                GD.Print($"[TerrainManager] Placed {layerName} crystal chunk at {chosenPos} (level: {playerLevel}, progression: {progressionRatio:P0})");
            }
        }

        GD.Print($"[TerrainManager] Generated {_crystalChunkPositions.Count} crystal chunks for layer {CurrentLayerIndex}");
    }

    // Get player's current level
    private int GetPlayerLevel()
    {
        // Reads the level from the `PlayerUpgrades` node at the root, falling back to level 1 when
        // that node is absent.
        var playerUpgrades = GetNodeOrNull("/root/PlayerUpgrades");
        if (playerUpgrades == null)
            return 1; // Default to level 1
        
        return (int)playerUpgrades.Call("get_player_level");
    }

    // Helper method to get player's current crystal chunk count for current layer
    private int GetPlayerCrystalChunkCount()
    {
        // Expects a `"gems"` dictionary keyed by layer index. It returns 0 when the node is
        // missing, the property is not a dictionary, or the layer has no entry.
        var playerUpgrades = GetNodeOrNull("/root/PlayerUpgrades");
        if (playerUpgrades == null)
            return 0; // Default to 0 chunks

        var gemsData = playerUpgrades.Get("gems");
        if (gemsData.VariantType == Variant.Type.Dictionary)
        {
            var gems = gemsData.AsGodotDictionary();
            if (gems.ContainsKey(CurrentLayerIndex))
                return gems[CurrentLayerIndex].AsInt32();
        }
        
        return 0; // Default to 0 chunks if not found
    }

    // Helper method to get chunks required for current layer
    private int GetChunksRequiredForCurrentLayer()
    {
        // The `HasMethod` check lets a `PlayerUpgrades` node without this method fall back to
        // `CrystalChunksRequiredForPickaxeUpgrade`.
        var playerUpgrades = GetNodeOrNull("/root/PlayerUpgrades");
        if (playerUpgrades != null && playerUpgrades.HasMethod("get_chunks_required_for_layer"))
        {
            return (int)playerUpgrades.Call("get_chunks_required_for_layer", CurrentLayerIndex);
        }
        return CrystalChunksRequiredForPickaxeUpgrade; // Default chunk requirement
    }
}
