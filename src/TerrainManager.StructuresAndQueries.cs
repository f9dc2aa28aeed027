using Godot;
using System.Collections.Generic;
using System.Linq;

namespace MiningGame;

public partial class TerrainManager
{
	/// <summary>
	/// Returns the local tile offsets that should have grounded-deco support for a
	/// crystal deco orientation. Anchor-relative, +Y points down (south) since the
	/// terrain world coords use that convention.
	/// </summary>
	private System.Collections.Generic.IEnumerable<Vector2I> GetCrystalDecoSupportLocalTiles(CrystalDecoDef crystal, CrystalDecoOrientation orientation)
	{
		switch (orientation)
		{
			case CrystalDecoOrientation.Floor:
				// Bottom edge of the footprint sits on the floor.
				for (int x = 0; x < crystal.FootprintW; x++)
					yield return new Vector2I(x, 1);
				break;
			case CrystalDecoOrientation.Ceiling:
				// Top edge of the footprint touches the ceiling tile directly above.
				for (int x = 0; x < crystal.FootprintW; x++)
					yield return new Vector2I(x, -1);
				break;
			case CrystalDecoOrientation.LeftWall:
				// Left edge of the footprint touches the wall tile to the left.
				for (int y = 0; y < crystal.FootprintW; y++)
					yield return new Vector2I(-1, y);
				break;
			case CrystalDecoOrientation.RightWall:
				// Right edge of the footprint touches the wall tile to the right.
				for (int y = 0; y < crystal.FootprintW; y++)
					yield return new Vector2I(crystal.FootprintH, y);
				break;
		}
	}

	// === MUSHROOM DECORATION GENERATION (pixel art props growing up from the ground) ===

	private void GenerateMushroomDecorations()
	{
		// Check if current layer has mushroom deco types
		var mushroomTypes = CurrentLayer.MushroomDecoTypes;
		float spawnChance = CurrentLayer.MushroomDecoSpawnChance;

		if (mushroomTypes == null || mushroomTypes.Length == 0 || spawnChance <= 0f)
		{
			return;
		}

		// Clear existing mushroom data
		_mushroomDecos.Clear();
		_mushroomDecoTiles.Clear();

		// Calculate total weight for biased selection
		float totalWeight = 0f;
		foreach (var mush in mushroomTypes)
		{
			totalWeight += mush.SpawnWeight;
		}

		int mushroomCount = 0;
		int checkedTiles = 0;

		// Scan for valid anchor points (empty tiles resting on solid ground)
		for (int x = 0; x < WorldWidth; x++)
		{
			// y starts at 1 and stops one short of the bottom, so y + 1 stays inside _tiles.
			for (int y = 1; y < WorldHeight - 1; y++)
			{
				// Check if this is a valid anchor point (solid below, air here)
				if (_tiles[x, y + 1] == EMPTY || _tiles[x, y + 1] == CLOUD)
					continue;

				if (_tiles[x, y] != EMPTY)
					continue;

				// Convert to real world coordinates
				int worldX = x - WorldOffsetX;
				int worldY = y;  // Vertical doesn't wrap

				// Skip if position already has conflicting content
				Vector2I pos = new Vector2I(worldX, worldY);
				// The conflict maps are keyed in world coordinates (x - WorldOffsetX). _tiles is
				// indexed with the raw x.
				if (_decorationToBlock.ContainsKey(pos) || _groundDeco2x2Tiles.ContainsKey(pos) || _mushroomDecoTiles.ContainsKey(pos))
					continue;

				checkedTiles++;

				// Random check using noise-like hash
				float hash = Hash(worldX * 0.67f + NoiseSeed * 2.3f, worldY * 0.89f);
				if (hash > spawnChance)
					continue;

				// Select mushroom type using weighted random selection
				float rand = Hash(worldX * 0.41f + worldY * 0.73f + NoiseSeed, worldY * worldX * 0.017f) * totalWeight;
				int selectedType = 0;
				float cumulativeWeight = 0f;
				for (int i = 0; i < mushroomTypes.Length; i++)
				{
					cumulativeWeight += mushroomTypes[i].SpawnWeight;
					if (rand < cumulativeWeight)
					{
						selectedType = i;
						break;
					}
				}

				var mushroom = mushroomTypes[selectedType];

				// Footprint of the mushroom
				int displayWidth = mushroom.IsCombined ? mushroom.CapSize.X : mushroom.Size.X;
				int displayHeight = mushroom.IsCombined
					? mushroom.CapSize.Y + mushroom.StalkSize.Y
					: mushroom.Size.Y;

				bool hasSpace = true;

				// Check that the ground under the base is solid across its whole width
				int width = mushroom.IsCombined ? mushroom.StalkSize.X : displayWidth;
				for (int w = 0; w < width && hasSpace; w++)
				{
					int checkX = x + w;
					if (checkX >= WorldWidth)
					{
						hasSpace = false;
						break;
					}
					if (_tiles[checkX, y + 1] == EMPTY || _tiles[checkX, y + 1] == CLOUD)
					{
						hasSpace = false;
						break;
					}
				}

				// Check that every row of the mushroom (stalk first, then cap) is free
				for (int h = 0; h < displayHeight && hasSpace; h++)
				{
					int checkY = y - h;
					if (checkY < 0)
					{
						hasSpace = false;
						break;
					}

					// Stalk rows sit at the anchor column. Cap rows start StalkOffsetX columns to
					// the left and span CapSize.X. For example, a stalk 2 wide with an offset of 1
					// under a cap 4 wide gives cap rows from x - 1 to x + 2.
					int rowWidth = mushroom.IsCombined && h < mushroom.StalkSize.Y
						? mushroom.StalkSize.X
						: (mushroom.IsCombined ? mushroom.CapSize.X : displayWidth);
					int rowX = mushroom.IsCombined && h >= mushroom.StalkSize.Y
						? x - mushroom.StalkOffsetX  // Cap is wider, shift left
						: x;

					for (int w = 0; w < rowWidth && hasSpace; w++)
					{
						int checkX = rowX + w;
						if (checkX < 0 || checkX >= WorldWidth)
						{
							hasSpace = false;
							break;
						}
						if (_tiles[checkX, checkY] != EMPTY)
						{
							hasSpace = false;
							break;
						}
						Vector2I checkPos = new Vector2I(checkX - WorldOffsetX, checkY);
						if (_decorationToBlock.ContainsKey(checkPos) || _groundDeco2x2Tiles.ContainsKey(checkPos) || _mushroomDecoTiles.ContainsKey(checkPos))
						{
							hasSpace = false;
							break;
						}
					}
				}

				if (hasSpace)
				{
					// Register mushroom anchor
					Vector2I anchorPos = pos;
					_mushroomDecos[anchorPos] = selectedType;

					// Mark all tiles as occupied
					for (int h = 0; h < displayHeight; h++)
					{
						int markY = worldY - h;
						int markWidth = mushroom.IsCombined && h < mushroom.StalkSize.Y
							? mushroom.StalkSize.X
							: (mushroom.IsCombined ? mushroom.CapSize.X : displayWidth);
						int markXOffset =
							mushroom.IsCombined && h < mushroom.StalkSize.Y
							? 0
							: (mushroom.IsCombined ? -mushroom.StalkOffsetX : 0);  // Cap is wider, shift left
						int markX = worldX + markXOffset;

						for (int w = 0; w < markWidth; w++)
						{
							Vector2I markPos = new Vector2I(markX + w, markY);
							// Every occupied tile points back to its anchor. This lets
							// RemoveDecorationsOnBlock find the mushroom from any tile and match
							// the anchor row against the block below.
							_mushroomDecoTiles[markPos] = anchorPos;
						}
					}

					mushroomCount++;
				}
			}
		}

		GD.Print($"[TerrainManager] Generated {mushroomCount} mushroom decorations from {checkedTiles} valid spots");
	}

	// === CONSTRUCTED STRUCTURES (hardcoded scenes like villages) ===

	private void GenerateStructurePositions()
	{
		if (!CurrentLayer.StructuresEnabled)
			return;

		_structureSpawns.Clear();
		_spawnedStructurePositions.Clear();
		_structureTiles.Clear();
		_structureScenes.Clear();

		// Load structure scenes from layer config
		foreach (var path in CurrentLayer.StructureScenePaths)
		{
			var scene = GD.Load<PackedScene>(path);
			if (scene != null)
			{
				_structureScenes.Add(scene);
				GD.Print("[TerrainManager] Loaded structure scene: " + path);
			}
			else
			{
				GD.PrintErr("[TerrainManager] Failed to load structure scene: " + path);
			}
		}

		if (_structureScenes.Count == 0)
		{
			GD.Print("[TerrainManager] No structure scenes loaded, skipping structure generation");
			return;
		}

		// The fixed seed offset makes structure placement repeat for a given NoiseSeed while
		// staying separate from the other seeded generation.
		var rng = new System.Random((int)NoiseSeed + 5000);

		// Generate random number of structures within configured range
		int targetCount = rng.Next(CurrentLayer.StructureCountMin, CurrentLayer.StructureCountMax + 1);

		// Use config values for structure placement
		int margin = CurrentLayer.StructureMarginFromEdge;
		int minDepth = CurrentLayer.StructureMinDepth;
		int minDistance = CurrentLayer.StructureMinDistance;

		int attempts = 0;
		// The attempt cap stops the loop when the spacing or solidity rules cannot fit targetCount
		// structures, so fewer may be placed.
		int maxAttempts = 1000;

		while (_structureSpawns.Count < targetCount && attempts < maxAttempts)
		{
			attempts++;

			// Random position within configured bounds
			int texX = rng.Next(margin, WorldWidth - margin);
			// Random.Next throws if minDepth is greater than WorldHeight - 100, or if margin is
			// greater than WorldWidth - margin.
			int texY = rng.Next(minDepth, WorldHeight - 100); // Keep some buffer at bottom

			int worldX = texX - WorldOffsetX;
			int worldY = texY;

			Vector2I pos = new Vector2I(worldX, worldY);

			// Check distance from other structures
			bool tooClose = false;
			foreach (var (existingPos, _) in _structureSpawns)
			{
				if (pos.DistanceTo(existingPos) < minDistance)
				{
					tooClose = true;
					break;
				}
			}

			if (tooClose)
				continue;

			// Check if position is solid and surrounded by terrain
			if (_tiles[texX, texY] == EMPTY)
				continue;

			// Verify there's enough terrain around (not on edge of map)
			int terrainCheckCount = 0;
			// This counts solid cells in the 5x5 block around the candidate. Cells outside the map
			// count as empty.
			for (int dx = -2; dx <= 2; dx++)
			{
				for (int dy = -2; dy <= 2; dy++)
				{
					int checkX = texX + dx;
					int checkY = texY + dy;
					if (checkX >= 0 && checkX < WorldWidth && checkY >= 0 && checkY < WorldHeight)
					{
						if (_tiles[checkX, checkY] != EMPTY)
							terrainCheckCount++;
					}
				}
			}

			// At least 15 of the 25 cells must be solid.
			if (terrainCheckCount < 15) // At least majority of tiles should be solid
				continue;

			// Pick random structure scene
			int structureIndex = rng.Next(_structureScenes.Count);
			_structureSpawns.Add((pos, structureIndex));
		}

		GD.Print($"[TerrainManager] Found {_structureSpawns.Count} structure spawn positions (target: {targetCount}, attempts: {attempts})");
	}

	private void SpawnStructuresInChunk(Vector2I chunkPos)
	{
		if (_structureScenes.Count == 0)
			return;

		// Chunks are 8 tiles on a side. The extra 10-tile margin lets a structure near a chunk
		// edge spawn when a neighbouring chunk loads.
		int minTileX = chunkPos.X * ChunkSize;
		int minTileY = chunkPos.Y * ChunkSize;
		int maxTileX = minTileX + ChunkSize;
		int maxTileY = minTileY + ChunkSize;

		 // Also check pending structures in case structure is at chunk boundary
		foreach (var (pos, structureIndex) in _structureSpawns)
		{
			if (_spawnedStructurePositions.Contains(pos))
				continue;

			if (pos.X >= minTileX - 10 && pos.X < maxTileX + 10 &&
				pos.Y >= minTileY - 10 && pos.Y < maxTileY + 10)
			{
				SpawnStructureAt(pos, structureIndex);
				// Recording the position stops a later chunk from spawning the same structure
				// again.
				_spawnedStructurePositions.Add(pos);
			}
		}
	}

	private void SpawnStructureAt(Vector2I tilePos, int sceneIndex)
	{
		if (sceneIndex < 0 || sceneIndex >= _structureScenes.Count)
			return;

		var scene = _structureScenes[sceneIndex];
		Node2D structure = scene.Instantiate<Node2D>();

		// Position structure at tile location
		structure.GlobalPosition = new Vector2(tilePos.X * TileSize, tilePos.Y * TileSize);

		// Set z-index above terrain but below player/enemies for proper occlusion
		structure.ZIndex = 5;

		// The structure is added before carving because carving reads its TileMapLayer children.
		AddChild(structure);

		// Carve terrain based on structure content
		ClearTerrainForStructure(structure, tilePos);
	}

	private void ClearTerrainForStructure(Node2D structure, Vector2I baseTilePos)
	{
		// Collect used cells from every TileMapLayer child
		HashSet<Vector2I> occupiedCells = new HashSet<Vector2I>();

		foreach (var child in structure.GetChildren())
		{
			if (child is TileMapLayer layer)
			{
				var usedCells = layer.GetUsedCells();
				foreach (var cell in usedCells)
				{
					occupiedCells.Add(cell);
				}
			}
		}

		if (occupiedCells.Count == 0)
		{
			// Fallback: clear all tiles in bounds
			for (int x = 0; x < 7; x++)
			{
				for (int y = 0; y < 7; y++)
				{
					ClearTerrainTileAt(baseTilePos.X + x, baseTilePos.Y + y);
				}
			}
			return;
		}

		// Compute per-row bounds of occupied tiles
		Dictionary<int, (int minX, int maxX)> rowBounds = new Dictionary<int, (int minX, int maxX)>();
		foreach (var cell in occupiedCells)
		{
			if (!rowBounds.ContainsKey(cell.Y))
			{
				rowBounds[cell.Y] = (cell.X, cell.X);
			}
			else
			{
				var (minX, maxX) = rowBounds[cell.Y];
				rowBounds[cell.Y] = (Mathf.Min(minX, cell.X), Mathf.Max(maxX, cell.X));
			}
		}

		// Clear each row from its leftmost to its rightmost occupied tile
		int clearedCount = 0;

		foreach (var (rowY, (rowMinX, rowMaxX)) in rowBounds)
		{
			for (int cellX = rowMinX; cellX <= rowMaxX; cellX++)
			{
				int worldX = baseTilePos.X + cellX;
				int worldY = baseTilePos.Y + rowY;
				ClearTerrainTileAt(worldX, worldY);
				_structureTiles.Add(new Vector2I(worldX, worldY));
				clearedCount++;
			}
		}

		GD.Print($"[TerrainManager] Cleared {clearedCount} tiles for structure (walls + interior, preserving corners)");
	}


	/// <summary>
	/// Clears terrain at a world tile position, including its visuals and decorations.
	/// </summary>
	private void ClearTerrainTileAt(int worldX, int worldY)
	{
		// Convert to texture coordinates
		int texX = worldX + WorldOffsetX;
		int texY = worldY;

		// Positions outside the stored world are ignored, so structures near the map edge can be
		// carved safely.
		if (texX < 0 || texX >= WorldWidth || texY < 0 || texY >= WorldHeight)
			return;

		// Clear tile data
		_tiles[texX, texY] = EMPTY;
		_health[texX, texY] = 0;
		_hasGold[texX, texY] = false;

		// Clear occupancy
		UpdateOccupancyPixel(new Vector2I(texX, texY), false);

		// Clear visual tiles
		Vector2I worldPos = new Vector2I(worldX, worldY);
		_renderLayer?.SetCell(worldPos, -1);
		_cloudLayer?.SetCell(worldPos, -1);
		_oreLayer?.SetCell(worldPos, -1);
		_collisionLayer?.SetCell(worldPos, -1);

		// Remove decorations/meshes at this position
		RemoveCrystalChunkSprite(worldPos);
		RemoveDecorationSprite(worldPos);
		_decorationToBlock.Remove(worldPos);
	}

	/// <summary>
	/// Checks if a world position is part of a structure (cannot be mined).
	/// </summary>
	public bool IsStructureTile(Vector2I worldPos)
	{
		return _structureTiles.Contains(worldPos);
	}

	public void RemoveDecoration(Vector2I worldPos)
	{
		if (_decorationLayer == null)
			return;

		RemoveDecorationSprite(worldPos);
		_decorationToBlock.Remove(worldPos);
	}

	/// <summary>
	/// Removes every decoration that depends on the given block for support.
	/// </summary>
	public void RemoveDecorationsOnBlock(Vector2I blockPos)
	{
		// Ground decoration sitting directly on top of the block
		if (_decorationToBlock.Count > 0)
		{
			Vector2I abovePos = new Vector2I(blockPos.X, blockPos.Y - 1);
			if (_decorationToBlock.TryGetValue(abovePos, out Vector2I aboveOwner) && aboveOwner == blockPos)
			{
				RemoveDecorationSprite(abovePos);
				_decorationToBlock.Remove(abovePos);
			}
		}

		// 2x2 ground decorations whose bottom row rests on this block
		if (_groundDeco2x2Tiles.Count > 0)
		{
			// A 2x2 deco anchored at this column or the one to its left has a bottom-row tile
			// directly above this block.
			foreach (var tilePos in new[] { new Vector2I(blockPos.X, blockPos.Y - 1), new Vector2I(blockPos.X - 1, blockPos.Y - 1) })
			{
				if (_groundDeco2x2Tiles.TryGetValue(tilePos, out Vector2I groundAnchor) && groundAnchor == tilePos)
					Remove2x2GroundDeco(groundAnchor);
			}
		}

		// Crystal decorations supported by this block
		if (_crystalDecoTiles.Count > 0)
		{
			// Anchors are collected into a set first, so a crystal found through several tiles is
			// removed once. This also avoids changing _crystalDecoTiles while scanning it.
			HashSet<Vector2I> attachedCrystals = new HashSet<Vector2I>();
			// This window covers 4 rows and 2 columns on each side. A crystal is found only if one
			// of its tiles falls inside it, and is removed only when one of its support tiles is
			// exactly this block.
			for (int y = blockPos.Y - 4; y <= blockPos.Y + 4; y++)
			{
				for (int x = blockPos.X - 2; x <= blockPos.X + 2; x++)
				{
					Vector2I checkPos = new Vector2I(x, y);
					if (_crystalDecoTiles.TryGetValue(checkPos, out Vector2I crystalAnchor) && IsCrystalDecoAttachedToBlock(crystalAnchor, blockPos))
						attachedCrystals.Add(crystalAnchor);
				}
			}

			foreach (var anchor in attachedCrystals)
				RemoveCrystalDeco(anchor);
		}

		// Crystal grass growing on top of this block
		if (_crystalGrassTiles.Count > 0)
		{
			// Grass is removed only when its anchor row is the row directly above the block and it
			// holds the tile directly above it.
			for (int y = blockPos.Y - 1; y >= blockPos.Y - 3; y--)
			{
				for (int x = blockPos.X - 2; x <= blockPos.X + 2; x++)
				{
					Vector2I checkPos = new Vector2I(x, y);
					if (_crystalGrassTiles.TryGetValue(checkPos, out Vector2I grassAnchor) && grassAnchor.Y + 1 == blockPos.Y
						&& checkPos == new Vector2I(blockPos.X, blockPos.Y - 1))
						RemoveCrystalGrass(grassAnchor);
				}
			}
		}

		// Mushrooms standing on this block
		if (_mushroomDecoTiles.Count > 0)
		{
			// The search reaches 8 rows up and 3 columns to each side, so only mushrooms within
			// that reach are removed. Only mushrooms whose anchor row stands on this block, found
			// through their tile directly above it, are removed.
			for (int y = blockPos.Y - 1; y >= blockPos.Y - 8; y--)
			{
				for (int x = blockPos.X - 3; x <= blockPos.X + 3; x++)
				{
					Vector2I checkPos = new Vector2I(x, y);
					if (_mushroomDecoTiles.TryGetValue(checkPos, out Vector2I mushroomAnchor) && mushroomAnchor.Y + 1 == blockPos.Y
						&& checkPos == new Vector2I(blockPos.X, blockPos.Y - 1))
						RemoveMushroomDeco(mushroomAnchor);
				}
			}
		}

		// Hanging decorations below this block
		if (_decorationToBlock.Count > 0)
		{
			List<Vector2I> hangingPositions = null;
			// Hanging pieces are gathered downward from the block and stop at the first tile not
			// owned by this block, up to 14 tiles. Removal happens afterwards, outside the scan.
			for (int y = blockPos.Y + 1; y < blockPos.Y + 15; y++)
			{
				Vector2I belowPos = new Vector2I(blockPos.X, y);
				if (!_decorationToBlock.TryGetValue(belowPos, out Vector2I hangingOwner) || hangingOwner != blockPos)
					break;

				hangingPositions ??= new List<Vector2I>();
				hangingPositions.Add(belowPos);
			}

			if (hangingPositions != null)
			{
				foreach (var hangingPos in hangingPositions)
				{
					RemoveDecorationSprite(hangingPos);
					_decorationToBlock.Remove(hangingPos);
					_hangingDecoData.Remove(hangingPos);
				}
			}
		}
	}

	private void Remove2x2GroundDeco(Vector2I anchorPos)
	{
		if (!_groundDeco2x2.ContainsKey(anchorPos))
			return;

		// The anchor is the bottom-left tile, and the deco covers the anchor row and the row above
		// it.
		var tiles = new[]
		{
			new Vector2I(anchorPos.X, anchorPos.Y - 1),
			new Vector2I(anchorPos.X + 1, anchorPos.Y - 1),
			new Vector2I(anchorPos.X, anchorPos.Y),
			new Vector2I(anchorPos.X + 1, anchorPos.Y)
		};

		foreach (var tilePos in tiles)
		{
			RemoveDecorationSprite(tilePos);
			_groundDeco2x2Tiles.Remove(tilePos);
		}

		_groundDeco2x2.Remove(anchorPos);
	}

	private void RemoveCrystalDeco(Vector2I anchorPos)
	{
		if (!_crystalDecos.TryGetValue(anchorPos, out int typeIndex))
			return;

		var crystalTypes = CurrentLayer.CrystalDecoTypes;
		// If the type index no longer fits the current layer's list, only the anchor entry is
		// dropped, because the footprint cannot be rebuilt.
		if (crystalTypes == null || typeIndex >= crystalTypes.Length)
		{
			_crystalDecos.Remove(anchorPos);
			return;
		}

		var crystal = crystalTypes[typeIndex];
		// A missing stored orientation falls back to the enum default.
		CrystalDecoOrientation orientation = _crystalDecoOrientations.TryGetValue(anchorPos, out var storedOrientation)
			? storedOrientation
			: default;

		foreach (var local in GetCrystalDecoLocalTiles(crystal, orientation))
		{
			Vector2I tilePos = new Vector2I(anchorPos.X + local.X, anchorPos.Y + local.Y);
			RemoveDecorationSprite(tilePos);
			_crystalDecoTiles.Remove(tilePos);
		}

		_crystalDecoOrientations.Remove(anchorPos);
		_crystalDecos.Remove(anchorPos);
	}

	private bool IsCrystalDecoAttachedToBlock(Vector2I anchorPos, Vector2I blockPos)
	{
		if (!_crystalDecos.TryGetValue(anchorPos, out int typeIndex))
			return false;

		var crystalTypes = CurrentLayer.CrystalDecoTypes;
		if (crystalTypes == null || typeIndex < 0 || typeIndex >= crystalTypes.Length)
			return false;

		CrystalDecoOrientation orientation = _crystalDecoOrientations.TryGetValue(anchorPos, out var storedOrientation)
			? storedOrientation
			: default;

		foreach (var local in GetCrystalDecoSupportLocalTiles(crystalTypes[typeIndex], orientation))
		{
			if (new Vector2I(anchorPos.X + local.X, anchorPos.Y + local.Y) == blockPos)
				return true;
		}

		return false;
	}

	private void RemoveCrystalGrass(Vector2I anchorPos)
	{
		if (!_crystalGrass.TryGetValue(anchorPos, out int typeIndex))
			return;

		var grassTypes = CurrentLayer.CrystalGrassTypes;
		if (grassTypes == null || typeIndex >= grassTypes.Length)
		{
			_crystalGrass.Remove(anchorPos);
			return;
		}

		var grass = grassTypes[typeIndex];
		for (int h = 0; h < grass.FootprintH; h++)
		{
			for (int w = 0; w < grass.FootprintW; w++)
			{
				Vector2I tilePos = new Vector2I(anchorPos.X + w, anchorPos.Y - h);
				RemoveDecorationSprite(tilePos);
				_crystalGrassTiles.Remove(tilePos);
			}
		}

		_crystalGrass.Remove(anchorPos);
	}

	private void RemoveMushroomDeco(Vector2I anchorPos)
	{
		if (!_mushroomDecos.TryGetValue(anchorPos, out int typeIndex))
			return;

		var mushroomTypes = CurrentLayer.MushroomDecoTypes;
		if (mushroomTypes == null || typeIndex >= mushroomTypes.Length)
		{
			_mushroomDecos.Remove(anchorPos);
			return;
		}

		var mushroom = mushroomTypes[typeIndex];
		int displayWidth = mushroom.IsCombined ? mushroom.CapSize.X : mushroom.Size.X;
		int displayHeight = mushroom.IsCombined
			? mushroom.CapSize.Y + mushroom.StalkSize.Y
			: mushroom.Size.Y;

		for (int h = 0; h < displayHeight; h++)
		{
			int rowY = anchorPos.Y - h;
			int rowWidth = displayWidth;
			int rowX = anchorPos.X;
			if (mushroom.IsCombined)
			{
				if (h < mushroom.StalkSize.Y)
				{
					rowWidth = mushroom.StalkSize.X;
				}
				else
				{
					rowWidth = mushroom.CapSize.X;
					rowX = anchorPos.X - mushroom.StalkOffsetX;
				}
			}

			for (int w = 0; w < rowWidth; w++)
			{
				Vector2I tilePos = new Vector2I(rowX + w, rowY);
				RemoveDecorationSprite(tilePos);
				_mushroomDecoTiles.Remove(tilePos);
			}
		}

		_mushroomDecos.Remove(anchorPos);
	}

	private void RemoveDecorationSprite(Vector2I worldPos, bool emitSignal = true)
	{
		if (_decorationSprites.TryGetValue(worldPos, out Sprite2D sprite))
		{
			// The signal fires only when a pooled sprite existed. The tile-layer cell is cleared
			// in either case.
			ReturnSpriteToPool(sprite, DeterminePoolForSprite(sprite));
			_decorationSprites.Remove(worldPos);
			if (emitSignal)
				EmitSignal(SignalName.DecorationRemoved, worldPos, CurrentLayerIndex);
		}

		_decorationLayer?.SetCell(worldPos, -1);
	}

	private bool CalculateIsSolid(int worldX, int worldY)
	{
		if (worldX < MapLeft || worldX >= MapRight)
			return false;

		if (worldY >= MapHeight)
			return false;

		float surfaceY = GetSurfaceHeight(worldX);
		if (worldY < surfaceY)
			return false;

		// Caves carve out areas where the noise is above the threshold
		float caveValue = (_caveNoise.GetNoise2D(worldX, worldY) + 1f) / 2f;
		if (caveValue > CaveThreshold)
			return false;

		return true;
	}

	public float GetSurfaceHeight(int x)
	{
		int column = x + WorldOffsetX;
		// Columns inside the cached table use their stored height. Columns outside it fall back to
		// live surface noise.
		if (column >= 0 && column < _surfaceHeightByColumn.Length)
			return _surfaceHeightByColumn[column];

		float noise = _surfaceNoise.GetNoise1D(x);
		return SurfaceBaseY + noise * SurfaceAmplitude;
	}

	public int GetSpawnY()
	{
		return CurrentLayer.SpawnY;
	}

	public byte GetTile(Vector2I worldPos)
	{
		Vector2I texPos = WorldToTex(worldPos);
		if (!IsValidTexPos(texPos))
			return EMPTY;

		return _tiles[texPos.X, texPos.Y];
	}

	public byte GetTile(int worldX, int worldY)
	{
		return GetTile(new Vector2I(worldX, worldY));
	}

	public bool IsSolid(Vector2I worldPos)
	{
		return GetTile(worldPos) != EMPTY;
	}

	public bool IsSolid(int worldX, int worldY)
	{
		return GetTile(worldX, worldY) != EMPTY;
	}

	public bool IsSolidForAutoTile(int worldX, int worldY)
	{
		byte tile = GetTile(worldX, worldY);
		return tile != EMPTY && tile != CLOUD;
	}

	public bool IsTileType(int worldX, int worldY, byte tileType)
	{
		return GetTile(worldX, worldY) == tileType;
	}

	public bool HasGoldOre(Vector2I worldPos)
	{
		Vector2I texPos = WorldToTex(worldPos);
		if (!IsValidTexPos(texPos))
			return false;

		return _hasGold[texPos.X, texPos.Y];
	}

	public Godot.Collections.Array<Vector2I> GetOresInRadius(int centerX, int centerY, int radius)
	{
		var result = new Godot.Collections.Array<Vector2I>();
		Vector2I centerTex = WorldToTex(new Vector2I(centerX, centerY));
		// Comparing squared distances keeps the search to a circle without square roots. For
		// example, with radius 2, the cell at (2, 1) is 5 > 4 and is skipped.
		int radiusSq = radius * radius;

		for (int dy = -radius; dy <= radius; dy++)
		{
			for (int dx = -radius; dx <= radius; dx++)
			{
				if (dx * dx + dy * dy > radiusSq)
					continue;

				int texX = centerTex.X + dx;
				int texY = centerTex.Y + dy;
				if (texX < 0 || texX >= WorldWidth || texY < 0 || texY >= WorldHeight || _tiles[texX, texY] == EMPTY)
					continue;

				// Tile value 2 counts as ore even without a gold flag.
				if (_hasGold[texX, texY] || _hasSecondaryGold[texX, texY] || _tiles[texX, texY] == GOLD_ORE)
					result.Add(new Vector2I(centerX + dx, centerY + dy));
			}
		}

		return result;
	}

	public bool HasSecondaryGoldOre(Vector2I worldPos)
	{
		Vector2I texPos = WorldToTex(worldPos);
		if (!IsValidTexPos(texPos))
			return false;

		return _hasSecondaryGold[texPos.X, texPos.Y];
	}

	public bool ShouldDropGold(Vector2I worldPos)
	{
		Vector2I texPos = WorldToTex(worldPos);
		if (!IsValidTexPos(texPos))
			return false;

		// The first layer uses primary gold, deeper layers use secondary gold
		if (CurrentLayerIndex == 0)
			return _hasGold[texPos.X, texPos.Y];

		return _hasSecondaryGold[texPos.X, texPos.Y];
	}

	public bool HasCrystalChunk(int worldX, int worldY)
	{
		Vector2I texPos = WorldToTex(new Vector2I(worldX, worldY));
		if (!IsValidTexPos(texPos))
			return false;

		return _tiles[texPos.X, texPos.Y] == CRYSTAL_CHUNK;
	}

	public Godot.Collections.Array<Vector2I> GetCrystalChunkPositions()
	{
		var result = new Godot.Collections.Array<Vector2I>();
		foreach (var chunkPos in _crystalChunkPositions)
		{
			Vector2I texPos = WorldToTex(chunkPos);
			// Positions whose tile is no longer value 8 are skipped, so dug chunks drop out of the
			// result.
			if (IsValidTexPos(texPos) && _tiles[texPos.X, texPos.Y] == CRYSTAL_CHUNK)
				result.Add(chunkPos);
		}

		return result;
	}

	public int GetCurrentLayerIndex()
	{
		return CurrentLayerIndex;
	}

	public bool CurrentLayerUsesOreGlow()
	{
		return CurrentLayer.UseOreGlow;
	}

	public Color GetCurrentOreGlowColor()
	{
		return CurrentLayer.OreGlowColor;
	}

	public float GetCurrentOreGlowStrength()
	{
		return CurrentLayer.OreGlowStrength;
	}

	public bool GetCurrentGlowIgnoresCanvasModulate()
	{
		return CurrentLayer.GlowIgnoresCanvasModulate;
	}

	public Color GetCurrentCanvasModulateColor()
	{
		return CurrentLayer.CanvasModulateColor;
	}

	public string GetCurrentTerrainShaderPath()
	{
		return CurrentLayer.TerrainShaderPath ?? "";
	}

	public bool GetCurrentLayerUsesEdgeOutline()
	{
		return CurrentLayer.UseTerrainEdgeOutline;
	}

	public Texture2D GetTerrainOccupancyTexture()
	{
		return _occupancyTexture;
	}

	public int GetTerrainTileSize()
	{
		return TileSize;
	}

	public int GetTerrainWorldOffsetX()
	{
		return WorldOffsetX;
	}

	public Vector2 GetTerrainWorldSize()
	{
		return new Vector2(WorldWidth, WorldHeight);
	}

	// === FINAL BOSS BEDROCK ===

	public void PlaceFinalBossBedrock(int bedrockTopY, int worldBottomY, int halfWidth)
	{
		if (_renderLayer == null)
		{
			GD.PrintErr("[TerrainManager] PlaceFinalBossBedrock: RenderLayer is null");
			return;
		}

		// Any earlier overlay is freed first, so placing the bedrock twice leaves one overlay and
		// not two stacked layers.
		ClearFinalBossBedrock();
		EnsureBedrockOverlay();

		List<Vector2I> bedrockTiles = new List<Vector2I>();
		for (int y = bedrockTopY; y < worldBottomY; y++)
		{
			for (int x = -halfWidth; x <= halfWidth; x++)
			{
				Vector2I pos = new Vector2I(x, y);
				// The false argument is passed for every tile, and the dirty tiles are flushed
				// once after the loop.
				SetTile(pos, STONE, false);
				bedrockTiles.Add(pos);
			}
		}

		// Draw the overlay once all tiles are placed so autotiling sees the full area
		foreach (var pos in bedrockTiles)
		{
			Vector2I atlasCoords = GetAutoTileAtlasCoords(pos, null);
			_bedrockOverlay.SetCell(pos, FinalBossBedrockSourceId, atlasCoords);
		}

		FlushDirtyTiles();

		GD.Print($"[TerrainManager] Placed final boss bedrock ({bedrockTiles.Count} tiles, y {bedrockTopY}-{worldBottomY - 1})");
	}

	public void ClearFinalBossBedrock()
	{
		// IsInstanceValid guards against an overlay that Godot has already freed, for example with
		// its parent. QueueFree defers deletion to the end of the frame, so the field is cleared
		// now to stop later calls from reusing it.
		if (_bedrockOverlay != null && IsInstanceValid(_bedrockOverlay))
			_bedrockOverlay.QueueFree();

		_bedrockOverlay = null;
	}

	private void EnsureBedrockOverlay()
	{
		if (_bedrockOverlay != null && IsInstanceValid(_bedrockOverlay))
			return;

		_bedrockOverlay = new TileMapLayer
		{
			Name = "FinalBossBedrock",
			ZIndex = 0,
			CollisionEnabled = false,
			TileSet = _renderLayer.TileSet
		};

		// Counteract the layer's canvas modulate so the bedrock keeps its own colors
		Color modulate = CurrentLayer.CanvasModulateColor;
		// Each channel is the reciprocal of the layer's canvas modulate, so the two multiply back
		// to about 1. For example, a modulate red of 0.5 gives 2.0 here. Channels at or below
		// 0.001 stay at 1 to avoid dividing by near zero, so those channels remain darkened.
		_bedrockOverlay.SelfModulate = new Color(
			modulate.R > 0.001f ? 1f / modulate.R : 1f,
			modulate.G > 0.001f ? 1f / modulate.G : 1f,
			modulate.B > 0.001f ? 1f / modulate.B : 1f,
			1f);

		AddChild(_bedrockOverlay);
	}

	public bool HasGem(Vector2I worldPos)
	{
		Vector2I texPos = WorldToTex(worldPos);
		if (!IsValidTexPos(texPos))
			return false;

		return _hasGem[texPos.X, texPos.Y];
	}

	public Godot.Collections.Array<Vector2I> GetAllGoldPositions()
	{
		var result = new Godot.Collections.Array<Vector2I>();
		for (int x = 0; x < WorldWidth; x++)
		{
			for (int y = 0; y < WorldHeight; y++)
			{
				if (_hasGold[x, y] && _tiles[x, y] != EMPTY)
				{
					int worldX = x - WorldOffsetX;
					int worldY = y;
					result.Add(new Vector2I(worldX, worldY));
				}
			}
		}

		GD.Print($"[TerrainManager] GetAllGoldPositions: Found {result.Count} gold tiles");
		return result;
	}
}
