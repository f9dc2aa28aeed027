/*
 * Builds, places and recycles the per-tile decoration sprites drawn over the terrain.
 * LoadChunkDecorations walks one chunk, skips tiles that already have a sprite or lie outside the
 * render radius around the player, and passes each tile to a creator for 2x2 ground decorations,
 * crystals, crystal grass, mushrooms, or plain grass and hanging pieces. Creators take sprites
 * from per-kind queues through GetSpriteFromPool and record them in _decorationSprites by tile;
 * UnloadChunk erases the chunk's tile layers and returns each sprite to a queue picked from its
 * material and texture. Tile/pixel conversion, radius explosions, reseeding and a deterministic
 * position hash round out the file.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiningGame
{
    public partial class TerrainManager : Node2D
    {
        /// <summary>
        /// Fills decorations for the ChunkSize by ChunkSize block of tiles starting at (startX,
        /// startY). Multi-tile decorations are found through per-tile maps that point at an anchor
        /// tile, and the processed sets make sure each anchor is built once per call even though
        /// several of its tiles are visited.
        /// </summary>
        private void LoadChunkDecorations(int startX, int startY)
        {
            // Both the container and the grass texture are required before anything is built,
            // including kinds that draw from other textures.
            if (_decorationContainer == null || _grassTexture == null) return;
            Vector2? playerPos = null;
            // The cached player is looked up again from the "player" group when missing or freed;
            // if none is found, playerPos stays null and the distance cull below is skipped, so
            // every tile in the chunk is considered.
            if (_playerRef == null || !GodotObject.IsInstanceValid(_playerRef))
            {
                _playerRef = GetTree().GetFirstNodeInGroup("player") as Node2D;
            }
            if (_playerRef != null)
            {
                playerPos = _playerRef.GlobalPosition;
            }
            // The render radius is divided by TileSize and truncated to whole tiles, e.g. a radius
            // of 500 with TileSize 16 gives 31.
            var renderRadius = (int)(_decorationRenderRadius / TileSize);
            int grassCount = 0;
            int hangingCount = 0;
            int ground2x2Count = 0;
            // Anchors already built during this call; all four tiles of a 2x2 decoration map to
            // the same anchor, so without this set it would be built up to four times.
            HashSet<Vector2I> processedGround2x2 = new();
            HashSet<Vector2I> processedCrystalDecos = new();
            HashSet<Vector2I> processedCrystalGrass = new();
            HashSet<Vector2I> processedMushrooms = new();
            for (int x = startX; x < startX + ChunkSize; x++)
            {
                for (int y = startY; y < startY + ChunkSize; y++)
                {
                    var worldPos = new Vector2I(x, y);
                    // Tiles that already carry a sprite are left alone, so calling this again for
                    // the same chunk only fills tiles that were culled earlier and have since come
                    // into range.
                    if (_decorationSprites.ContainsKey(worldPos)) continue;
                    if (playerPos.HasValue)
                    {
                        // The cast truncates toward zero, so a player at X = -5 px counts as tile
                        // 0, not -1.
                        var playerBlockX = (int)(playerPos.Value.X / TileSize);
                        var playerBlockY = (int)(playerPos.Value.Y / TileSize);
                        var distX = x - playerBlockX;
                        var distY = y - playerBlockY;
                        // Squared distances avoid a square root: a tile 3 across and 4 down has
                        // distSq 25 and is kept for a radius of 5.
                        var distSq = distX * distX + distY * distY;
                        if (distSq > renderRadius * renderRadius) continue;
                    }
                    // The order of these checks sets precedence when a tile appears in more than
                    // one map: 2x2 ground, crystal, crystal grass, mushroom, then grass or
                    // hanging. Each branch ends in continue, so a tile covered by a multi-tile
                    // decoration never also gets grass.
                    if (_groundDeco2x2Tiles.TryGetValue(worldPos, out var anchorPos))
                    {
                        if (!processedGround2x2.Contains(anchorPos))
                        {
                            // An anchor with no type entry is not marked as processed, so each of
                            // its other tiles repeats the lookup and is skipped the same way.
                            if (_groundDeco2x2.TryGetValue(anchorPos, out var typeIndex))
                            {
                                Create2x2GroundDecoSprites(anchorPos, typeIndex);
                                processedGround2x2.Add(anchorPos);
                                ground2x2Count++;
                            }
                        }
                        continue;
                    }
                    // Crystals use the same anchor pattern; CreateCrystalSprite records only the
                    // anchor tile, while every covered tile still reaches this branch.
                    if (_crystalDecoTiles.TryGetValue(worldPos, out var crystalAnchor))
                    {
                        if (!processedCrystalDecos.Contains(crystalAnchor))
                        {
                            if (_crystalDecos.TryGetValue(crystalAnchor, out var typeIndex))
                            {
                                CreateCrystalSprite(crystalAnchor, typeIndex);
                                processedCrystalDecos.Add(crystalAnchor);
                            }
                        }
                        continue;
                    }
                    // Crystal grass follows the same anchor pattern as crystals.
                    if (_crystalGrassTiles.TryGetValue(worldPos, out var crystalGrassAnchor))
                    {
                        if (!processedCrystalGrass.Contains(crystalGrassAnchor))
                        {
                            if (_crystalGrass.TryGetValue(crystalGrassAnchor, out var grassTypeIndex))
                            {
                                CreateCrystalGrassSprite(crystalGrassAnchor, grassTypeIndex);
                                processedCrystalGrass.Add(crystalGrassAnchor);
                            }
                        }
                        continue;
                    }
                    // A mushroom covers a block of tiles above its anchor; all of them route here,
                    // and the set keeps the whole mushroom to one build per call.
                    if (_mushroomDecoTiles.TryGetValue(worldPos, out var mushroomAnchor))
                    {
                        if (!processedMushrooms.Contains(mushroomAnchor))
                        {
                            if (_mushroomDecos.TryGetValue(mushroomAnchor, out var mushroomTypeIndex))
                            {
                                CreateMushroomSprites(mushroomAnchor, mushroomTypeIndex);
                                processedMushrooms.Add(mushroomAnchor);
                            }
                        }
                        continue;
                    }
                    // Any remaining tile needs a link to the block it grows from. Y grows downward
                    // in Godot 2D, so an anchor with a smaller Y sits above the tile and the piece
                    // hangs from a ceiling; otherwise it is grass.
                    if (!_decorationToBlock.TryGetValue(worldPos, out var anchorBlock)) continue;
                    if (anchorBlock.Y < worldPos.Y)
                    {
                        CreateHangingSprite(worldPos, anchorBlock);
                        hangingCount++;
                    }
                    else
                    {
                        CreateGrassSprite(worldPos);
                        grassCount++;
                    }
                }
            }
        }
        /// <summary>
        /// Pre-fills the queues so early chunk loads reuse sprites: POOL_INITIAL_SIZE each for
        /// grass and hanging, 50 each for ground and mushroom. Without a container nothing is
        /// pre-filled and GetSpriteFromPool creates sprites on demand.
        /// </summary>
        private void InitializeDecorationPools()
        {
            if (_decorationContainer == null) return;
            for (int i = 0; i < POOL_INITIAL_SIZE; i++)
            {
                var grassSprite = CreatePooledSprite();
                _grassSpritePool.Enqueue(grassSprite);
                var hangingSprite = CreatePooledSprite();
                _hangingSpritePool.Enqueue(hangingSprite);
            }
            for (int i = 0; i < 50; i++)
            {
                var groundSprite = CreatePooledSprite();
                _groundDecoSpritePool.Enqueue(groundSprite);
                var mushroomSprite = CreatePooledSprite();
                _mushroomSpritePool.Enqueue(mushroomSprite);
            }
            GD.Print(
                $"[TerrainManager] Decoration pools initialized: grass={_grassSpritePool.Count}, hanging={_hangingSpritePool.Count}, ground={_groundDecoSpritePool.Count}, mushroom={_mushroomSpritePool.Count}");
        }
        /// <summary>
        /// Sprites start hidden with nearest-neighbour filtering so pixel art stays sharp, and are
        /// parented under the container once; pooling afterwards only toggles visibility rather
        /// than adding and removing children.
        /// </summary>
        private Sprite2D CreatePooledSprite()
        {
            var sprite = new Sprite2D();
            sprite.Visible = false;
            sprite.TextureFilter = TextureFilterEnum.Nearest;
            _decorationContainer?.AddChild(sprite);
            return sprite;
        }
        /// <summary>
        /// Dequeues until it finds a sprite that has not been freed elsewhere, discarding dead
        /// entries. State a previous user may have set (crystals rotate and tint) is reset and any
        /// glow halo hidden; callers still have to set texture, frames, region and material.
        /// </summary>
        private Sprite2D GetSpriteFromPool(Queue<Sprite2D> pool)
        {
            while (pool.Count > 0)
            {
                var sprite = pool.Dequeue();
                if (GodotObject.IsInstanceValid(sprite))
                {
                    sprite.Visible = true;
                    sprite.Rotation = 0f;
                    sprite.Scale = Vector2.One;
                    sprite.FlipH = false;
                    sprite.FlipV = false;
                    sprite.Modulate = Colors.White;
                    HideGlowHalo(sprite);
                    return sprite;
                }
            }
            // With the queue empty a new sprite is created; it is made visible and given the same
            // transform and flip reset as a reused one.
            var newSprite = CreatePooledSprite();
            newSprite.Visible = true;
            newSprite.Rotation = 0f;
            newSprite.Scale = Vector2.One;
            newSprite.FlipH = false;
            newSprite.FlipV = false;
            return newSprite;
        }
        /// <summary>
        /// Freed sprites are ignored. A queue already holding POOL_MAX_SIZE entries frees the
        /// sprite instead, which caps how many idle sprites are kept. Material and region are
        /// cleared before queueing.
        /// </summary>
        private void ReturnSpriteToPool(Sprite2D sprite, Queue<Sprite2D> pool)
        {
            if (!GodotObject.IsInstanceValid(sprite)) return;
            if (pool.Count >= POOL_MAX_SIZE)
            {
                sprite.QueueFree();
                return;
            }
            sprite.Visible = false;
            sprite.Material = null;
            sprite.RegionEnabled = false;
            pool.Enqueue(sprite);
        }
        /// <summary>
        /// Sprites do not record which queue they came from, so the queue is inferred from the
        /// material instance and, for the crystal material, the texture. Crystal grass drawn with
        /// the glow material and the grass texture goes back to the grass queue; any other
        /// material, including null and _glowGrassWindMaterial, maps to the ground queue.
        /// </summary>
        private Queue<Sprite2D> DeterminePoolForSprite(Sprite2D sprite)
        {
            if (sprite.Material == _grassWindMaterial)
                return _grassSpritePool;
            if (sprite.Material == _hangingWindMaterial)
                return _hangingSpritePool;
            if (sprite.Material == _mushroomDecoMaterial)
                return _mushroomSpritePool;
            if (sprite.Material == _crystalDecoMaterial)
            {
                if (sprite.Texture == _grassTexture)
                    return _grassSpritePool;
                return _groundDecoSpritePool;
            }
            return _groundDecoSpritePool;
        }
        /// <summary>
        /// Picks a grass frame from a position hash, so the same tile and seed always show the same
        /// grass after a reload. An 8% roll selects frame 6 when the sheet has more than 6 frames;
        /// otherwise the frame is in 0 to min(6, variants) - 1. With 8 variants, a rare roll of 0.5
        /// and a variant roll of 0.9: variety is 6 and the frame is (int)5.4 = 5.
        /// </summary>
        private void CreateGrassSprite(Vector2I worldPos)
        {
            if (_grassTexture == null || _decorationContainer == null) return;
            int variant;
            var rareRoll = Hash(worldPos.X * 0.31f, worldPos.Y * 0.47f + NoiseSeed);
            const float rareVariantChance = 0.08f;
            if (rareRoll < rareVariantChance && _grassTileVariants > 6)
            {
                variant = 6;
            }
            else
            {
                var variety = Math.Min(6, _grassTileVariants);
                var variantRoll = Hash(worldPos.X * 0.17f + NoiseSeed, worldPos.Y * 0.23f);
                variant = (int)(variantRoll * variety);
            }
            var sprite = GetSpriteFromPool(_grassSpritePool);
            sprite.Texture = _grassTexture;
            // Hframes splits the texture into equal columns, one per variant, and Frame picks the
            // column.
            sprite.Hframes = _grassTileVariants;
            sprite.Frame = variant;
            sprite.Position = new Vector2(
                worldPos.X * TileSize + TileSize / 2,
                worldPos.Y * TileSize + TileSize / 2
            );
            // Region is turned off explicitly since grass uses frames rather than a region.
            sprite.RegionEnabled = false;
            sprite.Material = _grassWindMaterial;
            _decorationSprites[worldPos] = sprite;
        }
        /// <summary>
        /// Picks the atlas row from the tile's position in its chain. Three-part types use row 0
        /// for the first tile, 2 for the last and 1 between; two-part types use row 1 for the last
        /// and 0 otherwise. For a chain of length 3, positions 0, 1, 2 give rows 0, 1, 2 or 0, 0,
        /// 1. In a one-tile three-part chain the first-tile test wins, giving row 0.
        /// </summary>
        private void CreateHangingSprite(Vector2I worldPos, Vector2I anchorBlock)
        {
            if (_decoTexture == null || _decorationContainer == null) return;
            // A hanging tile without metadata is logged and left without a sprite.
            if (!_hangingDecoData.TryGetValue(worldPos, out var hangingData))
            {
                GD.PrintErr($"[TerrainManager] CreateHangingSprite: No metadata for hanging tile at {worldPos}");
                return;
            }
            var hangingTypes = CurrentLayer.HangingTypes;
            if (hangingTypes == null || hangingData.TypeIndex >= hangingTypes.Length)
            {
                GD.PrintErr($"[TerrainManager] Invalid hanging type index {hangingData.TypeIndex}");
                return;
            }
            var hangingType = hangingTypes[hangingData.TypeIndex];
            int column = hangingType.Column;
            bool is3Part = hangingType.Is3Part;
            int row;
            var isLastPosition = hangingData.PositionInChain == hangingData.ChainLength - 1;
            if (is3Part)
            {
                if (hangingData.PositionInChain == 0)
                    row = 0;
                else if (isLastPosition)
                    row = 2;
                else
                    row = 1;
            }
            else
            {
                if (isLastPosition)
                    row = 1;
                else
                    row = 0;
            }
            var sprite = GetSpriteFromPool(_hangingSpritePool);
            sprite.Texture = _decoTexture;
            sprite.Hframes = 1;
            sprite.RegionEnabled = true;
            // The region cuts one TileSize square from the atlas at (column, row) in tile units.
            sprite.RegionRect = new Rect2(column * TileSize, row * TileSize, TileSize, TileSize);
            sprite.Position = new Vector2(
                worldPos.X * TileSize + TileSize / 2,
                worldPos.Y * TileSize + TileSize / 2
            );
            sprite.Material = _hangingWindMaterial;
            _decorationSprites[worldPos] = sprite;
        }
        /// <summary>
        /// The anchor is the bottom-left tile: the decoration covers the anchor's row and the row
        /// above, and the anchor's column and the one to its right, each quadrant taking its own
        /// atlas cell from the definition.
        /// </summary>
        private void Create2x2GroundDecoSprites(Vector2I anchorPos, int typeIndex)
        {
            if (_decoTexture == null || _decorationContainer == null) return;
            var decoTypes = CurrentLayer.GroundDeco2x2Types;
            if (decoTypes == null || typeIndex < 0 || typeIndex >= decoTypes.Length) return;
            var deco = decoTypes[typeIndex];
            var tilePositions = new[]
            {
                (new Vector2I(anchorPos.X, anchorPos.Y - 1), deco.TopLeft),
                (new Vector2I(anchorPos.X + 1, anchorPos.Y - 1), deco.TopRight),
                (new Vector2I(anchorPos.X, anchorPos.Y), deco.BottomLeft),
                (new Vector2I(anchorPos.X + 1, anchorPos.Y), deco.BottomRight)
            };
            foreach (var (worldPos, atlasPos) in tilePositions)
            {
                // Quadrants already holding a sprite keep it, so overlapping decorations never
                // replace one another.
                if (_decorationSprites.ContainsKey(worldPos)) continue;
                var sprite = GetSpriteFromPool(_groundDecoSpritePool);
                sprite.Texture = _decoTexture;
                sprite.Hframes = 1;
                sprite.RegionEnabled = true;
                sprite.RegionRect = new Rect2(
                    atlasPos.X * TileSize,
                    atlasPos.Y * TileSize,
                    TileSize,
                    TileSize
                );
                sprite.Position = new Vector2(
                    worldPos.X * TileSize + TileSize / 2,
                    worldPos.Y * TileSize + TileSize / 2
                );
                // No material, so DeterminePoolForSprite returns these to the ground queue.
                sprite.Material = null;
                _decorationSprites[worldPos] = sprite;
            }
        }
        /// <summary>
        /// Builds one sprite whose region is given in pixels by the definition. Orientation
        /// defaults to Floor when none is stored for the anchor. Glow material and hue tint are
        /// each switched per layer, and a halo is sized to the region.
        /// </summary>
        private void CreateCrystalSprite(Vector2I anchorPos, int typeIndex)
        {
            if (_decoTexture == null || _decorationContainer == null) return;
            var crystalTypes = CurrentLayer.CrystalDecoTypes;
            if (crystalTypes == null || typeIndex < 0 || typeIndex >= crystalTypes.Length) return;
            var crystal = crystalTypes[typeIndex];
            var orientation = _crystalDecoOrientations.TryGetValue(anchorPos, out var crystalOrientation)
                ? crystalOrientation
                : CrystalDecoOrientation.Floor;
            // The sprite is stored under the anchor tile alone, so a sprite there already means
            // this crystal exists.
            if (_decorationSprites.ContainsKey(anchorPos)) return;
            var sprite = GetSpriteFromPool(_groundDecoSpritePool);
            sprite.Texture = _decoTexture;
            sprite.Hframes = 1;
            sprite.RegionEnabled = true;
            sprite.RegionRect = new Rect2(crystal.PixelX, crystal.PixelY, crystal.PixelW, crystal.PixelH);
            var (x, y, rotation) = GetCrystalDecoSpriteTransform(anchorPos, crystal, orientation);
            sprite.Position = new Vector2(x, y);
            sprite.Rotation = rotation;
            sprite.Material = CurrentLayer.UseDecorationGlow ? _crystalDecoMaterial : null;
            sprite.Modulate = CurrentLayer.CrystalDecoHueShift
                ? CrystalHueShift(anchorPos)
                : Colors.White;
            var layer = CurrentLayer;
            EnsureGlowHalo(sprite,
                layer.DecorationGlowColor,
                layer.DecorationGlowIntensity,
                layer.DecorationGlowScale,
                crystal.PixelW, crystal.PixelH);
            _decorationSprites[anchorPos] = sprite;
        }
        /// <summary>
        /// Sprite positions are centres, so half the region size is added or subtracted to put an
        /// edge against the surface. Floor example: anchor (2, 3), TileSize 16, PixelW 10, PixelH
        /// 12 gives x = 32 + 5 = 37 and y = 64 - 6 = 58, bottom edge at 64. Ceiling flips by pi and
        /// lifts 1 px. Walls rotate by a quarter turn, so width and height swap roles in the
        /// offsets; the right wall measures from the far side of FootprintH tiles and shifts 1 px
        /// outward.
        /// </summary>
        private (float X, float Y, float Rotation) GetCrystalDecoSpriteTransform(
            Vector2I anchorPos,
            CrystalDecoDef crystal,
            CrystalDecoOrientation orientation)
        {
            switch (orientation)
            {
                case CrystalDecoOrientation.Ceiling:
                    return (anchorPos.X * TileSize + crystal.PixelW / 2f,
                        anchorPos.Y * TileSize + crystal.PixelH / 2f - 1f,
                        Mathf.Pi);

                case CrystalDecoOrientation.LeftWall:
                    return (anchorPos.X * TileSize + crystal.PixelH / 2f - 1f,
                        anchorPos.Y * TileSize + crystal.PixelW / 2f,
                        Mathf.Pi / 2f);

                case CrystalDecoOrientation.RightWall:
                    return ((anchorPos.X + crystal.FootprintH) * TileSize - crystal.PixelH / 2f + 1f,
                        anchorPos.Y * TileSize + crystal.PixelW / 2f,
                        -Mathf.Pi / 2f);

                default:
                    return (anchorPos.X * TileSize + crystal.PixelW / 2f,
                        (anchorPos.Y + 1) * TileSize - crystal.PixelH / 2f + GetCrystalDecoFloorSinkPixels(),
                        0f);
            }
        }
        /// <summary>
        /// Floor crystals sink 2 px into the ground on layer index 4 only; every other layer uses
        /// 0.
        /// </summary>
        private float GetCrystalDecoFloorSinkPixels()
        {
            if (CurrentLayerIndex != 4) return 0f;
            return 2f;
        }
        /// <summary>
        /// Crystal grass is cut from the grass texture and bottom-aligned to the anchor tile.
        /// Material priority: combined glow-and-wind when available, plain wind, glow alone, then
        /// none. Its halo is weaker than a crystal's: 55% of the intensity and 70% of the scale.
        /// </summary>
        private void CreateCrystalGrassSprite(Vector2I anchorPos, int typeIndex)
        {
            if (_grassTexture == null || _decorationContainer == null) return;
            var crystalTypes = CurrentLayer.CrystalGrassTypes;
            if (crystalTypes == null || typeIndex < 0 || typeIndex >= crystalTypes.Length) return;
            if (_decorationSprites.ContainsKey(anchorPos)) return;
            var crystal = crystalTypes[typeIndex];
            var sprite = GetSpriteFromPool(_grassSpritePool);
            sprite.Texture = _grassTexture;
            sprite.Hframes = 1;
            sprite.RegionEnabled = true;
            sprite.RegionRect = new Rect2(crystal.PixelX, crystal.PixelY, crystal.PixelW, crystal.PixelH);
            float pixelX = anchorPos.X * TileSize + crystal.PixelW / 2f;
            float pixelY = (anchorPos.Y + 1) * TileSize - crystal.PixelH / 2f;
            sprite.Position = new Vector2(pixelX, pixelY);
            if (CurrentLayer.CrystalGrassUseWindShader && CurrentLayer.UseDecorationGlow
                && _glowGrassWindMaterial != null)
            {
                sprite.Material = _glowGrassWindMaterial;
            }
            else if (CurrentLayer.CrystalGrassUseWindShader)
            {
                sprite.Material = _grassWindMaterial;
            }
            else if (CurrentLayer.UseDecorationGlow && _crystalDecoMaterial != null)
            {
                sprite.Material = _crystalDecoMaterial;
            }
            else
            {
                sprite.Material = null;
            }
            sprite.Modulate = CurrentLayer.CrystalGrassHueShift
                ? CrystalHueShift(anchorPos)
                : Colors.White;
            var layer = CurrentLayer;
            EnsureGlowHalo(sprite,
                layer.DecorationGlowColor,
                layer.DecorationGlowIntensity * 0.55f,
                layer.DecorationGlowScale * 0.7f,
                crystal.PixelW, crystal.PixelH);
            _decorationSprites[anchorPos] = sprite;
        }
        /// <summary>
        /// Primes spread neighbouring tiles over the hue wheel; masking keeps the low 16 bits,
        /// giving a hue in [0, 1). Tile (1, 0) gives 7919 / 65536 ≈ 0.121. With negative
        /// coordinates the mask still yields a non-negative value, e.g. -1 &amp; 0xFFFF = 65535.
        /// Saturation 0.15 keeps the tint faint.
        /// </summary>
        private static Color CrystalHueShift(Vector2I pos)
        {
            var hue = ((pos.X * 7919 + pos.Y * 6271) & 0xFFFF) / 65536f;
            return Color.FromHsv(hue, 0.15f, 1.0f);
        }
        /// <summary>
        /// Mushrooms grow upward and to the right from the anchor, one sprite per tile. Combined
        /// types stack a cap on a stalk: with StalkSize (1, 2) at anchor (10, 20) the stalk fills
        /// (10, 20) and (10, 19), and a CapSize (3, 2) cap with StalkOffsetX 1 fills x 9 to 11 on
        /// rows 18 and 17. The texture falls back to the shared decoration texture.
        /// </summary>
        private void CreateMushroomSprites(Vector2I anchorPos, int typeIndex)
        {
            var mushroomTexture = _mushroomDecoTexture ?? _decoTexture;
            if (mushroomTexture == null || _decorationContainer == null) return;
            var mushroomTypes = CurrentLayer.MushroomDecoTypes;
            if (mushroomTypes == null || typeIndex < 0 || typeIndex >= mushroomTypes.Length) return;
            var mushroom = mushroomTypes[typeIndex];
            if (mushroom.IsCombined)
            {
                for (int row = 0; row < mushroom.StalkSize.Y; row++)
                {
                    for (int col = 0; col < mushroom.StalkSize.X; col++)
                    {
                        var worldPos = new Vector2I(anchorPos.X + col, anchorPos.Y - row);
                        if (_decorationSprites.ContainsKey(worldPos)) continue;
                        // World rows go up from the anchor while atlas rows go down, so row 0 (the
                        // bottom tile) takes the last atlas row of the stalk art.
                        int atlasY = mushroom.StalkAtlasPos.Y + (mushroom.StalkSize.Y - 1 - row);
                        int atlasX = mushroom.StalkAtlasPos.X + col;
                        var sprite = GetSpriteFromPool(_mushroomSpritePool);
                        sprite.Texture = mushroomTexture;
                        sprite.Hframes = 1;
                        sprite.RegionEnabled = true;
                        sprite.RegionRect = new Rect2(atlasX * TileSize, atlasY * TileSize, TileSize, TileSize);
                        sprite.Position = new Vector2(
                            worldPos.X * TileSize + TileSize / 2,
                            worldPos.Y * TileSize + TileSize / 2
                        );
                        sprite.Material = CurrentLayer.MushroomDecoUseWind ? _mushroomDecoMaterial : null;
                        _decorationSprites[worldPos] = sprite;
                    }
                }
                // The cap starts directly above the stalk's top row and is shifted left by
                // StalkOffsetX, so a cap wider than the stalk can overhang both sides.
                var capStartX = anchorPos.X - mushroom.StalkOffsetX;
                var capStartY = anchorPos.Y - mushroom.StalkSize.Y;
                for (int row = 0; row < mushroom.CapSize.Y; row++)
                {
                    for (int col = 0; col < mushroom.CapSize.X; col++)
                    {
                        var worldPos = new Vector2I(capStartX + col, capStartY - row);
                        if (_decorationSprites.ContainsKey(worldPos)) continue;
                        // Same row flip as the stalk, applied to the cap art.
                        int atlasY = mushroom.CapAtlasPos.Y + (mushroom.CapSize.Y - 1 - row);
                        int atlasX = mushroom.CapAtlasPos.X + col;
                        var sprite = GetSpriteFromPool(_mushroomSpritePool);
                        sprite.Texture = mushroomTexture;
                        sprite.Hframes = 1;
                        sprite.RegionEnabled = true;
                        sprite.RegionRect = new Rect2(atlasX * TileSize, atlasY * TileSize, TileSize, TileSize);
                        sprite.Position = new Vector2(
                            worldPos.X * TileSize + TileSize / 2,
                            worldPos.Y * TileSize + TileSize / 2
                        );
                        sprite.Material = CurrentLayer.MushroomDecoUseWind ? _mushroomDecoMaterial : null;
                        _decorationSprites[worldPos] = sprite;
                    }
                }
                return;
            }
            {
                // Single-piece mushrooms use the same upward fill and atlas row flip with Size and
                // AtlasPos.
                for (int row = 0; row < mushroom.Size.Y; row++)
                {
                    for (int col = 0; col < mushroom.Size.X; col++)
                    {
                        var worldPos = new Vector2I(anchorPos.X + col, anchorPos.Y - row);
                        if (_decorationSprites.ContainsKey(worldPos)) continue;
                        int atlasY = mushroom.AtlasPos.Y + (mushroom.Size.Y - 1 - row);
                        int atlasX = mushroom.AtlasPos.X + col;
                        var sprite = GetSpriteFromPool(_mushroomSpritePool);
                        sprite.Texture = mushroomTexture;
                        sprite.Hframes = 1;
                        sprite.RegionEnabled = true;
                        sprite.RegionRect = new Rect2(atlasX * TileSize, atlasY * TileSize, TileSize, TileSize);
                        sprite.Position = new Vector2(
                            worldPos.X * TileSize + TileSize / 2,
                            worldPos.Y * TileSize + TileSize / 2
                        );
                        sprite.Material = CurrentLayer.MushroomDecoUseWind ? _mushroomDecoMaterial : null;
                        _decorationSprites[worldPos] = sprite;
                    }
                }
            }
        }
        /// <summary>
        /// Erases every tile of the chunk from each tile layer (source id -1 clears a cell),
        /// returns decoration sprites to their queues and removes crystal chunk sprites, then
        /// forgets the chunk and emits ChunkUnloaded. Without a render layer nothing happens and
        /// the chunk stays recorded as loaded.
        /// </summary>
        private void UnloadChunk(Vector2I chunkPos)
        {
            if (_renderLayer == null) return;
            var startX = chunkPos.X * ChunkSize;
            var startY = chunkPos.Y * ChunkSize;
            for (int cx = startX; cx < startX + ChunkSize; cx++)
            {
                for (int cy = startY; cy < startY + ChunkSize; cy++)
                {
                    var worldPos = new Vector2I(cx, cy);
                    _renderLayer.SetCell(worldPos, -1, default, 0);
                    _cloudLayer?.SetCell(worldPos, -1, default, 0);
                    if (_decorationSprites.TryGetValue(worldPos, out var decoSprite))
                    {
                        // The queue is chosen before ReturnSpriteToPool clears the material;
                        // argument evaluation order guarantees this, and choosing afterwards would
                        // send every sprite to the ground queue.
                        ReturnSpriteToPool(decoSprite, DeterminePoolForSprite(decoSprite));
                        _decorationSprites.Remove(worldPos);
                    }
                    _decorationLayer?.SetCell(worldPos, -1, default, 0);
                    _oreLayer?.SetCell(worldPos, -1, default, 0);
                    RemoveCrystalChunkSprite(worldPos);
                    _collisionLayer?.SetCell(worldPos, -1, default, 0);
                    _backgroundLayer?.SetCell(worldPos, -1, default, 0);
                    _solidBackgroundLayer?.SetCell(worldPos, -1, default, 0);
                }
            }
            _loadedChunks.Remove(chunkPos);
            EmitSignal(SignalName.ChunkUnloaded, chunkPos);
        }
        /// <summary>
        /// Only X is shifted by WorldOffsetX into texture space; Y is shared.
        /// </summary>
        private Vector2I WorldToTex(Vector2I worldPos)
        {
            return new Vector2I(worldPos.X + WorldOffsetX, worldPos.Y);
        }
        /// <summary>
        /// Upper bounds are exclusive, matching zero-based indices into a WorldWidth by WorldHeight
        /// texture.
        /// </summary>
        private bool IsValidTexPos(Vector2I texPos)
        {
            return texPos.X >= 0 && texPos.X < WorldWidth &&
                   texPos.Y >= 0 && texPos.Y < WorldHeight;
        }
        /// <summary>
        /// Floor rather than a cast, so pixel -1 maps to tile -1 instead of 0.
        /// </summary>
        public Vector2I PixelToTile(Vector2 pixelPos)
        {
            return new Vector2I(
                (int)Math.Floor(pixelPos.X / TileSize),
                (int)Math.Floor(pixelPos.Y / TileSize)
            );
        }
        /// <summary>
        /// Returns the tile's top-left corner; sprite placement elsewhere adds half a tile to
        /// centre.
        /// </summary>
        public Vector2 TileToPixel(Vector2I tilePos)
        {
            return new Vector2(
                tilePos.X * TileSize,
                tilePos.Y * TileSize
            );
        }

        /// <summary>
        /// Collects solid tiles inside the disc dx² + dy² ≤ radius². Radius 1 gives the centre and
        /// four neighbours, since diagonals score 2; radius 0 gives the centre alone; a negative
        /// radius runs no iterations and returns an empty list.
        /// </summary>
        public List<Vector2I> GetTilesInRadius(Vector2I center, int radius)
        {
            var positions = new List<Vector2I>();
            int radiusSquared = radius * radius;
            for (int dx = -radius; dx <= radius; dx++)
            {
                for (int dy = -radius; dy <= radius; dy++)
                {
                    if (dx * dx + dy * dy <= radiusSquared)
                    {
                        int worldX = center.X + dx;
                        int worldY = center.Y + dy;
                        if (IsSolid(worldX, worldY))
                        {
                            positions.Add(new Vector2I(worldX, worldY));
                        }
                    }
                }
            }
            return positions;
        }

        /// <summary>
        /// Only solid tiles are passed on, and they are cleared in a single batch call.
        /// </summary>
        public void Explode(Vector2I center, int radius)
        {
            var positions = GetTilesInRadius(center, radius);
            ClearTilesBatch(positions);
        }

        /// <summary>
        /// A negative seed draws a new random seed between 0 and 100000; zero or any positive value
        /// is used as given.
        /// </summary>
        public void Reinitialize(float newSeed = -1f)
        {
            if (newSeed < 0)
            {
                NoiseSeed = GD.Randf() * 100000f;
            }
            else
            {
                NoiseSeed = newSeed;
            }
            // Iterates over a copy of the keys because UnloadChunk removes entries from
            // _loadedChunks.
            foreach (var chunkPos in new List<Vector2I>(_loadedChunks.Keys))
            {
                UnloadChunk(chunkPos);
            }
            // Clearing again covers chunks UnloadChunk leaves recorded when there is no render
            // layer.
            _loadedChunks.Clear();
            _lastPlayerChunk = new Vector2I(-9999, -9999);
            SetupNoise();
            GenerateTerrain();
            GD.Print($"[TerrainManager] Reinitialized with seed: {NoiseSeed}");
        }
        /// <summary>
        /// Cheap deterministic pseudo-random value in [0, 1) from two floats: each input is scaled
        /// and reduced to its fractional part (C# % keeps the sign, hence Abs), the parts are mixed
        /// and reduced mod 1 again. Equal inputs always give equal output, which keeps grass
        /// variants stable across reloads.
        /// </summary>
        private static float Hash(float x, float y)
        {
            float a = Math.Abs(x * 443.897f % 1f);
            float b = Math.Abs(y * 441.423f % 1f);
            float c = a * (b + 19.19f) + b * (a + 19.19f);
            return Math.Abs((a + b) * c) % 1f;
        }
    }
}
