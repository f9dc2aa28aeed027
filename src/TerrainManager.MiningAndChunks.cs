/*
 * Handles tile damage and streaming of the terrain grid. All per-cell state lives in parallel
 * arrays (_tiles, _health, _hasGold, _hasSecondaryGold, _hasGem, _crystalHits) indexed through
 * WorldToTex. Damage and clearing change those arrays and record world positions in _dirtyTiles.
 * FlushDirtyTiles then grows that set by the autotile radius and pushes the results to the render,
 * collision, cloud and ore TileMapLayers, either cell by cell with manually computed atlas
 * coordinates or through Godot terrain connection. UpdateVisibleChunks only unloads chunks and
 * orders the load queue, while LoadChunk paints one chunk's terrain, ore, backgrounds and
 * structures and registers its lava.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace MiningGame
{
    /// <summary>
    /// Manages destructible terrain with autotiling and horizontal chunk streaming
    /// </summary>
    public partial class TerrainManager : Node2D
    {
        // Query health at world position
        public int GetHealth(Vector2I worldPos)
        {
            // WorldToTex maps world tile coordinates into the backing arrays. A cell outside them
            // reports 0, the same value as a cleared tile.
            Vector2I texPos = WorldToTex(worldPos);
            if (!IsValidTexPos(texPos))
                return 0;
            return _health[texPos.X, texPos.Y];
        }

        /// <summary>
        /// Any tile type missing from TileHealth gets a maximum of 1, so a single default hit
        /// breaks it. SetTile also uses this value to reset a cell's health.
        /// </summary>
        public int GetMaxHealth(byte tileType)
        {
            return TileHealth.GetValueOrDefault(tileType, 1);
        }

        // Query tile damage info for UI display
        // Returns: Vector3I(tileType, hasGold, maxHealth)
        public Vector3I GetTileDamageInfo(Vector2I worldPos)
        {
            // Returns (tileType, hasGold as 0 or 1, maxHealth). Both out-of-range and empty cells
            // give the sentinel (-1, 0, 1), so maxHealth is never 0 here.
            Vector2I texPos = WorldToTex(worldPos);
            if (!IsValidTexPos(texPos))
                return new Vector3I(-1, 0, 1);

            byte tileType = _tiles[texPos.X, texPos.Y];
            if (tileType == EMPTY)
                return new Vector3I(-1, 0, 1);

            return new Vector3I(
                tileType,
                _hasGold[texPos.X, texPos.Y] ? 1 : 0,
                GetMaxHealth(tileType)
            );
        }

        // LaserBeam compatibility method
        public bool damage_block(Vector2I pos, int amount, bool from_player = false, bool from_lightning = false, bool from_explosion = false, bool from_laser = false)
        {
            // Passes on only the position and amount and drops every source flag. Laser,
            // lightning, explosion and player damage therefore all go through the same ore-layer
            // gate and crystal hit counting.
            return DamageBlock(pos, amount);
        }

        // LaserBeam compatibility - no-op
        public void update_highlight(Vector2I pos) { }
        /// <summary>
        /// Returns true only when this call destroyed the tile. The ore gate is checked before the
        /// crystal branch and before health is touched, so a bounced ore tile takes no damage at
        /// all.
        /// </summary>
        public bool DamageBlock(Vector2I worldPos, int damage = 1)
        {
            Vector2I texPos = WorldToTex(worldPos);
            if (!IsValidTexPos(texPos))
                return false;

            byte tileType = _tiles[texPos.X, texPos.Y];
            if (tileType == EMPTY)
                return false;

            // The gate is checked on every hit of a gold-bearing cell. Each check calls into the
            // PlayerUpgrades node with the current layer index.
            if (_hasGold[texPos.X, texPos.Y] && !CanPlayerMineOreInCurrentLayer())
            {
                EmitSignal(SignalName.OreBounced, worldPos);
                return false;
            }

            // Crystal tiles ignore both the damage amount and _health. Each call adds exactly one
            // hit, so 20 calls break a crystal whatever the weapon's damage.
            if (tileType == CRYSTAL_CHUNK)
            {
                // Crystal tile requires 20 hits
                _crystalHits[texPos.X, texPos.Y]++;
                // The hit count is read back after the increment, so the first hit gives newHits =
                // 1 and the sprite effects receive the updated progress.
                int newHits = _crystalHits[texPos.X, texPos.Y];

                // Update chunk effects based on progress
                UpdateCrystalChunkEffects(worldPos, newHits);

                // On the 20th hit the break effect plays before ClearTile, which removes the
                // crystal sprite and resets _crystalHits to 0.
                if (newHits >= 20)
                {
                    PlayCrystalBreakEffect(worldPos);
                    ClearTile(worldPos);
                    return true;
                }

                // Emit damage signal with remaining "hits" as a percentage/health equivalent
                int remainingHits = 20 - newHits;

                // For crystals TileDamaged carries the remaining hits, not health. After 13 hits
                // it sends 20 - 13 = 7, while other tiles send their remaining health on the same
                // signal.
                EmitSignal(SignalName.TileDamaged, worldPos, remainingHits);
                return false;
            }

            // Damage is subtracted as given and may overshoot. With health 3, a hit of 2 leaves 1
            // and emits TileDamaged(1); the next hit of 2 gives -1, which meets <= 0 and clears
            // the tile.
            _health[texPos.X, texPos.Y] -= damage;

            if (_health[texPos.X, texPos.Y] <= 0)
            {
                ClearTile(worldPos);
                return true;
            }
            else
            {
                EmitSignal(SignalName.TileDamaged, worldPos, _health[texPos.X, texPos.Y]);
                return false;
            }
        }

        /// <summary>
        /// Any result of the lookup other than null is taken as a bool from the GDScript-style call
        /// "can_mine_ore_in_layer". A null node counts as permission to mine.
        /// </summary>
        private bool CanPlayerMineOreInCurrentLayer()
        {
            Node playerUpgrades = GetNode<Node>("/root/PlayerUpgrades");
            if (playerUpgrades == null)
                return true;

            return (bool)playerUpgrades.Call("can_mine_ore_in_layer", CurrentLayerIndex);
        }

        /// <summary>
        /// Does nothing for out-of-range or already-empty cells, so clearing the same cell twice
        /// emits TileCleared only once. The tile layers change only when FlushDirtyTiles runs, but
        /// occupancy is updated at once.
        /// </summary>
        public void ClearTile(Vector2I worldPos)
        {
            Vector2I texPos = WorldToTex(worldPos);
            if (!IsValidTexPos(texPos))
                return;

            byte originalType = _tiles[texPos.X, texPos.Y];
            if (originalType == EMPTY)
                return;

            // Gold is read before the arrays are reset because TileCleared reports it.
            bool hadGold = _hasGold[texPos.X, texPos.Y];

            // Every per-cell array is reset here, including secondary gold, gem and crystal hits,
            // so nothing from the old tile remains.
            _tiles[texPos.X, texPos.Y] = EMPTY;
            _health[texPos.X, texPos.Y] = 0;
            _hasGold[texPos.X, texPos.Y] = false;
            _hasSecondaryGold[texPos.X, texPos.Y] = false;
            _hasGem[texPos.X, texPos.Y] = false;
            _crystalHits[texPos.X, texPos.Y] = 0;
            UpdateOccupancyPixel(texPos, false);
            RemoveCrystalChunkSprite(worldPos);
            RemoveDecorationsOnBlock(worldPos);
            MarkDirty(worldPos);
            // Wakes the lava simulation in a radius of 3 tiles around the opened cell. If there is
            // no simulator this step is skipped.
            _lavaSimulator?.UnsettleArea(worldPos.X, worldPos.Y, 3);
            // Listeners receive the world position, the type the tile had before clearing, whether
            // it held gold, and the current layer index.
            EmitSignal(SignalName.TileCleared, worldPos, originalType, hadGold, CurrentLayerIndex);
        }

        // Clear an arbitrary list of world tiles in one call,
        // with one dirty-tile flush at the end.
        public void ClearTilesBatch(IEnumerable<Vector2I> positions)
        {
            // The timing covers both the clearing loop and the final flush, and it is used only
            // for the log line.
            ulong startMsec = Time.GetTicksMsec();
            int cleared = 0;

            // Repeats ClearTile's steps inline but without a flush per tile. Duplicate positions
            // are skipped naturally, because the second visit finds the cell already EMPTY.
            foreach (Vector2I pos in positions)
            {
                Vector2I texPos = WorldToTex(pos);
                if (!IsValidTexPos(texPos))
                    continue;

                byte originalType = _tiles[texPos.X, texPos.Y];
                if (originalType == EMPTY)
                    continue;

                bool hadGold = _hasGold[texPos.X, texPos.Y];

                _tiles[texPos.X, texPos.Y] = EMPTY;
                _health[texPos.X, texPos.Y] = 0;
                _hasGold[texPos.X, texPos.Y] = false;
                _hasSecondaryGold[texPos.X, texPos.Y] = false;
                _hasGem[texPos.X, texPos.Y] = false;
                _crystalHits[texPos.X, texPos.Y] = 0;
                UpdateOccupancyPixel(texPos, false);
                RemoveCrystalChunkSprite(pos);
                RemoveDecorationsOnBlock(pos);
                MarkDirty(pos);
                _lavaSimulator?.UnsettleArea(pos.X, pos.Y, 3);
                EmitSignal(SignalName.TileCleared, pos, originalType, hadGold, CurrentLayerIndex);
                cleared++;
            }

            // Flush the dirty-tile autotile pass once for the whole batch
            // (FlushDirtyTiles already expands each position by the autotile radius itself).
            FlushDirtyTiles();

            // The count covers only tiles that were actually cleared; invalid or already-empty
            // positions are not counted.
            ulong elapsedMsec = Time.GetTicksMsec() - startMsec;
            GD.Print($"[TerrainManager] Cleared {cleared} blocks in {elapsedMsec}ms");
        }

        /// <summary>
        /// Writes the new type at full health and keeps gold only for non-empty types. It leaves
        /// _hasSecondaryGold, _hasGem and _crystalHits as they were and emits no signal, and the
        /// change shows only after FlushDirtyTiles.
        /// </summary>
        public void SetTile(Vector2I worldPos, byte tileType, bool hasGold = false)
        {
            Vector2I texPos = WorldToTex(worldPos);
            if (!IsValidTexPos(texPos))
                return;

            _tiles[texPos.X, texPos.Y] = tileType;
            _health[texPos.X, texPos.Y] = GetMaxHealth(tileType);
            _hasGold[texPos.X, texPos.Y] = hasGold && tileType != EMPTY;
            UpdateOccupancyPixel(texPos, tileType != EMPTY);
            MarkDirty(worldPos);
        }

        /// <summary>
        /// Stores world coordinates, not texture coordinates. FlushDirtyTiles converts them again
        /// and expands them by the autotile radius.
        /// </summary>
        private void MarkDirty(Vector2I worldPos)
        {
            _dirtyTiles.Add(worldPos);
        }

        /// <summary>
        /// Decides, once per source id, whether the collision TileSet has a physics tile at
        /// CollisionPinnedCoords. If it does, every collision cell uses that one tile whatever its
        /// render shape; if not, the render coords are mirrored. The warning is logged once per
        /// source because the result is cached and never recomputed here.
        /// </summary>
        private Vector2I GetCollisionAtlasCoords(int sourceId, Vector2I renderCoords)
        {
            if (!_collisionPinValidated.TryGetValue(sourceId, out bool pinValid))
            {
                var collisionTileSet = _collisionLayer?.TileSet;
                // The conditions short-circuit from left to right. If GetTileData returns null,
                // the lifted comparison null > 0 is false, so a missing tile data entry counts as
                // invalid.
                pinValid = collisionTileSet != null
                    && collisionTileSet.GetPhysicsLayersCount() > 0
                    && collisionTileSet.HasSource(sourceId)
                    && collisionTileSet.GetSource(sourceId) is TileSetAtlasSource atlasSource
                    && atlasSource.HasTile(CollisionPinnedCoords)
                    && atlasSource.GetTileData(CollisionPinnedCoords, 0)?.GetCollisionPolygonsCount(0) > 0;

                if (!pinValid)
                    GD.PushWarning($"[TerrainManager] Collision source {sourceId} lacks a physics tile at {CollisionPinnedCoords}; mirroring render coords instead.");

                _collisionPinValidated[sourceId] = pinValid;
            }

            return pinValid ? CollisionPinnedCoords : renderCoords;
        }

        // Flush dirty tiles to the TileMapLayer (batch update for performance)
        // Now updates 3 layers: _renderLayer (terrain render), _collisionLayer (physics), _cloudLayer (clouds)
        public void FlushDirtyTiles()
        {
            // With no render layer the method returns before clearing, so dirty positions stay
            // queued for a later flush.
            if (_renderLayer == null || _dirtyTiles.Count == 0)
                return;

            // Expand dirty tiles to include neighbors
            // This ensures edge tiles get correct autotile borders when their neighbors change
            int expandRadius = UseManualAutoTile ? 1 : 2; // Wider for terrain autotile
            var expandedTiles = new HashSet<Vector2I>();

            foreach (var pos in _dirtyTiles)
            {
                for (int dx = -expandRadius; dx <= expandRadius; dx++)
                {
                    for (int dy = -expandRadius; dy <= expandRadius; dy++)
                    {
                        expandedTiles.Add(new Vector2I(pos.X + dx, pos.Y + dy));
                    }
                }
            }

            var updateCells = new List<Vector2I>();
            var clearCells = new List<Vector2I>();
            var goldCells = new List<Vector2I>();

            // Separate into cells to set/update vs cells to clear
            foreach (var pos in expandedTiles)
            {
                Vector2I texPos = WorldToTex(pos);
                if (!IsValidTexPos(texPos))
                    continue;

                byte tileType = _tiles[texPos.X, texPos.Y];

                // Empty cells are erased only if they are dirty themselves. Empty neighbours
                // picked up by the expansion were already erased when they were cleared.
                if (tileType == EMPTY) // Air -> Clear
                {
                    if (_dirtyTiles.Contains(pos))
                    {
                        clearCells.Add(pos);
                    }
                }
                else // Solid -> Update
                {
                    // Every solid cell in the expanded area is repainted because its neighbour
                    // mask may have changed. Dirty solid cells also join goldCells even without
                    // gold, so an ore overlay left on a cell that lost its gold gets erased.
                    updateCells.Add(pos);
                    // Gold tiles, and dirty tiles that may have lost their gold, get an oreLayer update
                    if (_hasGold[texPos.X, texPos.Y] || _dirtyTiles.Contains(pos))
                        goldCells.Add(pos);
                }
            }

            // Clear air cells from all layers
            foreach (var pos in clearCells)
            {
                // An air cell is erased from all layers and loses its crystal sprite, so no
                // collision or ore overlay is left at a mined cell.
                _renderLayer.SetCell(pos, -1);
                _cloudLayer?.SetCell(pos, -1);
                _oreLayer?.SetCell(pos, -1);
                RemoveCrystalChunkSprite(pos);
                _collisionLayer?.SetCell(pos, -1);
            }

            // Update solid cells on main layer (and collision if needed)
            if (UseManualAutoTile)
            {
                // MANUAL AUTOTILE: Per-cell rendering on designated layers only
                foreach (var pos in updateCells)
                {
                    Vector2I texPos = WorldToTex(pos);
                    // updateCells holds only positions that passed IsValidTexPos, so the STONE
                    // fallback is not reached in this loop.
                    byte tileType = IsValidTexPos(texPos) ? _tiles[texPos.X, texPos.Y] : STONE;

                    // Crystal blocks are rendered as a floating sprite on top.
                    if (tileType == CRYSTAL_CHUNK && _crystalChunkContainer != null)
                    {
                        // A crystal gets a floating sprite and also a normal terrain-source tile
                        // on both the render and collision layers at the same cell, so it still
                        // blocks movement.
                        CreateCrystalChunkSprite(pos);
                        // Set a solid terrain block at this grid cell so it blocks the player and bullets.
                        Vector2I coords = GetAutoTileAtlasCoords(pos);
                        _renderLayer.SetCell(pos, _currentTerrainSourceId, coords);
                        _collisionLayer?.SetCell(pos, _currentTerrainSourceId,
                            GetCollisionAtlasCoords(_currentTerrainSourceId, coords));
                        continue;
                    }

                    // Determine source for this tile type
                    int sourceId;
                    // LUSH_STONE always uses source 0. GEM and every unlisted type use the current
                    // layer's terrain source, and clouds and mushroom parts take their sources
                    // from CurrentLayer.
                    switch (tileType)
                    {
                        case CLOUD: sourceId = CurrentLayer.CloudSourceId; break;
                        case LUSH_STONE: sourceId = 0; break;
                        case MUSHROOM_CAP: sourceId = CurrentLayer.MushroomCapSourceId; break;
                        case MUSHROOM_STEM: sourceId = CurrentLayer.MushroomStemSourceId; break;
                        case GEM: sourceId = _currentTerrainSourceId; break; // Gem-containing terrain
                        default: sourceId = _currentTerrainSourceId; break;
                    }

                    // Get pre-calculated coords for this tile type
                    Vector2I atlasCoords;
                    // Clouds and mushroom caps and stems pass their type to
                    // GetAutoTileAtlasCoords. Every other type, including GEM, uses the
                    // one-argument form.
                    switch (tileType)
                    {
                        case CLOUD: atlasCoords = GetAutoTileAtlasCoords(pos, CLOUD); break;
                        case MUSHROOM_CAP: atlasCoords = GetAutoTileAtlasCoords(pos, MUSHROOM_CAP); break;
                        case GEM: atlasCoords = GetAutoTileAtlasCoords(pos); break; // Special tile
                        case MUSHROOM_STEM: atlasCoords = GetAutoTileAtlasCoords(pos, MUSHROOM_STEM); break; // Mushroom stem
                        default: atlasCoords = GetAutoTileAtlasCoords(pos); break;
                    }

                    // Route cloud tiles to cloud layer, others to render layer
                    if (tileType == CLOUD && _cloudLayer != null)
                    {
                        // Clouds go only to the cloud layer and get no collision. If _cloudLayer
                        // is null they fall through to the render and collision layers like solid
                        // terrain.
                        _cloudLayer.SetCell(pos, sourceId, atlasCoords);
                        // Clouds have no physics - don't add to collision
                    }
                    else
                    {
                        // Update Render Layer
                        _renderLayer.SetCell(pos, sourceId, atlasCoords);

                        // Update Collision Layer (for solid terrain, lava, mushrooms)
                        _collisionLayer?.SetCell(pos, sourceId,
                            GetCollisionAtlasCoords(sourceId, atlasCoords));
                    }
                }
            }
            else
            {
                // TERRAIN2D AUTOTILING: Batch update for performance
                Godot.Collections.Array<Vector2I> terrainPositions = new Godot.Collections.Array<Vector2I>();
                // In terrain-connect mode every solid cell, clouds included, goes to the render
                // layer, and clouds are only left out of collision. The cloud layer is not written
                // in this branch.
                Godot.Collections.Array<Vector2I> collisionPositions = new Godot.Collections.Array<Vector2I>();

                foreach (var pos in updateCells)
                {
                    terrainPositions.Add(pos);

                    // Skip collision for clouds
                    Vector2I texPos = WorldToTex(pos);
                    byte tileType = IsValidTexPos(texPos) ? _tiles[texPos.X, texPos.Y] : STONE;
                    if (tileType != CLOUD) // Not a cloud
                    {
                        collisionPositions.Add(pos);
                    }
                }

                // Empty arrays are skipped so that no terrain-connect pass runs for nothing.
                // Connection covers only the cells passed in the same call.
                if (terrainPositions.Count > 0)
                    _renderLayer.SetCellsTerrainConnect(terrainPositions, TerrainSet, TerrainId);
                if (collisionPositions.Count > 0)
                    _collisionLayer?.SetCellsTerrainConnect(collisionPositions, TerrainSet, TerrainId);
            }

            // Update gold depiction layer for affected cells
            if (_oreLayer != null)
            {
                foreach (var pos in goldCells)
                {
                    Vector2I texPos = WorldToTex(pos);
                    if (IsValidTexPos(texPos) && _tiles[texPos.X, texPos.Y] != EMPTY && _hasGold[texPos.X, texPos.Y])
                    {
                        // Picks a stable variant from a coordinate hash. For (3, 4) with 4
                        // variants, 21 + 52 = 73 and 73 % 4 = 1. Negative coordinates give
                        // negative remainders, which Math.Abs folds back, so (-3, 0) gives -21 % 4
                        // = -1 and then 1. Math.Max avoids a modulo by zero.
                        int goldVariant = Math.Abs((pos.X * 7 + pos.Y * 13) % Math.Max(1, _goldTileVariants));
                        // Secondary gold is drawn from ore source 1, and primary gold from source
                        // 0.
                        int oreSourceId = _hasSecondaryGold[texPos.X, texPos.Y] ? 1 : 0;
                        _oreLayer.SetCell(pos, oreSourceId, new Vector2I(0, goldVariant));
                    }
                    else
                    {
                        // Cells that are empty or have no gold lose their ore overlay; only cells
                        // in goldCells are touched.
                        _oreLayer.SetCell(pos, -1);
                    }
                }
            }

            // The set is cleared only after all layers are written. The occupancy changes made by
            // ClearTile and SetTile are then uploaded in one pass.
            _dirtyTiles.Clear();
            UploadOccupancyIfDirty();
        }

        public void UpdateVisibleChunks(Vector2 playerWorldPos)
        {
            // Floor division keeps negative tiles in the correct chunk. With ChunkSize 16, tile -1
            // gives floor(-0.0625) = -1, whereas integer division would give chunk 0.
            Vector2I playerTile = PixelToTile(playerWorldPos);
            Vector2I currentChunk = new Vector2I(
                (int)Math.Floor(playerTile.X / (float)ChunkSize),
                (int)Math.Floor(playerTile.Y / (float)ChunkSize)
            );

            // The work below runs only when the player crosses into a new chunk, not every frame.
            if (currentChunk == _lastPlayerChunk) return;

            _lastPlayerChunk = currentChunk;

            var desiredChunks = new HashSet<Vector2I>();
            // The desired set is a square of (2d+1)² chunks around the player; a load distance of
            // 2 gives 25 chunks.
            for (int dx = -_chunkLoadDistance; dx <= _chunkLoadDistance; dx++)
            {
                for (int dy = -_chunkLoadDistance; dy <= _chunkLoadDistance; dy++)
                {
                    desiredChunks.Add(new Vector2I(currentChunk.X + dx, currentChunk.Y + dy));
                }
            }

            var chunksToUnload = new List<Vector2I>();
            foreach (var chunk in _loadedChunks.Keys)
            {
                if (!desiredChunks.Contains(chunk))
                    chunksToUnload.Add(chunk);
            }

            // Unloading happens at once here, while loading is only queued.
            foreach (var chunk in chunksToUnload)
            {
                UnloadChunk(chunk);
            }

            var pendingChunks = new Queue<Vector2I>();
            // Queued chunks that are no longer wanted are dropped, and the rest keep their order
            // at the front of the new queue.
            while (_chunksToLoad.Count > 0)
            {
                var chunk = _chunksToLoad.Dequeue();
                if (desiredChunks.Contains(chunk))
                    pendingChunks.Enqueue(chunk);
            }

            _chunksToLoad = pendingChunks;
            var sortedNewChunks = new List<(Vector2I chunk, int distSq)>();

            foreach (var chunk in desiredChunks)
            {
                // Queue.Contains is a linear scan, so each desired chunk costs one pass over the
                // pending queue.
                if (!_loadedChunks.ContainsKey(chunk) && !_chunksToLoad.Contains(chunk))
                {
                    int distX = chunk.X - currentChunk.X;
                    int distY = chunk.Y - currentChunk.Y;
                    sortedNewChunks.Add((chunk, distX * distX + distY * distY));
                }
            }

            // New chunks are ordered by squared distance, so (0, 1) at 1 comes before (1, 1) at 2
            // and (2, 0) at 4. They are appended after any chunks still pending from the earlier
            // queue.
            sortedNewChunks.Sort((a, b) => a.distSq.CompareTo(b.distSq));
            foreach (var item in sortedNewChunks)
            {
                _chunksToLoad.Enqueue(item.chunk);
            }
        }

        /// <summary>
        /// Without a render layer it returns before marking the chunk loaded, so the chunk is not
        /// recorded in _loadedChunks.
        /// </summary>
        private void LoadChunk(Vector2I chunkPos)
        {
            if (_renderLayer == null) return;

            // A chunk covers tiles [chunk * ChunkSize, chunk * ChunkSize + ChunkSize) on each
            // axis, so chunk (-1, 0) with size 16 spans x from -16 to -1.
            int startX = chunkPos.X * ChunkSize;
            int startY = chunkPos.Y * ChunkSize;

            var terrainCells = new List<Vector2I>();
            int goldTileCount = 0;

            for (int x = startX; x < startX + ChunkSize; x++)
            {
                for (int y = startY; y < startY + ChunkSize; y++)
                {
                    Vector2I pos = new Vector2I(x, y);
                    Vector2I texPos = WorldToTex(pos);

                    // Cells outside the arrays and empty cells are skipped. A chunk wholly outside
                    // the world still reaches the end and is marked loaded.
                    if (!IsValidTexPos(texPos)) continue;
                    if (_tiles[texPos.X, texPos.Y] == EMPTY) continue;

                    terrainCells.Add(pos);

                    // Set gold tile on the dedicated oreLayer
                    if (_hasGold[texPos.X, texPos.Y])
                    {
                        goldTileCount++;
                        // Uses the same variant hash as FlushDirtyTiles. Here zero variants skip
                        // the ore overlay, whereas the flush guards the modulo with Math.Max.
                        if (_oreLayer != null && _goldTileVariants > 0)
                        {
                            int goldVariant = Math.Abs((pos.X * 7 + pos.Y * 13) % _goldTileVariants);
                            int oreSourceId = _hasSecondaryGold[texPos.X, texPos.Y] ? 1 : 0;
                            _oreLayer.SetCell(pos, oreSourceId, new Vector2I(0, goldVariant));
                        }
                    }
                }
            }

            // The gold count is logged only while fewer than 5 chunks are loaded.
            if (goldTileCount > 0 && _loadedChunks.Count < 5)
                GD.Print($"[TerrainManager] Chunk {chunkPos}: {goldTileCount} gold tiles");

            // Source, atlas and layer routing match FlushDirtyTiles, but only solid cells of this
            // chunk are painted, and no air cells are cleared.
            if (UseManualAutoTile)
            {
                foreach (var pos in terrainCells)
                {
                    Vector2I texPos = WorldToTex(pos);
                    byte tileType = IsValidTexPos(texPos) ? _tiles[texPos.X, texPos.Y] : STONE;

                    // Crystal blocks are rendered via an external container sprite
                    // so they stretch seamlessly beyond grid cells.
                    if (tileType == CRYSTAL_CHUNK && _crystalChunkContainer != null)
                    {
                        CreateCrystalChunkSprite(pos);
                        // Set a solid terrain block at this grid cell so it blocks the player and bullets.
                        Vector2I coords = GetAutoTileAtlasCoords(pos);
                        _renderLayer.SetCell(pos, _currentTerrainSourceId, coords);
                        _collisionLayer?.SetCell(pos, _currentTerrainSourceId,
                            GetCollisionAtlasCoords(_currentTerrainSourceId, coords));
                        continue;
                    }

                    int sourceId;
                    switch (tileType)
                    {
                        case CLOUD: sourceId = CurrentLayer.CloudSourceId; break;
                        case LUSH_STONE: sourceId = 0; break;
                        case MUSHROOM_CAP: sourceId = CurrentLayer.MushroomCapSourceId; break;
                        case MUSHROOM_STEM: sourceId = CurrentLayer.MushroomStemSourceId; break;
                        case GEM: sourceId = _currentTerrainSourceId; break;
                        default: sourceId = _currentTerrainSourceId; break;
                    }

                    Vector2I atlasCoords;
                    switch (tileType)
                    {
                        case CLOUD: atlasCoords = GetAutoTileAtlasCoords(pos, CLOUD); break;
                        case MUSHROOM_CAP: atlasCoords = GetAutoTileAtlasCoords(pos, MUSHROOM_CAP); break;
                        case GEM: atlasCoords = GetAutoTileAtlasCoords(pos); break;
                        case MUSHROOM_STEM: atlasCoords = GetAutoTileAtlasCoords(pos, MUSHROOM_STEM); break;
                        default: atlasCoords = GetAutoTileAtlasCoords(pos); break;
                    }

                    if (tileType == CLOUD && _cloudLayer != null)
                    {
                        _cloudLayer.SetCell(pos, sourceId, atlasCoords);
                    }
                    else
                    {
                        _renderLayer.SetCell(pos, sourceId, atlasCoords);
                        _collisionLayer?.SetCell(pos, sourceId,
                            GetCollisionAtlasCoords(sourceId, atlasCoords));
                    }
                }
            }
            else
            {
                // TERRAIN2D AUTOTILING: Batch update
                Godot.Collections.Array<Vector2I> terrainPositions = new Godot.Collections.Array<Vector2I>();
                Godot.Collections.Array<Vector2I> collisionPositions = new Godot.Collections.Array<Vector2I>();

                // Terrain connection sees only this chunk's cells in one call, and clouds are
                // again left out of collision.
                foreach (var pos in terrainCells)
                {
                    terrainPositions.Add(pos);

                    Vector2I texPos = WorldToTex(pos);
                    byte tileType = IsValidTexPos(texPos) ? _tiles[texPos.X, texPos.Y] : STONE;
                    if (tileType != CLOUD) // Not a cloud
                    {
                        collisionPositions.Add(pos);
                    }
                }

                if (terrainPositions.Count > 0)
                    _renderLayer.SetCellsTerrainConnect(terrainPositions, TerrainSet, TerrainId);
                if (collisionPositions.Count > 0)
                    _collisionLayer?.SetCellsTerrainConnect(collisionPositions, TerrainSet, TerrainId);
            }

            // Load decorations for this chunk
            LoadChunkDecorations(startX, startY);

            // Load background for this chunk (common to both modes)
            LoadChunkBackground(startX, startY);
            // Runs after the per-tile background load. It paints the solid backdrop from the
            // surface noise, not from the tile arrays.
            LoadChunkSolidBackground(startX, startY);

            // Load structures (dungeons) for this chunk
            SpawnStructuresInChunk(chunkPos);

            // Uploads any occupancy changes still pending; this method itself does not change
            // occupancy.
            UploadOccupancyIfDirty();

            // Activate any lava blocks that were placed during generation in this chunk
            if (_lavaSimulator != null && _lavaByChunk.TryGetValue(chunkPos, out var lavaInChunk))
            {
                // Lava recorded for this chunk during generation is added to the simulator at
                // amount 1.0 each time the chunk loads. Nothing here removes the entries from
                // _lavaByChunk.
                foreach (var lavaPos in lavaInChunk)
                {
                    _lavaSimulator.AddLiquid(lavaPos.X, lavaPos.Y, 1.0f, true);
                }
            }
            // The chunk is marked loaded and ChunkLoaded is emitted only after every layer,
            // structure and lava step above has run.
            _loadedChunks[chunkPos] = true;
            EmitSignal(SignalName.ChunkLoaded, chunkPos);
        }

        /// <summary>
        /// Cells with a non-zero background value are painted with blob-autotile coords from the
        /// terrain source. Cells outside the arrays are skipped.
        /// </summary>
        private void LoadChunkBackground(int startX, int startY)
        {
            if (_backgroundLayer == null || _backgroundTiles == null) return;

            if (_backgroundLayer.TileSet == null)
            {
                GD.PrintErr("[TerrainManager] LoadChunkBackground: TileSet is NULL!");
                return;
            }

            int tilesLoaded = 0;
            for (int x = startX; x < startX + ChunkSize; x++)
            {
                for (int y = startY; y < startY + ChunkSize; y++)
                {
                    Vector2I pos = new Vector2I(x, y);
                    Vector2I texPos = WorldToTex(pos);

                    if (IsValidTexPos(texPos) && _backgroundTiles[texPos.X, texPos.Y] != 0)
                    {
                        Vector2I autoCoords = GetBackgroundAutoTileCoords(pos);
                        _backgroundLayer.SetCell(pos, _currentTerrainSourceId, autoCoords);
                        tilesLoaded++;
                    }
                }
            }

            // Verify tiles were actually placed
            if (tilesLoaded > 0)
            {
                // GetUsedCells counts cells across the whole background layer, so this total grows
                // as more chunks load.
                var usedCells = _backgroundLayer.GetUsedCells();
                GD.Print($"[TerrainManager] BG chunk ({startX},{startY}): {tilesLoaded} tiles loaded, total cells now: {usedCells.Count}");
            }
        }

        /// <summary>
        /// Builds an 8-bit blob mask: N=1, E=2, S=4, W=8, and the corners 16 to 128 only when both
        /// adjacent sides are solid. With N, E and NE solid the mask is 1|2|16 = 19; with NE and N
        /// solid but E empty the corner is dropped and the mask is 1. An invalid cell returns (0,
        /// 3), and a mask missing from BlobTileMap falls back to (5, 1).
        /// </summary>
        private Vector2I GetBackgroundAutoTileCoords(Vector2I worldPos)
        {
            Vector2I texPos = WorldToTex(worldPos);
            if (!IsValidTexPos(texPos) || _backgroundTiles == null)
                return new Vector2I(0, 3);

            // Use blob algorithm for background layer too.
            // Corner neighbors count only when both adjacent cardinals are filled.
            int bits = 0;

            bool n = IsBackgroundSolid(worldPos.X, worldPos.Y - 1);
            bool e = IsBackgroundSolid(worldPos.X + 1, worldPos.Y);
            bool s = IsBackgroundSolid(worldPos.X, worldPos.Y + 1);
            bool w = IsBackgroundSolid(worldPos.X - 1, worldPos.Y);

            bool ne = IsBackgroundSolid(worldPos.X + 1, worldPos.Y - 1);
            bool nw = IsBackgroundSolid(worldPos.X - 1, worldPos.Y - 1);
            bool se = IsBackgroundSolid(worldPos.X + 1, worldPos.Y + 1);
            bool sw = IsBackgroundSolid(worldPos.X - 1, worldPos.Y + 1);

            if (n) bits |= 1;
            if (e) bits |= 2;
            if (s) bits |= 4;
            if (w) bits |= 8;
            if (ne && n && e) bits |= 16;
            if (nw && n && w) bits |= 32;
            if (se && s && e) bits |= 64;
            if (sw && s && w) bits |= 128;

            if (BlobTileMap.TryGetValue(bits, out Vector2I coords))
                return coords;

            return new Vector2I(5, 1);
        }

        /// <summary>
        /// Out-of-range neighbours count as empty, so background cells at the world edge get border
        /// tiles.
        /// </summary>
        private bool IsBackgroundSolid(int worldX, int worldY)
        {
            if (_backgroundTiles == null) return false;
            Vector2I texPos = WorldToTex(new Vector2I(worldX, worldY));
            if (!IsValidTexPos(texPos)) return false;
            return _backgroundTiles[texPos.X, texPos.Y] != 0;
        }

        /// <summary>
        /// Same rule as IsBackgroundSolid, applied to the second background array.
        /// </summary>
        private bool IsBackground2Solid(int worldX, int worldY)
        {
            if (_backgroundTiles2 == null) return false;
            Vector2I texPos = WorldToTex(new Vector2I(worldX, worldY));
            if (!IsValidTexPos(texPos)) return false;
            return _backgroundTiles2[texPos.X, texPos.Y] != 0;
        }

        /// <summary>
        /// Same painting as LoadChunkBackground for the second background layer. It logs nothing
        /// and returns quietly when the TileSet is missing.
        /// </summary>
        private void LoadChunkBackground2(int startX, int startY)
        {
            if (_backgroundLayer2 == null || _backgroundTiles2 == null) return;
            if (_backgroundLayer2.TileSet == null) return;

            for (int x = startX; x < startX + ChunkSize; x++)
            {
                for (int y = startY; y < startY + ChunkSize; y++)
                {
                    Vector2I pos = new Vector2I(x, y);
                    Vector2I texPos = WorldToTex(pos);

                    if (IsValidTexPos(texPos) && _backgroundTiles2[texPos.X, texPos.Y] != 0)
                    {
                        Vector2I autoCoords = GetBackground2AutoTileCoords(pos);
                        _backgroundLayer2.SetCell(pos, _currentTerrainSourceId, autoCoords);
                    }
                }
            }
        }

        /// <summary>
        /// Same blob mask as GetBackgroundAutoTileCoords, but both the invalid-cell case and an
        /// unmapped mask fall back to (0, 3).
        /// </summary>
        private Vector2I GetBackground2AutoTileCoords(Vector2I worldPos)
        {
            Vector2I texPos = WorldToTex(worldPos);
            if (!IsValidTexPos(texPos) || _backgroundTiles2 == null)
                return new Vector2I(0, 3);

            int bits = 0;
            bool n = IsBackground2Solid(worldPos.X, worldPos.Y - 1);
            bool e = IsBackground2Solid(worldPos.X + 1, worldPos.Y);
            bool s = IsBackground2Solid(worldPos.X, worldPos.Y + 1);
            bool w = IsBackground2Solid(worldPos.X - 1, worldPos.Y);

            bool ne = IsBackground2Solid(worldPos.X + 1, worldPos.Y - 1);
            bool nw = IsBackground2Solid(worldPos.X - 1, worldPos.Y - 1);
            bool se = IsBackground2Solid(worldPos.X + 1, worldPos.Y + 1);
            bool sw = IsBackground2Solid(worldPos.X - 1, worldPos.Y + 1);

            if (n) bits |= 1;
            if (e) bits |= 2;
            if (s) bits |= 4;
            if (w) bits |= 8;
            if (ne && n && e) bits |= 16;
            if (nw && n && w) bits |= 32;
            if (se && s && e) bits |= 64;
            if (sw && s && w) bits |= 128;

            if (BlobTileMap.TryGetValue(bits, out Vector2I coords))
                return coords;

            return new Vector2I(0, 3);
        }
        /// <summary>
        /// Fills each column from a noise-offset surface line downward with one tile from source 0
        /// at the current layer's background coords. It does not check IsValidTexPos, so it also
        /// paints outside the tile arrays.
        /// </summary>
        private void LoadChunkSolidBackground(int startX, int startY)
        {
            if (_solidBackgroundLayer == null) return;
            Vector2I bgCoords = CurrentLayer.BackgroundTileCoords;

            for (int x = startX; x < startX + ChunkSize; x++)
            {
                for (int y = startY; y < startY + ChunkSize; y++)
                {
                    Vector2I worldPos = new Vector2I(x, y);
                    // The surface height depends only on x. If surfaceY were 150.4, rows with y >=
                    // 50.4, meaning 51 and below, would be filled.
                    float noiseVal = _surfaceNoise.GetNoise1D(x) * SurfaceAmplitude;
                    float surfaceY = SurfaceBaseY + noiseVal;

                    // Fill solid background from just above the surface downward
                    if (y >= surfaceY - 100)
                    {
                        _solidBackgroundLayer.SetCell(worldPos, 0, bgCoords);
                    }
                }
            }
        }
    }
}
