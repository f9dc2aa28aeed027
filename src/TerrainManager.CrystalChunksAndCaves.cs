using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MiningGame;

/// <summary>
/// Generates the layered terrain from seeded noise and manages its lava, crystal and water effects.
/// </summary>
public partial class TerrainManager : Node2D
{
	private void SpawnCrystalShards(Vector2 worldPixelPos)
	{
		var texture = GetCrystalChunkTextureForCurrentLayer();
		if (_crystalChunkContainer == null || texture == null)
			return;
		if (_crystalChunkTexture == null)
			return;

		// Each layer's crystal frame is one tile wide, laid out side by side along X. For example,
		// layer 3 with TileSize 16 starts at x = 48.
		int frameX = CurrentLayerIndex * TileSize;
		// Clamps the frame to the texture so a layer index past the last frame cannot read outside
		// the image. That case gives a width of 0 or less and returns.
		int frameW = Math.Min(TileSize, Math.Min(_crystalChunkTexture.GetWidth() - frameX, _crystalChunkTexture.GetHeight()));
		if (frameW <= 0)
			return;

		// Shards are smaller than the tile.
		int shardSize = Math.Max(4, frameW / 2);
		// The generator is unseeded, so shard motion differs on every break and is independent of
		// NoiseSeed.
		var rng = new System.Random();
		const int shardCount = 8;
		for (int i = 0; i < shardCount; i++)
		{
			// Random region within this layer's tile
			int ox = rng.Next(0, frameW - shardSize + 1);
			// Both offsets share frameW because the frame is square. When shardSize equals frameW,
			// the range is [0,1) and the offset is always 0.
			int oy = rng.Next(0, frameW - shardSize + 1);

			var atlas = new AtlasTexture();
			atlas.Atlas = _crystalChunkTexture;
			atlas.Region = new Rect2(frameX + ox, oy, shardSize, shardSize);

			var shard = new Sprite2D();
			shard.Name = $"CrystalShard_{i}";
			shard.Texture = atlas;
			shard.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
			shard.Position = worldPixelPos;
			shard.ZIndex = 1;

			// Flight: fan evenly around the origin, slightly jittered; mostly outward and up.
			float baseAngle = i * (Mathf.Pi * 2f / shardCount);
			float jitter = (float)rng.NextDouble() * 0.7f - 0.35f;
			float angle = baseAngle + jitter;
			float distance = 90f + (float)rng.NextDouble() * 80f;
			Vector2 velocity = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
			velocity.Y -= 60f; // slight upward bias
			float spin = ((float)rng.NextDouble() - 0.5f) * Mathf.Pi * 6f;

			// Captured before AddChild so the scale tween shrinks to 60% of the sprite's own
			// starting scale.
			Vector2 originalScale = shard.Scale;
			_crystalChunkContainer.AddChild(shard);

			Vector2 startPos = worldPixelPos;
			Vector2 startVel = velocity;
			// The tween is bound to the shard, so it stops if the shard is freed early. The
			// IsInstanceValid checks cover any callback that still fires.
			var tween = shard.CreateTween();
			tween.SetParallel(true);
			// Position is driven by a lambda rather than TweenProperty so gravity can be added as
			// a t² term. At t = 0.95 the drop is 210 × 0.9025, about 190 pixels.
			tween.TweenMethod(Callable.From((float t) =>
			{
				if (!GodotObject.IsInstanceValid(shard))
					return;
				// Parabola: pos = startPos + velocity*t + gravity*t^2 (world pixels)
				shard.Position = startPos + startVel * t + new Vector2(0f, 210f * t * t);
			}), 0f, 0.95f, 0.95);
			tween.TweenProperty(shard, "rotation", spin, 0.95);
			// The fade begins at 0.38 s and lasts 0.57 s, so it ends together with the 0.95 s
			// motion.
			tween.TweenProperty(shard, "modulate:a", 0f, 0.57).SetDelay(0.38);
			tween.TweenProperty(shard, "scale", originalScale * 0.6f, 0.95).SetEase(Tween.EaseType.In);
			// Turning parallel mode off makes the free callback wait for all the parallel tweens
			// above to finish.
			tween.SetParallel(false);
			tween.TweenCallback(Callable.From(() =>
			{
				if (GodotObject.IsInstanceValid(shard))
					shard.QueueFree();
			}));
		}
	}

	private const string CrystalChunkTexturePath = "res://Assets/crystal_chunks.png";

	/// <summary>
	/// Sets up what the crystal chunks need: the sprite container, the chunk art (one TileSize
	/// frame per layer, side by side along X), the shimmer and glow materials, and the six crystal
	/// sound players fed from the crystal SFX exports.
	/// </summary>
	private void SetupCrystalChunkLayer()
	{
		_crystalChunkContainer = new Node2D();
		_crystalChunkContainer.Name = "CrystalChunks";
		_crystalChunkContainer.ZIndex = 1;
		AddChild(_crystalChunkContainer);

		_crystalChunkTexture = GD.Load<Texture2D>(CrystalChunkTexturePath);
		if (_crystalChunkTexture == null)
			GD.PrintErr($"[TerrainManager] Could not load crystal chunk texture: {CrystalChunkTexturePath}");

		// The crystal decoration shader gives the chunks glow and sparkle without any sway.
		var shimmerShader = GD.Load<Shader>("res://Shaders/mushroom_deco_wind_glow.gdshader");
		if (shimmerShader != null)
		{
			_crystalShimmerMaterial = new ShaderMaterial();
			_crystalShimmerMaterial.Shader = shimmerShader;
			_crystalShimmerMaterial.SetShaderParameter("amplitude", 0.0f);
			_crystalShimmerMaterial.SetShaderParameter("time_scale", 0.0f);
			_crystalShimmerMaterial.SetShaderParameter("glow_color", CurrentLayer.OreGlowColor);
			_crystalShimmerMaterial.SetShaderParameter("glow_intensity", 0.5f);
			_crystalShimmerMaterial.SetShaderParameter("sparkle_intensity", 1.0f);
			_crystalShimmerMaterial.SetShaderParameter("sparkle_color", CurrentLayer.OreGlowColor.Lightened(0.5f));
		}

		// The chunks glow with the soft additive halo the decorations share.
		SetupDecorationGlow();
		_crystalGlowTexture = _decoGlowTexture;
		_crystalGlowMaterial = _decoGlowMaterial;

		AudioStreamPlayer AddCrystalPlayer(string name, AudioStream stream)
		{
			var player = new AudioStreamPlayer { Name = name, Stream = stream };
			AddChild(player);
			return player;
		}
		_crystalHitPlayer = AddCrystalPlayer("CrystalHitPlayer", CrystalHitSfx);
		_crystalMilestone1Player = AddCrystalPlayer("CrystalMilestone1Player", CrystalHitMilestone1Sfx);
		_crystalMilestone2Player = AddCrystalPlayer("CrystalMilestone2Player", CrystalHitMilestone2Sfx);
		_crystalMilestone3Player = AddCrystalPlayer("CrystalMilestone3Player", CrystalHitMilestone3Sfx);
		_crystalMilestone4Player = AddCrystalPlayer("CrystalMilestone4Player", CrystalHitMilestone4Sfx);
		_crystalBreakPlayer = AddCrystalPlayer("CrystalBreakPlayer", CrystalBreakSfx);
	}

	/// <summary>This layer's frame of the crystal chunk art, or null when the art has none for it.</summary>
	private Texture2D GetCrystalChunkTextureForCurrentLayer()
	{
		if (_crystalChunkTexture == null || (CurrentLayerIndex + 1) * TileSize > _crystalChunkTexture.GetWidth())
			return null;

		var frame = new AtlasTexture();
		frame.Atlas = _crystalChunkTexture;
		frame.Region = new Rect2(CurrentLayerIndex * TileSize, 0, TileSize, TileSize);
		return frame;
	}

	/// <summary>
	/// Puts the crystal sprite, with its glow behind it, over a type-8 cell. Loads and flushes call
	/// this for cells that may have one already, and a live one is then left as it is.
	/// </summary>
	private void CreateCrystalChunkSprite(Vector2I worldPos)
	{
		if (_crystalChunkSprites.TryGetValue(worldPos, out var existing) && GodotObject.IsInstanceValid(existing))
			return;
		var texture = GetCrystalChunkTextureForCurrentLayer();
		if (_crystalChunkContainer == null || texture == null)
			return;

		var sprite = new Sprite2D();
		sprite.Name = $"CrystalChunk_{worldPos.X}_{worldPos.Y}";
		sprite.Texture = texture;
		sprite.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
		sprite.Position = TileToPixel(worldPos) + new Vector2(TileSize * 0.5f, TileSize * 0.5f);
		sprite.Material = _crystalShimmerMaterial;

		AddCrystalGlow(sprite, "CrystalGlow");

		_crystalChunkContainer.AddChild(sprite);
		_crystalChunkSprites[worldPos] = sprite;
	}

	/// <summary>Adds a sprite of the crystal glow, in the layer's ore glow colour, behind a chunk.</summary>
	private Sprite2D AddCrystalGlow(Node2D chunk, string name)
	{
		var glow = new Sprite2D();
		glow.Name = name;
		glow.Texture = _crystalGlowTexture;
		glow.Material = _crystalGlowMaterial;
		glow.Modulate = CurrentLayer.OreGlowColor;
		glow.ShowBehindParent = true;
		chunk.AddChild(glow);
		return glow;
	}

	/// <summary>
	/// Each hit on a crystal chunk plays a tink at a random pitch: the tink of its milestone band
	/// (hits 1-10, 11-20, 21-30 and 31-50), or the plain hit sound where the band has none.
	/// Entering a new band brightens and swells the chunk and grows its spinning rays.
	/// </summary>
	private void UpdateCrystalChunkEffects(Vector2I worldPos, int hits)
	{
		int milestone = hits <= 10 ? 1 : hits <= 20 ? 2 : hits <= 30 ? 3 : 4;
		if (!_crystalCurrentMilestone.TryGetValue(worldPos, out int current) || current != milestone)
		{
			_crystalCurrentMilestone[worldPos] = milestone;
			if (_crystalChunkSprites.TryGetValue(worldPos, out var sprite) && GodotObject.IsInstanceValid(sprite))
			{
				float strength = 1f + milestone * 0.15f;
				sprite.Modulate = new Color(strength, strength, strength, 1f);
				sprite.Scale = Vector2.One * (1f + milestone * 0.05f);

				if (!_crystalSpinningRays.TryGetValue(worldPos, out var rays) || !GodotObject.IsInstanceValid(rays))
				{
					var raySprite = AddCrystalGlow(sprite, "CrystalRays");
					// One full turn every two seconds for as long as the chunk stands; the tween
					// ends with the sprite.
					raySprite.CreateTween().SetLoops().TweenMethod(
						Callable.From((float angle) => { raySprite.Rotation = angle; }), 0f, Mathf.Pi * 2f, 2.0);
					rays = raySprite;
					_crystalSpinningRays[worldPos] = rays;
				}
				rays.Scale = Vector2.One * (0.5f + milestone * 0.25f);
			}
		}

		var tink = milestone switch
		{
			1 => _crystalMilestone1Player,
			2 => _crystalMilestone2Player,
			3 => _crystalMilestone3Player,
			_ => _crystalMilestone4Player,
		};
		if (tink?.Stream == null)
			tink = _crystalHitPlayer;
		if (tink != null)
		{
			tink.PitchScale = 0.9f + GD.Randf() * 0.2f;
			tink.Play();
		}
	}

	/// <summary>The shatter: the break sound, and shards flying out from the cell's centre.</summary>
	private void PlayCrystalBreakEffect(Vector2I worldPos)
	{
		_crystalBreakPlayer?.Play();
		SpawnCrystalShards(TileToPixel(worldPos) + new Vector2(TileSize * 0.5f, TileSize * 0.5f));
	}

	private void RemoveCrystalChunkSprite(Vector2I worldPos)
	{
		if (_crystalChunkSprites.TryGetValue(worldPos, out var sprite))
		{
			sprite.QueueFree();
			_crystalChunkSprites.Remove(worldPos);
		}
		// The ray and milestone entries are removed even when no sprite was found, so no stale
		// state stays at this tile.
		_crystalSpinningRays.Remove(worldPos);
		_crystalCurrentMilestone.Remove(worldPos);
	}

	private void GenerateTerrain()
	{
		ulong startMs = Time.GetTicksMsec();

		// Check if this layer has custom terrain generation
		if (CurrentLayer.GenType == GenerationType.FloatingIslands)
		{
			GenerateFloatingIslandsTerrain();
		}
		else if (CurrentLayer.GenType == GenerationType.LowCeiling)
		{
			GenerateLowCeilingTerrain();
		}
		else if (CurrentLayer.GenType == GenerationType.Cellular)
		{
			GenerateCellularTerrain();
		}
		else if (CurrentLayer.GenType == GenerationType.WarpedRidged)
		{
			GenerateWarpedRidgedTerrain();
		}
		else
		{
			GenerateStandardTerrain();
		}

		ulong elapsedMs = Time.GetTicksMsec() - startMs;
		GD.Print($"[TerrainManager] Generated terrain in {elapsedMs}ms");

		// Auto-export PNG after terrain is ready
		if (AutoExportBackground && !_exportTriggered)
		{
			_exportTriggered = true;
			// Deferred so the export runs after the current frame, once generation has returned.
			// _exportTriggered makes it happen at most once per instance.
			CallDeferred(nameof(ExportBackgroundToPng));
		}
	}

	/// <summary>
	/// Standard terrain generation: solid base + ore + decorations + background
	/// </summary>
	private void GenerateStandardTerrain()
	{
		var sw = Stopwatch.StartNew();
		var passTimes = new System.Text.StringBuilder();

		int maxHealth = GetMaxHealth(STONE);
		// Step 1: Solid tiles become dirt, the rest air.
		for (int texX = 0; texX < WorldWidth; texX++)
		{
			// Called once per column to keep the OS event loop responsive during long generation.
			PumpOsEvents();
			int worldX = texX - WorldOffsetX;

			for (int worldY = 0; worldY < WorldHeight; worldY++)
			{
				if (CalculateIsSolid(worldX, worldY))
				{
					_tiles[texX, worldY] = STONE;
					_health[texX, worldY] = maxHealth;
				}
				else
				{
					_tiles[texX, worldY] = EMPTY;
					_health[texX, worldY] = 0;
				}

				_hasGold[texX, worldY] = false;
			}
		}

		// Lap is called after every pass, so each entry in passTimes records the time of that pass
		// alone.
		Lap("stone", ref sw, ref passTimes);

		// Step 2.5: Mushroom biomes and their top platforms must exist before ore
		// placement. Otherwise an ore cluster can overwrite the bouncy platform.
		GenerateMushroomPlatforms();
		Lap("platforms", ref sw, ref passTimes);

		// Step 3: Place rare ore clusters (gem ores on non-mushroom biomes,
		// mushroom caps on the mushroom-forest biome).
		GenerateOreClusters();
		Lap("ore", ref sw, ref passTimes);

		// Step 3.5: Place airborne & gem colored blocks
		GenerateGemBlocks();
		Lap("gems", ref sw, ref passTimes);

		// Step 4: Generate grass-topped platforms (visual decoration only)
		GenerateGrassDecorations();
		Lap("grass", ref sw, ref passTimes);

		// Step 4.5: Generate hanging decorations under platforms
		GenerateHangingDecorations();
		Lap("hanging", ref sw, ref passTimes);

		// Step 4.6: Generate 2x2 ground decorations on surface
		Generate2x2GroundDecorations();
		Lap("deco2x2", ref sw, ref passTimes);

		// Step 4.7: Generate single-tile crystal decorations on surface
		GenerateCrystalDecorations();
		Lap("crystal", ref sw, ref passTimes);

		// Step 4.8: Generate glowing crystal grass patches on the top floor
		GenerateCrystalGrassDecorations();
		Lap("crystalgrass", ref sw, ref passTimes);

		// Step 4.9: Glowing mushrooms on the surface of mushroom-forest biomes.
		GenerateMushroomDecorations();
		Lap("mushroomdeco", ref sw, ref passTimes);

		// Step 5: Fill empty cave spaces with background structures
		GenerateBackgroundTerrain();
		Lap("background", ref sw, ref passTimes);

		// Step 6: Generate structure positions for enemy spawning
		GenerateStructurePositions();
		Lap("structures", ref sw, ref passTimes);

		GD.Print($"[TerrainManager] Standard pass times: {passTimes}");
	}

	/// <summary>
	/// Low ceiling terrain generation for Crystal Caverns - creates a cave system with low ceiling
	/// </summary>
	private void GenerateLowCeilingTerrain()
	{
		GD.Print("[TerrainManager] Generating low ceiling terrain (Crystal Caverns)...");
		var sw = Stopwatch.StartNew();
		var passTimes = new System.Text.StringBuilder();

		var layer = CurrentLayer;
		// This rng is never used in this method.
		var rng = new System.Random((int)NoiseSeed);

		// Layer-specific noise for this cave
		var lowCeilingStrata = new FastNoiseLite();
		lowCeilingStrata.NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex;
		lowCeilingStrata.Seed = (int)(NoiseSeed);
		lowCeilingStrata.Frequency = layer.LowCeilingStrataFrequency; // Layer params
		lowCeilingStrata.FractalType = FastNoiseLite.FractalTypeEnum.Fbm;
		lowCeilingStrata.FractalOctaves = 4;
		lowCeilingStrata.FractalLacunarity = 2.0f;
		lowCeilingStrata.FractalGain = 0.5f;

		// Vertical variation noise - creates height differences
		var lowCeilingVertical = new FastNoiseLite();
		lowCeilingVertical.NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex;
		lowCeilingVertical.Seed = (int)(NoiseSeed + 500);
		lowCeilingVertical.Frequency = layer.LowCeilingVerticalFrequency;
		lowCeilingVertical.FractalType = FastNoiseLite.FractalTypeEnum.Fbm;
		lowCeilingVertical.FractalOctaves = 3;

		// Tunnel detail noise
		var lowCeilingTunnel = new FastNoiseLite();
		lowCeilingTunnel.NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex;
		lowCeilingTunnel.Seed = (int)(NoiseSeed + 1500);
		lowCeilingTunnel.Frequency = 0.03f;
		lowCeilingTunnel.FractalType = FastNoiseLite.FractalTypeEnum.Fbm;
		lowCeilingTunnel.FractalOctaves = 2;

		// Large pillar noise for structural supports
		var lowCeilingPillar = new FastNoiseLite();
		lowCeilingPillar.NoiseType = FastNoiseLite.NoiseTypeEnum.Cellular;
		lowCeilingPillar.Seed = (int)(NoiseSeed + 2500);
		lowCeilingPillar.Frequency = 0.06f;

		int maxHealth = GetMaxHealth(STONE);
		for (int texX = 0; texX < WorldWidth; texX++)
		{
			PumpOsEvents();
			for (int texY = 0; texY < WorldHeight; texY++)
			{
				// Convert texture coordinates to world coordinates
				int worldX = texX - WorldOffsetX;
				int worldY = texY;

				// Get surface height at this X coordinate
				float surfaceHeight = GetSurfaceHeight(worldX);

				// Above surface = air
				if (worldY < surfaceHeight)
				{
					_tiles[texX, texY] = EMPTY;
					_health[texX, texY] = 0;
					_hasGold[texX, texY] = false;
					continue;
				}

				// Outside map bounds = air
				if (worldX < MapLeft || worldX >= MapRight || worldY >= MapHeight)
				{
					_tiles[texX, texY] = EMPTY;
					_health[texX, texY] = 0;
					_hasGold[texX, texY] = false;
					continue;
				}

				bool isSolid;

				// Layer-specific ceiling noise
				float normalizedX = worldX;
				// Stretching Y by 1.8 compresses features vertically, giving wide, flat strata.
				float normalizedY = worldY * 1.8f;
				float strataValue = lowCeilingStrata.GetNoise2D(normalizedX, normalizedY);
				float verticalValue = lowCeilingVertical.GetNoise2D(normalizedX * 0.5f, worldY);
				// Maps a weighted sum in [-1,1] to [0,1], so the thresholds below work on a
				// normalized value.
				float combinedNoise = (strataValue * 0.7f + verticalValue * 0.3f + 1f) / 2f;

				// Apparent ceiling: threshold is LOW (from layer params), creating a low ceiling
				if (combinedNoise > layer.LowCeilingThreshold)
				{
					// Above threshold = AIR (open cavern)
					isSolid = false;
				}
				else if (combinedNoise > layer.LowCeilingThreshold * 0.85f)
				{
					// Near threshold = tunnels below low ceiling
					float tunnelNoise = lowCeilingTunnel.GetNoise2D(normalizedX, worldY * 2f);
					float normalizedTunnel = (tunnelNoise + 1f) / 2f;
					// Only the top 18% of tunnel noise opens air in the transition band.
					isSolid = normalizedTunnel <= 0.82f;
				}
				else
				{
					// Below threshold = SOLID rock
					isSolid = true;
				}

				// Add structural pillars for support (larger cellular features)
				if (!isSolid && combinedNoise > layer.LowCeilingThreshold + 0.1f)
				{
					float pillarNoise = lowCeilingPillar.GetNoise2D(worldX, worldY);
					float normalizedPillar = (pillarNoise + 1f) / 2f;

					// Multiplying by 3 means a chance of 1/3 or more fills every deep cavern tile.
					if (normalizedPillar < layer.LowCeilingPillarChance * 3f)
					{
						isSolid = true;
					}
				}

				if (isSolid)
				{
					_tiles[texX, texY] = STONE;
					_health[texX, texY] = maxHealth;
				}
				else
				{
					_tiles[texX, texY] = EMPTY;
					_health[texX, texY] = 0;
				}

				_hasGold[texX, texY] = false;
			}
		}

		Lap("strata", ref sw, ref passTimes);

		// Layer 4 gets thin molten tunnels carved through it.
		if (CurrentLayerIndex == 4)
		{
			// Runs before ore placement so ore is never put into tiles that are later carved out.
			CarveMoltenTunnelOverlay();
		}
		Lap("carve", ref sw, ref passTimes);

		// Generate ores and decorations for cave biome
		GenerateOreClusters();
		Lap("ore", ref sw, ref passTimes);
		GenerateGemBlocks();
		Lap("gems", ref sw, ref passTimes);
		GenerateGrassDecorations();
		Lap("grass", ref sw, ref passTimes);
		GenerateHangingDecorations();
		Lap("hanging", ref sw, ref passTimes);
		Generate2x2GroundDecorations();
		Lap("deco2x2", ref sw, ref passTimes);
		GenerateCrystalDecorations();
		Lap("crystal", ref sw, ref passTimes);
		GenerateCrystalGrassDecorations();
		Lap("crystalgrass", ref sw, ref passTimes);
		GenerateBackgroundTerrain();
		Lap("background", ref sw, ref passTimes);
		GenerateStructurePositions();
		Lap("structures", ref sw, ref passTimes);

		GD.Print($"[TerrainManager] LowCeiling pass times: {passTimes}");
		GD.Print("[TerrainManager] Low ceiling terrain generation complete");
	}

	private void CarveMoltenTunnelOverlay()
	{
		var moltenTunnel = new FastNoiseLite();
		moltenTunnel.NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex;
		moltenTunnel.Seed = (int)(NoiseSeed + 9301);
		moltenTunnel.Frequency = 0.026f;
		moltenTunnel.FractalType = FastNoiseLite.FractalTypeEnum.Fbm;
		moltenTunnel.FractalOctaves = 3;
		moltenTunnel.FractalLacunarity = 2.0f;
		moltenTunnel.FractalGain = 0.5f;

		var moltenCurve = new FastNoiseLite();
		moltenCurve.NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex;
		moltenCurve.Seed = (int)(NoiseSeed + 9302);
		moltenCurve.Frequency = 0.01f;
		moltenCurve.FractalType = FastNoiseLite.FractalTypeEnum.Fbm;
		moltenCurve.FractalOctaves = 2;

		var moltenJitter = new FastNoiseLite();
		moltenJitter.NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex;
		moltenJitter.Seed = (int)(NoiseSeed + 9303);
		moltenJitter.Frequency = 0.06f;
		moltenJitter.FractalType = FastNoiseLite.FractalTypeEnum.Fbm;
		moltenJitter.FractalOctaves = 2;

		int carved = 0;
		// Skips the outer ring of the world so the carving never opens the world border.
		for (int texX = 1; texX < WorldWidth - 1; texX++)
		{
			for (int texY = 1; texY < WorldHeight - 1; texY++)
			{
				int worldX = texX - WorldOffsetX;
				int worldY = texY;
				if (worldX < MapLeft || worldX >= MapRight || worldY >= MapHeight)
					continue;

				float surfaceHeight = GetSurfaceHeight(worldX);
				float depthBelowSurface = worldY - surfaceHeight;
				// Leaves at least 8 tiles of rock under the surface. The second tunnel set appears
				// only below 24 tiles.
				if (depthBelowSurface < 8f)
					continue;

				float curveX = moltenCurve.GetNoise2D(worldX, worldY) * 26f;
				float curveY = moltenCurve.GetNoise2D(worldX + 250f, worldY - 170f) * 18f;
				float localWidth = (moltenJitter.GetNoise2D(worldX, worldY) + 1f) * 0.5f;
				float threshold = 0.022f + localWidth * 0.018f;
				// Small absolute noise values trace thin lines along the zero crossings. The
				// threshold of 0.022 to 0.040 sets the tunnel width.
				float tunnelA = Mathf.Abs(moltenTunnel.GetNoise2D(worldX + curveX, (worldY + curveY) * 0.68f));
				float tunnelB = Mathf.Abs(moltenTunnel.GetNoise2D((worldX + curveX) * 0.72f + 420f, worldY + curveY - 260f));
				bool shouldCarve = tunnelA < threshold || (depthBelowSurface > 24f && tunnelB < threshold * 0.85f);

				if (!shouldCarve)
					continue;

				// Air is skipped so it is not counted, and clouds are kept as they are.
				if (_tiles[texX, texY] == EMPTY || _tiles[texX, texY] == CLOUD)
					continue;

				_tiles[texX, texY] = EMPTY;
				_health[texX, texY] = 0;
				_hasGold[texX, texY] = false;
				carved++;
			}
		}

		GD.Print($"[TerrainManager] Carved {carved} thin molten tunnel overlay tiles");
	}

	/// <summary>
	/// Molten flow terrain generation: noise-carved caverns, tunnels and pockets.
	/// Lava pools are placed after background terrain.
	/// </summary>
	private void GenerateCellularTerrain()
	{
		GD.Print("[TerrainManager] Generating molten flow terrain...");

		var moltenCavern = new FastNoiseLite();
		moltenCavern.NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex;
		moltenCavern.Seed = (int)(NoiseSeed + 9101);
		moltenCavern.Frequency = 0.02f;
		moltenCavern.FractalType = FastNoiseLite.FractalTypeEnum.Fbm;
		moltenCavern.FractalOctaves = 4;
		moltenCavern.FractalLacunarity = 2.0f;
		moltenCavern.FractalGain = 0.52f;

		var moltenHeat = new FastNoiseLite();
		moltenHeat.NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex;
		moltenHeat.Seed = (int)(NoiseSeed + 9102);
		moltenHeat.Frequency = 0.043f;
		moltenHeat.FractalType = FastNoiseLite.FractalTypeEnum.Ridged;
		moltenHeat.FractalOctaves = 3;

		var moltenDetail = new FastNoiseLite();
		moltenDetail.NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex;
		moltenDetail.Seed = (int)(NoiseSeed + 9104);
		moltenDetail.Frequency = 0.085f;
		moltenDetail.FractalType = FastNoiseLite.FractalTypeEnum.Fbm;
		moltenDetail.FractalOctaves = 2;

		var moltenPocket = new FastNoiseLite();
		moltenPocket.NoiseType = FastNoiseLite.NoiseTypeEnum.Cellular;
		moltenPocket.Seed = (int)(NoiseSeed + 9103);
		moltenPocket.Frequency = 0.032f;
		moltenPocket.CellularReturnType = FastNoiseLite.CellularReturnTypeEnum.Distance2;
		moltenPocket.CellularDistanceFunction = FastNoiseLite.CellularDistanceFunctionEnum.Euclidean;

		for (int texX = 0; texX < WorldWidth; texX++)
		{
			PumpOsEvents();
			for (int texY = 0; texY < WorldHeight; texY++)
			{
				int worldX = texX - WorldOffsetX;
				int worldY = texY;

				float surfaceHeight = GetSurfaceHeight(worldX);

				// Above surface = open sky for this sparser layer.
				if (worldY < surfaceHeight)
				{
					_tiles[texX, texY] = EMPTY;
					_health[texX, texY] = 0;
					_hasGold[texX, texY] = false;
					continue;
				}

				// Outside map bounds = air.
				if (worldX < MapLeft || worldX >= MapRight || worldY >= MapHeight)
				{
					_tiles[texX, texY] = EMPTY;
					_health[texX, texY] = 0;
					_hasGold[texX, texY] = false;
					continue;
				}

				int depthBelowSurface = Math.Max(0, (int)Mathf.Floor(worldY - surfaceHeight));
				bool isMoltenCave = IsMoltenCaveTile(worldX, depthBelowSurface, moltenCavern, moltenHeat, moltenDetail, moltenPocket);
				if (!isMoltenCave)
				{
					_tiles[texX, texY] = STONE;
					// Unlike the other generators, health is looked up per solid tile instead of
					// being cached once.
					_health[texX, texY] = GetMaxHealth(STONE);
				}
				else
				{
					_tiles[texX, texY] = EMPTY;
					_health[texX, texY] = 0;
				}
				_hasGold[texX, texY] = false;
			}
		}

		// Generate decorations
		GenerateOreClusters();
		GenerateGemBlocks();
		GenerateGrassDecorations();
		GenerateHangingDecorations();
		Generate2x2GroundDecorations();
		GenerateCrystalDecorations();
		// Mushrooms grow on this biome's surface too.
		GenerateMushroomDecorations();
		GenerateBackgroundTerrain();
		GenerateStructurePositions();

		// Generate lava pools after background terrain exists (needs _tiles fully set)
		if (CurrentLayer.LavaEnabled)
		{
			GenerateLavaPools();
			
			// Initialize lava simulation after pools are generated
			_lavaSimulator = new LavaSimulator(_tiles, WorldWidth, WorldHeight, WorldOffsetX);
		}

		GD.Print("[TerrainManager] Cellular terrain generation complete");
	}

	private bool IsMoltenCaveTile(
		int worldX,
		int depth,
		FastNoiseLite cavernNoise,
		FastNoiseLite tunnelNoise,
		FastNoiseLite detailNoise,
		FastNoiseLite pocketNoise)
	{
		const int surfaceClear = 5;

		// Keeps a 5-tile solid crust under the surface.
		if (depth < surfaceClear)
			return false;

		// The threshold drops by at most 0.16, reached at depth 29.6 and below, so deeper areas
		// open up more.
		float depthT = Mathf.Clamp((depth - 12) / 110f, 0f, 0.16f);
		float cavernValue = (cavernNoise.GetNoise2D(worldX, depth * 0.82f) + 1f) * 0.5f;
		float detail = (detailNoise.GetNoise2D(worldX, depth) + 1f) * 0.5f;
		float openness = cavernValue * 0.78f + detail * 0.22f;
		float openThreshold = 0.56f - depthT;
		bool isOpen = openness > openThreshold;

		// Narrow sinuous tunnels make the biome read as a connected flow system
		// instead of transparent islands floating in lava.
		float tunnelA = Mathf.Abs(tunnelNoise.GetNoise2D(worldX * 0.85f, depth));
		float tunnelB = Mathf.Abs(tunnelNoise.GetNoise2D(worldX * 0.85f + 260f, depth - 170f));
		float tunnelWidth = 0.075f + detail * 0.035f;
		if (depth > surfaceClear + 3 && (tunnelA < tunnelWidth || tunnelB < tunnelWidth * 0.85f))
			isOpen = true;

		float pocketValue = (pocketNoise.GetNoise2D(worldX, depth) + 1f) * 0.5f;
		// Hashes coarse 28×22 blocks, so each block enables or disables its pockets together.
		float pocketSeed = Hash(FloorDiv(worldX, 28) * 17f + NoiseSeed, FloorDiv(depth, 22) * 13f);
		if (depth > 14 && pocketValue > 0.74f && pocketSeed < 0.32f)
			isOpen = true;

		return isOpen;
	}

	private bool IsMoltenAngularCaveTile(int worldX, int depth, int cellW, int cellH)
	{
		int cellX = FloorDiv(worldX, cellW);
		// Depth is clamped at 0, so cellY is never negative. Plain division is enough here because
		// depth does not go below 0.
		int cellY = Math.Max(0, depth / cellH);
		int localX = worldX - cellX * cellW;
		int localY = depth - cellY * cellH;

		if (IsInsideMoltenAngularRoom(cellX, cellY, localX, localY, cellW, cellH))
			return true;

		// Small doors connect neighbouring active rooms.
		bool active = IsMoltenAngularRoomActive(cellX, cellY);
		int centerX = (cellW / 2) + MoltenJitter(cellX, cellY, 20, -3, 3);
		int centerY = (cellH / 2) + MoltenJitter(cellX, cellY, 21, -3, 3);
		int doorHalf = 1 + (Hash(cellX * 5.3f + NoiseSeed, cellY * 7.1f) < 0.35f ? 1 : 0);

		if (active)
		{
			if (IsMoltenAngularRoomActive(cellX + 1, cellY) && localX >= centerX && Math.Abs(localY - centerY) <= doorHalf)
				return true;
			if (IsMoltenAngularRoomActive(cellX - 1, cellY) && localX <= centerX && Math.Abs(localY - centerY) <= doorHalf)
				return true;
			if (IsMoltenAngularRoomActive(cellX, cellY + 1) && localY >= centerY && Math.Abs(localX - centerX) <= doorHalf)
				return true;
			// The cellY > 0 check keeps doors from leading up out of the top row of rooms.
			if (cellY > 0 && IsMoltenAngularRoomActive(cellX, cellY - 1) && localY <= centerY && Math.Abs(localX - centerX) <= doorHalf)
				return true;
		}

		return false;
	}

	private bool IsInsideMoltenAngularRoom(int cellX, int cellY, int localX, int localY, int cellW, int cellH)
	{
		if (!IsMoltenAngularRoomActive(cellX, cellY))
			return false;

		// Each cell is a slanted room. The boundaries are computed from local
		// cell coordinates.
		float topLeft = 3 + MoltenJitter(cellX, cellY, 1, -2, 3);
		float topRight = 3 + MoltenJitter(cellX, cellY, 2, -2, 3);
		float bottomLeft = cellW - 4 - MoltenJitter(cellX, cellY, 3, -2, 3);
		float bottomRight = cellW - 4 - MoltenJitter(cellX, cellY, 4, -2, 3);
		float topY = 2 + MoltenJitter(cellX, cellY, 5, -1, 4);
		float bottomY = 2 + MoltenJitter(cellX, cellY, 6, -1, 4);
		float leftX = cellH - 3 - MoltenJitter(cellX, cellY, 7, -1, 4);
		float rightX = cellH - 3 - MoltenJitter(cellX, cellY, 8, -1, 4);

		// The divisor is guarded with Max(1, …) so a cell size of 1 does not divide by zero.
		float vT = Mathf.Clamp(localY / (float)Math.Max(1, cellH - 1), 0f, 1f);
		float uT = Mathf.Clamp(localX / (float)Math.Max(1, cellW - 1), 0f, 1f);
		float left = Mathf.Lerp(topLeft, bottomLeft, vT);
		float right = Mathf.Lerp(topRight, bottomRight, vT);
		float top = Mathf.Lerp(topY, bottomY, uT);
		float bottom = Mathf.Lerp(leftX, rightX, uT);

		if (localX < left || localX > right || localY < top || localY > bottom)
			return false;

		// Some rooms have cut corners.
		float leftCut = 2 + MoltenJitter(cellX, cellY, 31, 0, 3);
		float rightCut = 2 + MoltenJitter(cellX, cellY, 32, 0, 3);
		bool cutTopLeft = Hash(cellX * 9.1f + NoiseSeed, cellY * 4.7f + 1) < 0.55f;
		bool cutTopRight = Hash(cellX * 9.1f + NoiseSeed, cellY * 4.7f + 2) < 0.55f;
		bool cutBottomLeft = Hash(cellX * 9.1f + NoiseSeed, cellY * 4.7f + 3) < 0.45f;
		bool cutBottomRight = Hash(cellX * 9.1f + NoiseSeed, cellY * 4.7f + 4) < 0.45f;

		if (cutTopLeft && (localX - left) + (localY - top) < leftCut) return false;
		if (cutTopRight && (right - localX) + (localY - top) < rightCut) return false;
		if (cutBottomLeft && (localX - left) + (bottom - localY) < rightCut) return false;
		if (cutBottomRight && (right - localX) + (bottom - localY) < leftCut) return false;

		return true;
	}

	private bool IsMoltenAngularRoomActive(int cellX, int cellY)
	{
		// Rooms near the surface are a little less likely.
		float chance = cellY < 2 ? 0.62f : 0.74f;
		return Hash(cellX * 17.31f + NoiseSeed * 0.13f, cellY * 29.73f - NoiseSeed * 0.07f) < chance;
	}

	private int MoltenJitter(int cellX, int cellY, int salt, int minInclusive, int maxInclusive)
	{
		float n = Hash(cellX * 41f + salt * 13f + NoiseSeed, cellY * 37f - salt * 7f);
		// Maps n in [0,1) to the inclusive range. For example, min -2, max 3 and n 0.5 give -2 + 3
		// = 1.
		return minInclusive + (int)Mathf.Floor(n * (maxInclusive - minInclusive + 1));
	}

	/// <summary>
	/// Integer division that rounds toward negative infinity. C# division truncates toward zero, so
	/// FloorDiv(-5, 28) is -1 where -5 / 28 gives 0. Without this, the cells on either side of zero
	/// would merge into one. The divisor must be non-zero.
	/// </summary>
	private static int FloorDiv(int value, int divisor)
	{
		// Decrement only when there is a remainder and its sign differs from the divisor's. That
		// is exactly the case where truncation rounded up.
		int q = value / divisor;
		int r = value % divisor;
		if (r != 0 && ((r < 0) != (divisor < 0)))
			q--;
		return q;
	}

	/// <summary>
	/// Fills lava pools into air runs resting on solid ground in noise-selected zones,
	/// sizing each pool to a noise-based depth.
	/// </summary>
	private void GenerateLavaPools()
	{
		_lavaPositions.Clear();
		_lavaByChunk.Clear();

		var lavaNoise = new FastNoiseLite();
		lavaNoise.NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex;
		lavaNoise.Seed = (int)(NoiseSeed + 5555);
		lavaNoise.Frequency = 0.015f;
		lavaNoise.FractalType = FastNoiseLite.FractalTypeEnum.Fbm;
		lavaNoise.FractalOctaves = 2;

		// Secondary noise for pool size variation
		var sizeNoise = new FastNoiseLite();
		sizeNoise.NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex;
		sizeNoise.Seed = (int)(NoiseSeed + 7777);
		sizeNoise.Frequency = 0.04f;

		// Compute zone-active columns based on surface noise
		int[] colSurfaceY = new int[WorldWidth];
		bool[] colZoneActive = new bool[WorldWidth];

		for (int texX = 1; texX < WorldWidth - 1; texX++)
		{
			// Find the lowest air tile resting on solid ground in this column
			colSurfaceY[texX] = -1;
			// Scans bottom-up, so the lowest floor in the column wins. A cloud below does not count
			// as ground. Columns 0 and WorldWidth-1 are never scanned, so they keep -1 and
			// stay inactive.
			for (int y = WorldHeight - 2; y >= 1; y--)
			{
				if (_tiles[texX, y] == EMPTY && _tiles[texX, y + 1] != EMPTY && _tiles[texX, y + 1] != CLOUD)
				{
					colSurfaceY[texX] = y;
					break;
				}
			}

			if (colSurfaceY[texX] < 0) continue; // No floor found, skip

			int worldX = texX - WorldOffsetX;
			float noiseVal = (lavaNoise.GetNoise2D(worldX, 0) + 1f) / 2f;
			colZoneActive[texX] = noiseVal >= 0.6f; // Top 40% = lava zone
		}

		int activeColCount = 0;
		for (int texX = 0; texX < WorldWidth; texX++)
		{
			if (colZoneActive[texX]) activeColCount++;
		}
		GD.Print($"[TerrainManager] Lava zone columns: {activeColCount}/{WorldWidth}");

		var placedPositions = new HashSet<long>();
		int totalPools = 0;

		// Find contiguous active runs and fill each one.
		int runStart = -1;
		// Runs to WorldWidth inclusive. The extra step is never active, so a run reaching the
		// right edge still gets closed and filled.
		for (int texX = 0; texX <= WorldWidth; texX++)
		{
			// The texX < WorldWidth test must come first. It keeps the extra step from indexing
			// past the end of the column arrays.
			bool isActive = (texX < WorldWidth) && colZoneActive[texX] && colSurfaceY[texX] >= 0;

			if (isActive && runStart < 0)
			{
				runStart = texX;
			}
			else if (!isActive && runStart >= 0)
			{
				int runEnd = texX - 1;
				// Runs shorter than 4 columns are dropped but still reset runStart below. This
				// keeps narrow gaps free of lava.
				if (runEnd - runStart + 1 >= 4) // min 4 air columns
				{
					// Find the deepest floor in range
					int deepestFloor = 0;
					// The deepest floor is the largest Y in the run. Starting from 0 is enough
					// because every column in an active run has a floor of 1 or more.
					for (int c = runStart; c <= runEnd; c++)
					{
						if (colSurfaceY[c] > deepestFloor)
							deepestFloor = colSurfaceY[c];
					}

					// Compute noise-based target depth: 3 to 6 tiles above surface
					int centerX = (runStart + runEnd) / 2;
					int centerWorldX = centerX - WorldOffsetX;
					float sizeVal = (sizeNoise.GetNoise2D(centerWorldX, deepestFloor) + 1f) / 2f;
					// sizeVal lies in [0,1], so the result is 3 to 7. The value 7 appears only
					// when sizeVal is exactly 1, and the clamp caps it at 6. For example, sizeVal
					// 0.5 gives a depth of 5.
					int depthToActivate = 3 + (int)(sizeVal * 4f); // 3 to 6 tiles
					depthToActivate = Math.Clamp(depthToActivate, 3, 6);

					int lavaLimitY = deepestFloor - depthToActivate;

					totalPools++;

					// Only fill columns in this contiguous air run
					for (int x = runStart; x <= runEnd; x++)
					{
						// Each column fills upward from its own floor. It stops at the shared
						// limit, at row 1, or at the first non-air tile, so lava never fills
						// through rock.
						for (int yy = colSurfaceY[x]; yy > lavaLimitY && yy >= 1; yy--)
						{
							if (_tiles[x, yy] != EMPTY) break; // Hit solid tile

							// Converts back to world X here. RecordLavaPosition adds WorldOffsetX
							// again only to build the key.
							RecordLavaPosition(x - WorldOffsetX, yy, placedPositions);
						}
					}
				}
				runStart = -1;
			}
		}

		GD.Print($"[TerrainManager] Generated {_lavaPositions.Count} lava tiles in {totalPools} pools ({_lavaByChunk.Count} chunks)");
	}


	private void RecordLavaPosition(int worldX, int worldY, HashSet<long> placed)
	{
		// Packs the full world column into the high 32 bits and the row into the low 32, so each
		// tile gets one distinct key. The uint cast keeps the row from sign-extending over the
		// column bits. Duplicates are rejected here, so a tile is never listed twice in
		// _lavaPositions or in a chunk list.
		long key = ((long)(worldX + WorldOffsetX) << 32) | (uint)worldY;
		if (!placed.Add(key))
			return;

		var localPos = new Vector2I(worldX, worldY);
		_lavaPositions.Add(localPos);

		// Chunks are 8 tiles square, and Math.Floor on the float makes negative coordinates round
		// down. For example X = -3 maps to chunk -1, where integer division would give 0.
		Vector2I chunkPos = new Vector2I(
			(int)Math.Floor(localPos.X / (float)ChunkSize),
			(int)Math.Floor(localPos.Y / (float)ChunkSize));

		if (!_lavaByChunk.ContainsKey(chunkPos))
			_lavaByChunk[chunkPos] = new List<Vector2I>();
		_lavaByChunk[chunkPos].Add(localPos);
	}

	public Godot.Collections.Array<Vector2I> GetLavaPositions(Vector2I chunkPos)
	{
		var result = new Godot.Collections.Array<Vector2I>();
		if (_lavaByChunk.TryGetValue(chunkPos, out var v))
			foreach (var pos in v)
				result.Add(pos);
		return result;
	}

	/// <summary>True when any lava pools were generated.</summary>
	public bool HasLavaData() => _lavaPositions.Count > 0;

	// --- Dynamic lava simulation (molten flow biome) ---------------------------

	/// <summary>Simulated lava state per cell.</summary>
	public float GetLavaAmount(int wx, int wy) => _lavaSimulator?.GetLiquid(wx, wy) ?? 0f;
	public bool IsLavaSurface(int wx, int wy) => _lavaSimulator?.IsSurface(wx, wy) ?? false;
	public Godot.Collections.Array<Vector2I> GetVisibleLava(int minX, int minY, int maxX, int maxY)
		=> _lavaSimulator?.GetVisibleLavaPositions(minX, minY, maxX, maxY) ?? new Godot.Collections.Array<Vector2I>();
	public bool IsLavaSimActive() => _lavaSimulator?.IsActive ?? false;
	public int GetLavaCellCount() => _lavaSimulator?.CellCount ?? 0;

	/// <summary>
	/// Whether the current layer uses a water overlay.
	/// </summary>
	public bool HasWaterOverlay() => CurrentLayer.UseWaterOverlay;
	/// <summary>World Y of the water surface in pixels.</summary>
	public float GetWaterSurfacePixelY() =>
		(CurrentLayer.SurfaceBaseY + CurrentLayer.WaterSurfaceOffsetTiles) * TileSize;

	/// <summary>(Re)create the two looping water ambience players.</summary>
	private void SetupWaterAmbience()
	{
		// Old players are freed before new ones are made, so calling this again does not stack
		// ambience.
		if (_waterfallAmbientPlayer != null && GodotObject.IsInstanceValid(_waterfallAmbientPlayer))
			_waterfallAmbientPlayer.QueueFree();
		if (_underwaterAmbientPlayer != null && GodotObject.IsInstanceValid(_underwaterAmbientPlayer))
			_underwaterAmbientPlayer.QueueFree();

		// A stream that fails to load only skips its player and logs an error.
		var waterfallStream = MakeLoopingStream(GD.Load<AudioStream>(WaterfallAmbientPath));
		var underwaterStream = MakeLoopingStream(GD.Load<AudioStream>(UnderwaterAmbientPath));

		if (waterfallStream != null)
		{
			_waterfallAmbientPlayer = new AudioStreamPlayer
			{
				Name = "WaterfallAmbience",
				Bus = WaterAmbienceBus,
				Stream = waterfallStream,
				VolumeDb = WaterfallSurfaceDb,
				PitchScale = 1f,
				Autoplay = false
			};
			AddChild(_waterfallAmbientPlayer);
			_waterfallAmbientPlayer.Play();
			_waterfallBaseDb = WaterfallSurfaceDb;
			GD.Print($"[TerrainManager] Waterfall ambience playing ({_waterfallSoundXPositions.Count} source(s))");
		}
		else
		{
			GD.PrintErr("[TerrainManager] Could not load waterfall ambient: " + WaterfallAmbientPath);
		}

		if (underwaterStream != null)
		{
			_underwaterAmbientPlayer = new AudioStreamPlayer
			{
				Name = "UnderwaterAmbience",
				Bus = WaterAmbienceBus,
				Stream = underwaterStream,
				VolumeDb = -80f, // starts silent
				Autoplay = false
			};
			AddChild(_underwaterAmbientPlayer);
			_underwaterAmbientPlayer.Play();
			GD.Print("[TerrainManager] Underwater ambience standing by");
		}
		else
		{
			GD.PrintErr("[TerrainManager] Could not load underwater ambient: " + UnderwaterAmbientPath);
		}
	}
}
