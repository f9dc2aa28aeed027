/*
 * Adds decorations to the procedurally generated tile grid held in _tiles, where y grows downward.
 * Mushroom platforms are the only pass here that rewrites tiles and health; the others fill maps
 * keyed by world coordinates (texture column minus WorldOffsetX, row) that link each decoration
 * tile to its anchor or to the block it hangs from or rests on. The passes accept spots that have
 * support and clearance, and make spawn and type choices with Hash or a Random seeded from
 * NoiseSeed, so a seed gives a repeatable layout. Most passes check maps filled by other passes,
 * so call order decides overlaps.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiningGame;

/// <summary>
/// Manages terrain generation.
/// Generates a grid-based world from procedural noise patterns.
/// </summary>
public partial class TerrainManager : Node2D
{
    /// <summary>
    /// Stamps mushroom platforms into the grid. Each try draws sizes and a tilt, then picks a
    /// center. The spot is kept only if the cap region is at least 70% empty and the band at the
    /// stem's base is at least 60% stone. Accepted platforms overwrite whatever tiles they cover
    /// with cap or stem tiles at full health. Tries stop once the layer's count is reached or after
    /// 80 tries per requested platform.
    /// </summary>
    private void GenerateMushroomPlatforms()
    {
        int platformCount = CurrentLayer.MushroomPlatformCount;
        if (platformCount <= 0) return;
        
        // Uses its own Random seeded from NoiseSeed, so the same seed gives the same platform
        // sequence as long as the order of draws below stays fixed.
        var rng = new Random((int)NoiseSeed + 5000);
        int platformsPlaced = 0;
        
        // Caps the total number of tries: 4 requested platforms allow 320 tries, so a crowded or
        // solid layer ends with fewer platforms instead of looping forever.
        int maxAttempts = platformCount * 80;
        int attempts = 0;
        
        while (platformsPlaced < platformCount && attempts < maxAttempts)
        {
            attempts++;
            
            // Next's upper bound is exclusive, hence the +1 on each max. The cap width is halved
            // with integer division: a drawn width of 9 gives capRadius 4.
            int capRadius = rng.Next(CurrentLayer.MushroomMinWidth, CurrentLayer.MushroomMaxWidth + 1) / 2;
            int stemWidth = rng.Next(CurrentLayer.MushroomStemWidthMin, CurrentLayer.MushroomStemWidthMax + 1);
            int stemHeight = rng.Next(CurrentLayer.MushroomStemHeightMin, CurrentLayer.MushroomStemHeightMax + 1);
            
            // Random vertical rotation (180 additional degrees)
            float rotationRad = (float)(Math.PI + (rng.NextDouble() - 0.5) * Math.PI / 2d);
            // The angle lies between 135 and 225 degrees. At exactly 180 degrees cos is -1 and sin
            // is 0, so local y equals -dy: the cap (local y at or above about 0) covers the center
            // row and the rows above it, and the stem runs down into the rows below. Other draws
            // tilt the mushroom up to 45 degrees either way.
            float cosR = Mathf.Cos(rotationRad);
            float sinR = Mathf.Sin(rotationRad);
            
            // Margin around the center: cap radius 4 and stem height 6 give radius 20, which keeps
            // the center 35 tiles from the side edges and 70 from the top and bottom. Random.Next
            // needs its lower bound at or below its upper bound, so the world must span at least
            // twice those margins.
            int radius = capRadius + stemHeight + 10;
            int centerX = rng.Next(radius + 15, WorldWidth - radius - 15);
            int centerY = rng.Next(radius + 50, WorldHeight - radius - 50);
            
            // Check if anchored in stone
            int capEmptyCount = 0;
            int capTotalCount = 0;
            int stemStoneCount = 0;
            int stemTotalCount = 0;
            
            // Cap area
            int checkRadius = capRadius + stemHeight + 2;
            // This first pass only counts, and nothing is written until both ratios pass, so a
            // rejected try leaves the grid unchanged. Tiles outside the grid are left out of both
            // totals.
            for (int dx = -checkRadius; dx <= checkRadius; dx++)
            {
                for (int dy = -checkRadius; dy <= checkRadius; dy++)
                {
                    int tx = centerX + dx;
                    int ty = centerY + dy;
                    if (tx < 0 || tx >= WorldWidth || ty < 0 || ty >= WorldHeight) continue;
                    
                    // Rotates the offset into the mushroom's own frame, where negative local y
                    // runs along the stem. Checking and placing use the same rotation, so the
                    // tested shape is the one that gets written.
                    float lx = dx * cosR + dy * sinR;
                    float ly = -dx * sinR + dy * cosR;
                    float dist = Mathf.Sqrt(lx * lx + ly * ly);
                    
                    // Cap check
                    bool isCapArea = (ly >= -0.71f && dist <= capRadius + 0.71f);
                    if (isCapArea)
                    {
                        capTotalCount++;
                        if (_tiles[tx, ty] == EMPTY) capEmptyCount++; // Count empty areas
                    }
                    
                    // Stem check
                    bool isStemArea = (ly < -(stemHeight - 3) && ly >= -(stemHeight + 2) && 
                                      Mathf.Abs(lx) <= stemWidth / 2 + 1.5f);
                    // The stem test covers only the band near the stem's far end, local y from
                    // -(stemHeight+2) up to just short of -(stemHeight-3). With stemHeight 6 that
                    // is -8 to just above -3, so only the base must be buried in stone, not the
                    // whole stem.
                    if (isStemArea)
                    {
                        stemTotalCount++;
                        if (_tiles[tx, ty] == STONE) stemStoneCount++; // Count stone areas
                    }
                }
            }
            
            // Cap area must be mostly open and stem area mostly stone
            if (capTotalCount == 0) continue;
            // Only EMPTY tiles count as open: with 50 cap tiles, 35 must be empty or the try is
            // dropped. The zero checks stop a division by zero when a region lies wholly outside
            // the grid.
            if ((float)capEmptyCount / capTotalCount < 0.7f) continue;
            
            if (stemTotalCount == 0) continue;
            // The stem base needs STONE specifically; any other solid tile type counts against the
            // 60% share.
            if ((float)stemStoneCount / stemTotalCount < 0.6f) continue;
            
            // Place the platform tiles
            int effectiveRadius = capRadius + stemHeight + 2;
            
            // Placement reuses the square that was checked, but with 0.71 margins. The stem runs
            // from just above the center to stemHeight past it, overlapping the cap near the
            // center so the two shapes join.
            for (int dx = -effectiveRadius; dx <= effectiveRadius; dx++)
            {
                for (int dy = -effectiveRadius; dy <= effectiveRadius; dy++)
                {
                    int tx = centerX + dx;
                    int ty = centerY + dy;
                    
                    if (tx < 0 || tx >= WorldWidth || ty < 0 || ty >= WorldHeight) continue;
                    
                    float localX = dx * cosR + dy * sinR;
                    float localY = -dx * sinR + dy * cosR;
                    float dist = Mathf.Sqrt(localX * localX + localY * localY);
                    
                    // Cap (above the center point in local space)
                    bool isCap = (localY >= -0.71f && dist <= capRadius + 0.71f);
                    
                    // Stem (below the cap, extends beyond cap top to blend)
                    bool isStem = (localY < 0.71f && localY >= -(stemHeight + 0.71f) && 
                                   Mathf.Abs(localX) <= stemWidth / 2 + 0.71f);
                    
                    // The cap wins where both shapes overlap. stemWidth / 2 is integer division,
                    // so a stem width of 5 gives |local x| <= 2.71, which is five columns when
                    // untilted.
                    if (isCap)
                    {
                        _tiles[tx, ty] = MUSHROOM_CAP; // Mushroom platform
                        _health[tx, ty] = GetMaxHealth(MUSHROOM_CAP);
                    }
                    else if (isStem)
                    {
                        _tiles[tx, ty] = MUSHROOM_STEM; // Mushroom stem
                        _health[tx, ty] = GetMaxHealth(MUSHROOM_STEM);
                    }
                }
            }
            
            // Later tries read the tiles just written, so a cap area already filled by an earlier
            // mushroom counts as not empty and fails the open-space test.
            platformsPlaced++;
        }
        
        GD.Print($"[TerrainManager] Generated {platformsPlaced} mushroom platforms emerging from terrain (attempts: {attempts})");
    }

    /// <summary>
    /// Generates grass decorations on empty tiles above solid ground.
    /// Skipped when the layer uses crystal grass.
    /// </summary>
    private void GenerateGrassDecorations()
    {
        // Grass writes no tiles and stores no per-tile type. It only fills _decorationToBlock,
        // keyed by the grass position and pointing at the block underneath.
        if (_decorationLayer == null || _grassTileVariants <= 0) return;
        
        // Skip normal grass if this layer uses the crystal grass system
        var crystalGrassTypes = CurrentLayer.CrystalGrassTypes;
        if (crystalGrassTypes != null && crystalGrassTypes.Length > 0)
        {
            // Every path past the first guard clears the map, so links from an earlier run never
            // survive. On crystal-grass layers the map stays empty after this pass.
            _decorationToBlock.Clear();
            return;
        }
        
        float grassSpawnChance = CurrentLayer.GrassSpawnChance;
        _decorationToBlock.Clear();
        
        // Skip if no grass
        if (grassSpawnChance <= 0)
        {
            GD.Print($"[TerrainManager] No grass decorations for this layer");
            return;
        }
        
        int grassCount = 0;
        
        for (int x = 0; x < WorldWidth; x++)
        {
            // y stops one short of the last row, so y + 1 is always a valid row below.
            for (int y = 0; y < WorldHeight - 1; y++)
            {
                // Only place decorations on empty tiles
                if (_tiles[x, y] != EMPTY) continue; // Must be empty
                
                // Check if tile below is stone (solid surface)
                byte belowTile = _tiles[x, y + 1];
                // Anything other than EMPTY or CLOUD counts as support, so grass can also sit on
                // mushroom tiles or any other solid type.
                if (belowTile == EMPTY || belowTile == CLOUD)
                    continue; // Must have solid stone below

                // Keys use world space, which is the texture column minus WorldOffsetX; all
                // decoration maps below share this convention.
                int worldX = x - WorldOffsetX;
                // World rows equal texture rows; only columns are offset. The spawn test below
                // keeps a spot when Hash of the world position is at most grassSpawnChance. The
                // outcome therefore depends only on position and NoiseSeed, not on scan order.
                int worldY = y;

                // Noise-filtered spawn chance
                if (Hash(worldX * 0.73f + NoiseSeed, worldY * 0.91f) > grassSpawnChance)
                    continue; // Skip if noise filters this point
                
                Vector2I decoCoords = new Vector2I(worldX, worldY);
                Vector2I blockCoords = new Vector2I(worldX, worldY + 1); // Block below
                // Track mapping for destruction cascade
                _decorationToBlock[decoCoords] = blockCoords;
                grassCount++;
            }
        }
        
        GD.Print($"[TerrainManager] Generated {grassCount} grass decorations");
    }
    
    /// <summary>
    /// Generates crystal grass decorations (larger non-interactable grass) between regular grass spawns.
    /// Uses weighted selection from CrystalGrassTypes on the layer config.
    /// </summary>
    private void GenerateCrystalGrassDecorations()
    {
        // Fills _crystalGrass (anchor to type index) and _crystalGrassTiles (each footprint tile
        // to its anchor). The anchor is the footprint's bottom-left tile, and the footprint
        // extends FootprintW columns right and FootprintH rows up.
        var crystalGrassTypes = CurrentLayer.CrystalGrassTypes;
        if (crystalGrassTypes == null || crystalGrassTypes.Length == 0) return;
        
        float grassSpawnChance = CurrentLayer.GrassSpawnChance;
        if (grassSpawnChance <= 0) return;
        
        // Only this pass's own maps are cleared; the other decoration maps are read as they stand
        // for the overlap checks.
        _crystalGrass.Clear();
        _crystalGrassTiles.Clear();
        
        float totalWeight = 0f;
        foreach (var g in crystalGrassTypes) totalWeight += g.SpawnWeight;
        
        int placedCount = 0;
        
        for (int x = 0; x < WorldWidth; x++)
        {
            // y starts at 1 and stops before the last row, so the row below is always valid.
            for (int y = 1; y < WorldHeight - 1; y++)
            {
                // Must have solid ground below
                byte belowTile = _tiles[x, y + 1];
                if (belowTile == EMPTY || belowTile == CLOUD)
                    continue;
                
                // Must be empty
                if (_tiles[x, y] != EMPTY) continue;
                
                int worldX = x - WorldOffsetX;
                int worldY = y;
                // Uses the same spawn hash as regular grass, so crystal grass appears where
                // regular grass would have, on layers that use crystal grass instead.
                Vector2I anchorPos = new Vector2I(worldX, worldY);
                
                // Reuse the regular deco noise for spawn chance (same organic look)
                if (Hash(worldX * 0.73f + NoiseSeed, worldY * 0.91f) > grassSpawnChance)
                    continue;
                
                // Skip if this position is already occupied by other deco types
                if (_decorationToBlock.ContainsKey(anchorPos) || _groundDeco2x2Tiles.ContainsKey(anchorPos) ||
                    _crystalDecoTiles.ContainsKey(anchorPos) || _crystalGrassTiles.ContainsKey(anchorPos) ||
                    _mushroomDecoTiles.ContainsKey(anchorPos))
                    continue;
                
                // Weighted random selection of crystal grass type
                float seed1 = Hash(worldX * 0.37f + worldY * 0.59f + NoiseSeed, worldY * worldX * 0.011f);
                float selection = seed1 * totalWeight;
                // Weighted pick. With weights 3 and 1 (total 4), a hash of 0.6 gives 2.4, which is
                // under 3, so index 0; a hash of 0.8 gives 3.2, so index 1. If rounding leaves the
                // selection at or above the total, index 0 is kept.
                int grassIndex = 0;
                float cumWeight = 0f;
                for (int g = 0; g < crystalGrassTypes.Length; g++)
                {
                    cumWeight += crystalGrassTypes[g].SpawnWeight;
                    if (selection < cumWeight) { grassIndex = g; break; }
                }
                
                var grass = crystalGrassTypes[grassIndex];
                int fw = grass.FootprintW;
                int fh = grass.FootprintH;
                
                // Check footprint ground support and clearance
                bool canPlace = true;
                
                // Ground support: all cells in bottom row must be solid
                for (int fx = 0; fx < fw && canPlace; fx++)
                {
                    // A footprint that runs past the right edge fails rather than being clipped.
                    // The left column is x itself, so it is always in range.
                    int checkX = x + fx;
                    if (checkX >= WorldWidth) { canPlace = false; break; }
                    byte below = _tiles[checkX, y + 1];
                    if (below == EMPTY || below == CLOUD)
                        { canPlace = false; break; }
                }
                
                // Clearance: all footprint cells + additional overhead must be empty
                for (int fy = 0; fy < fh && canPlace; fy++)
                {
                    int checkY = y - fy;
                    for (int fx = 0; fx < fw && canPlace; fx++)
                    {
                        int checkX = x + fx;
                        if (checkX >= WorldWidth) { canPlace = false; break; }
                        // Rows above the top of the grid are skipped, not failed, so tall grass
                        // near row 0 may extend off the map.
                        if (checkY >= 0)
                        {
                            if (_tiles[checkX, checkY] != EMPTY) { canPlace = false; break; }
                            // Also check no other decos in this spot
                            var checkAnchor = new Vector2I(checkX - WorldOffsetX, checkY);
                            // Footprint tiles are also checked against every decoration map,
                            // including crystal grass placed earlier in this same pass, so two
                            // footprints do not share an in-grid tile.
                            if (_decorationToBlock.ContainsKey(checkAnchor) || _groundDeco2x2Tiles.ContainsKey(checkAnchor) ||
                                _crystalDecoTiles.ContainsKey(checkAnchor) || _crystalGrassTiles.ContainsKey(checkAnchor) || _mushroomDecoTiles.ContainsKey(checkAnchor))
                                { canPlace = false; break; }
                        }
                    }
                }
                                
                // The tile checks cover only the footprint grid. The visual-bounds check then
                // tests the sprite's pixel box, which can be larger than the footprint.
                if (canPlace && CrystalGrassVisualBoundsClear(x, y, grass))
                {
                    // Register the crystal grass
                    _crystalGrass[anchorPos] = grassIndex;
                    
                    // Map all footprint tiles to anchor
                    for (int fy = 0; fy < fh; fy++)
                    {
                        for (int fx = 0; fx < fw; fx++)
                        {
                            // Every footprint tile, including any rows above the grid, maps back
                            // to the anchor, so any covered tile can find the grass it belongs to.
                            Vector2I footprintPos = new Vector2I(worldX + fx, worldY - fy);
                            _crystalGrassTiles[footprintPos] = anchorPos;
                        }
                    }
                    
                    placedCount++;
                }
            }
        }
        
        GD.Print($"[TerrainManager] Generated {placedCount} crystal grass decorations");
    }

    /// <summary>
    /// Tests the tiles under the crystal grass sprite's pixel rectangle. Its left edge lines up
    /// with the anchor column, and its bottom edge is the bottom of the anchor row. The -1 on the
    /// right and bottom edges makes those bounds inclusive pixels, so a sprite exactly two tiles
    /// wide covers two columns, not three. Columns outside the grid and rows below it fail; rows
    /// above it are ignored.
    /// </summary>
    private bool CrystalGrassVisualBoundsClear(int texX, int texY, CrystalDecoDef grass)
    {
        float centerX = (texX - WorldOffsetX) * TileSize + grass.PixelW * 0.5f;
        float centerY = (texY + 1) * TileSize - grass.PixelH * 0.5f;
        float halfW = grass.PixelW * 0.5f;
        float halfH = grass.PixelH * 0.5f;

        // Example with 16-pixel tiles and a sprite 40 wide by 24 tall, anchored at world column
        // 10, row 20: centerX is 180, so the box covers columns 10 to 12. Vertically it spans
        // pixels 312 to 335, so rows 19 to 20.
        int minBlockX = (int)Math.Floor((centerX - halfW) / TileSize);
        int maxBlockX = (int)Math.Floor((centerX + halfW - 1f) / TileSize);
        int topY = (int)Math.Floor((centerY - halfH) / TileSize);
        int bottomY = (int)Math.Floor((centerY + halfH - 1f) / TileSize);
        int footprintBottomY = bottomY + 1;

        for (int x = minBlockX; x <= maxBlockX; x++)
        {
            // Box columns are in world space; adding WorldOffsetX turns them back into texture
            // columns for indexing _tiles.
            int texCol = x + WorldOffsetX;
            if (texCol < 0 || texCol >= WorldWidth) return false;
            for (int y = topY; y <= bottomY; y++)
            {
                if (y >= WorldHeight) return false;
                if (y < 0 || y == footprintBottomY) continue;
                if (_tiles[texCol, y] != EMPTY) return false;
            }
        }

        return true;
    }
    
    // Places surface decorations on the open tile above each column's topmost solid tile.
    private void GenerateAbyssalSurfaceDecorations()
    {
        // Null type arrays become empty ones, so the code below can rely on Length.
        var grassTypes = CurrentLayer.CrystalGrassTypes ?? System.Array.Empty<CrystalDecoDef>();
        var crystalTypes = CurrentLayer.CrystalDecoTypes ?? System.Array.Empty<CrystalDecoDef>();
        bool hasGrass = grassTypes.Length > 0;
        bool hasCrystal = crystalTypes.Length > 0;
        if (!hasGrass && !hasCrystal) return;

        // Prefer tallest types first
        int[] grassOrder = hasGrass
            ? Enumerable.Range(0, grassTypes.Length).OrderByDescending(i => grassTypes[i].FootprintH).ToArray()
            : Array.Empty<int>();
        // The candidate orders list indices tallest first. OrderByDescending is a stable sort, so
        // types of equal height keep their configured order.
        int[] coralOrder = hasCrystal
            ? Enumerable.Range(0, crystalTypes.Length).OrderByDescending(i => crystalTypes[i].FootprintH).ToArray()
            : Array.Empty<int>();

        int decoCount = 0;
        // Places at most one decoration per column, on the open tile just above the column's first
        // solid tile from the top. This pass clears no maps, so it adds to whatever earlier passes
        // registered.
        for (int x = 0; x < WorldWidth; x++)
        {
            int firstSolid = -1;
            // The scan stops one short of the bottom row, so a column whose only solid tile is the
            // last row counts as having none.
            for (int y = 0; y < WorldHeight - 1; y++)
            {
                if (_tiles[x, y] != EMPTY) { firstSolid = y; break; }
            }
            // -1 means no solid tile was found. 0 means the top row is solid, which leaves no tile
            // above it for an anchor.
            if (firstSolid <= 0) continue;

            int anchorY = firstSolid - 1;
            if (_tiles[x, anchorY] != EMPTY) continue;

            int worldX = x - WorldOffsetX;
            Vector2I anchorPos = new Vector2I(worldX, anchorY);
            if (_decorationToBlock.ContainsKey(anchorPos) || _groundDeco2x2Tiles.ContainsKey(anchorPos) ||
                _crystalDecoTiles.ContainsKey(anchorPos) || _crystalGrassTiles.ContainsKey(anchorPos) ||
                _mushroomDecoTiles.ContainsKey(anchorPos))
                continue;

            // Columns whose hash falls below 0.6 try kelp before coral. Other columns try coral
            // first and fall back to kelp, so a column still gets a decoration if either kind
            // fits.
            bool wantKelp = Hash(worldX * 0.91f + NoiseSeed * 1.3f, anchorY * 0.43f + 7f) < 0.6f;
            bool placed = false;
            // Prefer one forest type per column (less crowded caverns); fall back to coral.
            if (wantKelp && hasGrass)
                placed = TryPlaceSurfaceKelp(x, anchorY, anchorPos, grassTypes, grassOrder);
            if (!placed && hasCrystal)
                placed = TryPlaceSurfaceCoral(x, anchorY, anchorPos, crystalTypes, coralOrder);
            if (!placed && !wantKelp && hasGrass)
                placed = TryPlaceSurfaceKelp(x, anchorY, anchorPos, grassTypes, grassOrder);

            if (placed) decoCount++;
        }

        GD.Print($"[TerrainManager] Abyssal surface decorations placed: {decoCount}");
    }

    /// <summary>
    /// Tries grass types in the given order, tallest first, and registers the first one that fits;
    /// shorter types are tried only when taller ones are blocked. Rows above the grid are left out
    /// of _crystalGrassTiles.
    /// </summary>
    private bool TryPlaceSurfaceKelp(int texX, int anchorY, Vector2I anchorPos,
        CrystalDecoDef[] grassTypes, int[] order)
    {
        foreach (int i in order)
        {
            var grass = grassTypes[i];
            if (!CanPlaceKelpAt(texX, anchorY, grass)) continue;

            int fw = grass.FootprintW;
            int fh = grass.FootprintH;
            _crystalGrass[anchorPos] = i;
            for (int fy = 0; fy < fh; fy++)
            {
                int checkY = anchorY - fy;
                if (checkY < 0) continue;
                for (int fx = 0; fx < fw; fx++)
                {
                    var footprintPos = new Vector2I(anchorPos.X + fx, checkY);
                    _crystalGrassTiles[footprintPos] = anchorPos;
                }
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Runs the same support, clearance, overlap and sprite-bounds tests as crystal grass, but with
    /// no spawn roll. anchorY + 1 is the column's first solid row, so it is in range for the anchor
    /// column.
    /// </summary>
    private bool CanPlaceKelpAt(int texX, int anchorY, CrystalDecoDef grass)
    {
        int fw = grass.FootprintW;
        int fh = grass.FootprintH;

        // Bottom footprint row must rest on solid ground.
        for (int fx = 0; fx < fw; fx++)
        {
            int checkX = texX + fx;
            if (checkX >= WorldWidth) return false;
            byte below = _tiles[checkX, anchorY + 1];
            if (below == EMPTY || below == CLOUD)
                return false;
        }

        for (int fy = 0; fy < fh; fy++)
        {
            int checkY = anchorY - fy;
            for (int fx = 0; fx < fw; fx++)
            {
                int checkX = texX + fx;
                if (checkX >= WorldWidth) return false;
                if (checkY >= 0)
                {
                    if (_tiles[checkX, checkY] != EMPTY) return false;
                    var checkAnchor = new Vector2I(checkX - WorldOffsetX, checkY);
                    if (_decorationToBlock.ContainsKey(checkAnchor) || _groundDeco2x2Tiles.ContainsKey(checkAnchor) ||
                        _crystalDecoTiles.ContainsKey(checkAnchor) || _crystalGrassTiles.ContainsKey(checkAnchor) ||
                        _mushroomDecoTiles.ContainsKey(checkAnchor))
                        return false;
                }
            }
        }

        return CrystalGrassVisualBoundsClear(texX, anchorY, grass);
    }

    /// <summary>
    /// Coral is placed only in the floor orientation, trying crystal types tallest first.
    /// </summary>
    private bool TryPlaceSurfaceCoral(int texX, int anchorY, Vector2I anchorPos,
        CrystalDecoDef[] crystalTypes, int[] order)
    {
        foreach (int i in order)
        {
            var crystal = crystalTypes[i];
            if (!CanPlaceCrystalDeco(texX, anchorY, crystal, CrystalDecoOrientation.Floor)) continue;
            PlaceCrystalDeco(anchorPos, i, crystal, CrystalDecoOrientation.Floor);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Generates hanging decoration chains below ceilings.
    /// </summary>
    private void GenerateHangingDecorations()
    {
        if (_decorationLayer == null) return;
        
        float hangingSpawnChance = CurrentLayer.HangingDecoSpawnChance;
        int minLength = CurrentLayer.HangingMinHeight;
        int maxLength = CurrentLayer.HangingMaxHeight;
        
        if (hangingSpawnChance <= 0 || CurrentLayer.HangingTypes == null || CurrentLayer.HangingTypes.Length == 0)
        {
            GD.Print($"[TerrainManager] No hanging decorations for this layer");
            return;
        }
        
        // Only the per-tile hanging data is cleared here. Chain tiles are also added to
        // _decorationToBlock, which this pass does not clear.
        _hangingDecoData.Clear();
        
        int chainCount = 0;
        
        for (int x = 0; x < WorldWidth; x++)
        {
            // y starts at 1, so y - 1, the ceiling row, is always valid.
            for (int y = 1; y < WorldHeight; y++)
            {
                // Must be empty
                if (_tiles[x, y] != EMPTY) continue;
                
                // Must have stone above (ceiling)
                byte aboveTile = _tiles[x, y - 1];
                // Chains never hang from a cloud, as 2x2 decorations never stand on one.
                if (aboveTile == EMPTY || aboveTile == CLOUD) continue; // No air above or cloud

                int worldX = x - WorldOffsetX;
                int worldY = y;

                // Deterministic spawn roll
                if (Hash(worldX * 0.53f + NoiseSeed * 2.1f, worldY * 0.67f) > hangingSpawnChance) continue;
                
                // Calculate chain length with random variation
                float lenSeed = Hash(worldX * 127.1f + NoiseSeed * 311.7f, worldY * 269.5f + worldX * 183.3f);
                // Chain length comes from a hash. With min 3 and max 6 the range is 4, and a hash
                // of 0.5 gives 3 + 2 = 5 tiles.
                int lengthRange = maxLength - minLength + 1;
                int desiredLength = minLength + (int)(lenSeed * lengthRange);
                
                // Trim to available space
                int availableSpace = 0;
                // Counts consecutive empty tiles downward from the spawn tile, stopping at the
                // first non-empty tile, the grid bottom, or the desired length. A gap shorter than
                // minLength drops the chain rather than shortening it below the minimum.
                for (int checkY = y; checkY < WorldHeight && checkY < y + desiredLength; checkY++)
                {
                    if (_tiles[x, checkY] != EMPTY) break;
                    availableSpace++;
                }
                
                if (availableSpace < minLength) continue;
                int actualLength = Math.Min(desiredLength, availableSpace);
                
                // Select hanging type
                var hangingTypes = CurrentLayer.HangingTypes;
                if (hangingTypes == null || hangingTypes.Length == 0) continue;

                float typeSeed = Hash(worldX * 419.3f + worldY * 631.7f + NoiseSeed * 97.1f, worldY * worldX * 0.017f + 547.9f);
                // The type index scales the hash by the type count: with 3 types, a hash of 0.5
                // gives index 1.
                int typeIndex = (int)(typeSeed * hangingTypes.Length);
                
                // Anchor block is the top tile (the one we're hanging from)
                Vector2I anchorBlock = new Vector2I(worldX, worldY - 1);
                
                // Place the chain
                PlaceHangingDecoration(worldX, worldY, actualLength, anchorBlock, typeIndex);
                // After the jump below and the loop's own increment, scanning resumes at y +
                // length + 1. The row directly under the chain has an empty tile above it, so it
                // could not start a chain anyway.
                chainCount++;
                
                // Skip ahead to avoid overlap
                y += actualLength; // y will be incremented by loop, so we add actualLength here
            }
        }
        
        GD.Print($"[TerrainManager] Generated {chainCount} hanging decorations with {_hangingDecoData.Count} total tiles");
    }

    /// <summary>
    /// Places a single hanging decoration chain.
    /// </summary>
    private void PlaceHangingDecoration(int worldX, int startY, int length, Vector2I anchorBlock, int typeIndex)
    {
        // Every chain tile maps to the same ceiling block in _decorationToBlock. Each tile also
        // stores its position and the chain length, so every link knows its place in the chain.
        for (int i = 0; i < length; i++)
        {
            int worldY = startY + i;
            Vector2I tilePos = new Vector2I(worldX, worldY);
            
            _decorationToBlock[tilePos] = anchorBlock;
            _hangingDecoData[tilePos] = new HangingDecoData
            {
                TypeIndex = typeIndex,
                ChainLength = length,
                PositionInChain = i
            };
        }
    }

    /// <summary>
    /// Generates 2x2 ground decorations (rocks, big flowers, etc.) on empty tiles with solid ground.
    /// </summary>
    private void Generate2x2GroundDecorations()
    {
        if (_decorationLayer == null)
        {
            GD.Print("[TerrainManager] Generate2x2GroundDecorations: _decorationLayer is null!");
            return;
        }
        
        var groundDecoTypes = CurrentLayer.GroundDeco2x2Types;
        if (groundDecoTypes == null || groundDecoTypes.Length == 0)
        {
            GD.Print("[TerrainManager] No 2x2 ground decorations configured for this layer");
            return;
        }
        
        // Both maps are rebuilt from scratch: _groundDeco2x2 maps each anchor to a type index, and
        // _groundDeco2x2Tiles maps each of the four tiles to its anchor.
        _groundDeco2x2.Clear();
        _groundDeco2x2Tiles.Clear();
        
        int placedCount = 0;
        int validSpots = 0;
        float spawnChance = CurrentLayer.GroundDeco2x2SpawnChance;
        
        // x stops one short of the last column, so x + 1 is valid. y starts at 2 and stops before
        // the last row, so both y - 1 and y + 1 are valid.
        for (int x = 0; x < WorldWidth - 1; x++)
        {
            for (int y = 2; y < WorldHeight - 1; y++)
            {
                byte ground0 = _tiles[x, y + 1];
                byte ground1 = _tiles[x + 1, y + 1];
                // Both ground tiles must be solid and neither may be a cloud.
                if (ground0 == EMPTY || ground0 == CLOUD || ground1 == EMPTY || ground1 == CLOUD)
                    continue;
                // The 2x2 block covers rows y - 1 and y at columns x and x + 1, with ground under
                // both lower cells.
                if (_tiles[x, y] != EMPTY || _tiles[x + 1, y] != EMPTY || _tiles[x, y - 1] != EMPTY || _tiles[x + 1, y - 1] != EMPTY)
                    continue;
                
                int worldX = x - WorldOffsetX;
                int worldY = y;
                
                // Check if any of the 4 tiles overlap with existing decos
                Vector2I pos00 = new Vector2I(worldX, worldY);
                Vector2I pos10 = new Vector2I(worldX + 1, worldY);
                Vector2I pos01 = new Vector2I(worldX, worldY - 1);
                Vector2I pos11 = new Vector2I(worldX + 1, worldY - 1);
                
                if (_decorationToBlock.ContainsKey(pos00) || _decorationToBlock.ContainsKey(pos10) ||
                    _decorationToBlock.ContainsKey(pos01) || _decorationToBlock.ContainsKey(pos11) ||
                    _groundDeco2x2Tiles.ContainsKey(pos00) || _groundDeco2x2Tiles.ContainsKey(pos10) ||
                    _groundDeco2x2Tiles.ContainsKey(pos01) || _groundDeco2x2Tiles.ContainsKey(pos11))
                    continue;
                
                // Valid spot found - now check spawn chance
                validSpots++;
                // validSpots counts spots that pass the terrain and overlap tests before the spawn
                // roll, so the log compares placements with the room that was available.
                if (Hash(worldX * 0.83f + NoiseSeed * 3.7f, worldY * 0.97f) > spawnChance)
                    continue;
                
                // Select random ground deco type
                float typeSeed = Hash(worldX * 0.29f + worldY * 0.61f + NoiseSeed, worldY * worldX * 0.013f);
                int typeIndex = (int)(typeSeed * groundDecoTypes.Length);
                
                // Anchor is the top-left of the 2x2 (lowest X, lowest Y in texture space = top-left visually)
                Vector2I anchor = pos00;
                
                // All four tiles are registered at once, so the overlap test rejects any later 2x2
                // that would share one, such as the spot one column to the right.
                _groundDeco2x2[anchor] = typeIndex;
                _groundDeco2x2Tiles[pos01] = anchor;
                _groundDeco2x2Tiles[pos11] = anchor;
                _groundDeco2x2Tiles[pos00] = anchor;
                _groundDeco2x2Tiles[pos10] = anchor;
                
                placedCount++;
            }
        }
        
        GD.Print($"[TerrainManager] Generated {placedCount} 2x2 ground decorations from {validSpots} valid spots (rocks/big flowers)");
    }
    
    /// <summary>
    /// Generates crystal decorations on empty tiles with solid support.
    /// Crystal decorations can be placed on ground, ceilings, or walls.
    /// </summary>
    private void GenerateCrystalDecorations()
    {
        var crystalTypes = CurrentLayer.CrystalDecoTypes;
        float spawnChance = CurrentLayer.CrystalDecoSpawnChance;
        
        if (crystalTypes == null || crystalTypes.Length == 0 || spawnChance <= 0)
            return;
        
        _crystalDecos.Clear();
        _crystalDecoOrientations.Clear();
        _crystalDecoTiles.Clear();
        
        // Calculate total weight for weighted selection
        float totalWeight = 0f;
        foreach (var c in crystalTypes)
            totalWeight += c.SpawnWeight;
        
        int placedCount = 0;
        // When non-floor surfaces are allowed, every orientation value is a candidate; otherwise
        // only Floor is.
        var allowedOrientations = CurrentLayer.CrystalDecoAllowNonFloorSurfaces
            ? (CrystalDecoOrientation[])Enum.GetValues(typeof(CrystalDecoOrientation))
            : new[] { CrystalDecoOrientation.Floor };
        // The pre-filter uses the largest multiplier among the allowed orientations, which is 1
        // because Floor is in both lists. No spot is dropped that some orientation could still
        // accept; the exact multiplier is applied once the orientation is known.
        float orientationChanceScale = 0f;
        foreach (var orientation in allowedOrientations)
            orientationChanceScale = Math.Max(orientationChanceScale, CrystalDecoOrientationSpawnMultiplier(orientation));

        for (int x = 0; x < WorldWidth; x++)
        {
            PumpOsEvents();  // Keep window responsive during generation
            for (int y = 1; y < WorldHeight - 1; y++)
            {
                // Must be empty to place crystal
                if (_tiles[x, y] != EMPTY) continue;
                
                int worldX = x - WorldOffsetX;
                int worldY = y;

                float spawnNoise = Hash(worldX * 0.53f + NoiseSeed * 1.9f, worldY * 0.79f);
                if (spawnNoise > spawnChance * orientationChanceScale)
                    continue;
                
                // Weighted random selection of crystal type
                float seed1 = Hash(worldX * 0.37f + worldY * 0.61f + NoiseSeed, worldY * worldX * 0.019f);
                float selection = seed1 * totalWeight;
                // Uses the same cumulative pick as crystal grass, but with its own hash, so grass
                // and crystals choose their types independently.
                int crystalIndex = 0;
                float cumWeight = 0f;
                for (int c = 0; c < crystalTypes.Length; c++)
                {
                    cumWeight += crystalTypes[c].SpawnWeight;
                    if (selection < cumWeight)
                    {
                        crystalIndex = c;
                        break;
                    }
                }
                
                var crystal = crystalTypes[crystalIndex];
                Vector2I anchorPos = new Vector2I(worldX, worldY);

                // The type is chosen before the orientation. A type that fits in no orientation
                // here leaves the spot empty; no other type is tried.
                var validOrientations = new List<CrystalDecoOrientation>();
                foreach (var orientation in allowedOrientations)
                {
                    if (CanPlaceCrystalDeco(x, y, crystal, orientation))
                        validOrientations.Add(orientation);
                }
                
                if (validOrientations.Count > 0)
                {
                    var orientation = PickCrystalDecoOrientation(validOrientations, worldX, worldY);
                    // Second spawn test. With spawnChance 0.2 and a hash of 0.14, a ceiling (0.2 x
                    // 0.75 = 0.15) is kept but a wall (0.13) is dropped. The spot is then skipped,
                    // not retried with another orientation.
                    if (spawnNoise > spawnChance * CrystalDecoOrientationSpawnMultiplier(orientation))
                        continue;
                    
                    PlaceCrystalDeco(anchorPos, crystalIndex, crystal, orientation);
                    placedCount++;
                }
            }
        }
        
        GD.Print($"[TerrainManager] Generated {placedCount} crystal decorations");
    }

    /// <summary>
    /// A crystal fits only when every support tile is in the grid and solid (not EMPTY or CLOUD),
    /// and every footprint tile is empty and free of the listed decoration maps. The rotated
    /// sprite's pixel box must also be clear. Footprint tiles may reach above the top row, but not
    /// into the last row or past either side.
    /// </summary>
    private bool CanPlaceCrystalDeco(int texX, int texY, CrystalDecoDef crystal, CrystalDecoOrientation orientation)
    {
        // Support tiles must all be in bounds and solid, and none may be a cloud.
        foreach (Vector2I supportTile in GetCrystalDecoSupportLocalTiles(crystal, orientation))
        {
            int checkX = texX + supportTile.X;
            int checkY = texY + supportTile.Y;
            if (checkX < 0 || checkX >= WorldWidth || checkY < 0 || checkY >= WorldHeight)
                return false;

            byte tile = _tiles[checkX, checkY];
            if (tile == EMPTY || tile == CLOUD)
                return false;
        }

        foreach (Vector2I localTile in GetCrystalDecoLocalTiles(crystal, orientation))
        {
            int checkX = texX + localTile.X;
            int checkY = texY + localTile.Y;
            if (checkX < 0 || checkX >= WorldWidth || checkY >= WorldHeight - 1)
                return false;
            if (checkY >= 0 && _tiles[checkX, checkY] != EMPTY)
                return false;

            if (checkY >= 0)
            {
                var checkAnchor = new Vector2I(checkX - WorldOffsetX, checkY);
                if (_decorationToBlock.ContainsKey(checkAnchor) ||
                    _groundDeco2x2Tiles.ContainsKey(checkAnchor) ||
                    _crystalDecoTiles.ContainsKey(checkAnchor) ||
                    _mushroomDecoTiles.ContainsKey(checkAnchor))
                    return false;
            }
        }

        if (!CrystalDecoVisualBoundsClear(texX, texY, crystal, orientation))
            return false;

        return true;
    }

    /// <summary>
    /// Ensures the rotated sprite's visual bounds cover only empty terrain,
    /// apart from the tiles it is attached to.
    /// </summary>
    private bool CrystalDecoVisualBoundsClear(int texX, int texY, CrystalDecoDef crystal,
        CrystalDecoOrientation orientation)
    {
        // GetCrystalDecoSpriteTransform returns a position that this method treats as the sprite's
        // center for this anchor and orientation; its third value is ignored here.
        int blockX = texX - WorldOffsetX;
        int blockY = texY;
        var anchor = new Vector2I(blockX, blockY);
        var (centerX, centerY, _) = GetCrystalDecoSpriteTransform(anchor, crystal, orientation);

        // Wall sprites are turned sideways, so their pixel height runs along the wall and their
        // width sticks out from it.
        float sizeAlongSurface = orientation is CrystalDecoOrientation.LeftWall or CrystalDecoOrientation.RightWall
            ? crystal.PixelH
            : crystal.PixelW;
        float sizePerpendicular = orientation is CrystalDecoOrientation.LeftWall or CrystalDecoOrientation.RightWall
            ? crystal.PixelW
            : crystal.PixelH;
        float halfW = sizeAlongSurface * 0.5f;
        float halfH = sizePerpendicular * 0.5f;

        float minX = centerX - halfW;
        float maxX = centerX + halfW - 1f;
        float minY = centerY - halfH;
        float maxY = centerY + halfH - 1f;
        // For floor sprites, the part sunk into the ground is cut off the box, so it does not
        // count as overlapping the support row.
        if (orientation == CrystalDecoOrientation.Floor)
            maxY -= GetCrystalDecoFloorSinkPixels();

        // Floor division keeps negative pixel positions in the right tile: -1 pixel maps to tile
        // -1, where a plain cast would give 0.
        int minBlockX = (int)Math.Floor(minX / TileSize);
        int maxBlockX = (int)Math.Floor(maxX / TileSize);
        int minBlockY = (int)Math.Floor(minY / TileSize);
        int maxBlockY = (int)Math.Floor(maxY / TileSize);

        // Ceiling and wall sprites are tucked one pixel into their support, so their boxes reach
        // into the support row (ceilings) or column (walls); the floor box stops above its row.
        int supportY = orientation switch
        {
            CrystalDecoOrientation.Floor => maxBlockY + 1,
            CrystalDecoOrientation.Ceiling => minBlockY,
            _ => int.MinValue,
        };
        // int.MinValue never matches a loop index, so an orientation without a support row or
        // column skips nothing.
        int supportX = orientation switch
        {
            CrystalDecoOrientation.LeftWall => minBlockX,
            CrystalDecoOrientation.RightWall => maxBlockX,
            _ => int.MinValue,
        };

        for (int x = minBlockX; x <= maxBlockX; x++)
        {
            // The support column is skipped because it is solid by design.
            if (x == supportX) continue;
            int texCol = x + WorldOffsetX;
            if (texCol < 0 || texCol >= WorldWidth) return false;
            for (int y = minBlockY; y <= maxBlockY; y++)
            {
                if (y >= WorldHeight) return false;
                // Rows above the grid are ignored and rows below it fail, the same rule the
                // crystal grass check uses.
                if (y < 0 || y == supportY) continue;
                if (_tiles[texCol, y] != EMPTY) return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Weighted pick among the orientations that fit. With Floor and Ceiling valid the total is
    /// 1.65; a hash of 0.7 scales to 1.155, which is past Floor's 1, so Ceiling is chosen. The
    /// final return covers a scaled value that rounding leaves above the total.
    /// </summary>
    private CrystalDecoOrientation PickCrystalDecoOrientation(
        List<CrystalDecoOrientation> validOrientations, int worldX, int worldY)
    {
        float totalWeight = 0f;
        foreach (var orientation in validOrientations)
            totalWeight += CrystalDecoOrientationPickWeight(orientation);

        float pickSeed = Hash(worldX * 0.71f + NoiseSeed, worldY * 0.43f + 19f) * totalWeight;
        float cumulativeWeight = 0f;
        foreach (var orientation in validOrientations)
        {
            cumulativeWeight += CrystalDecoOrientationPickWeight(orientation);
            if (pickSeed <= cumulativeWeight) return orientation;
        }
        return validOrientations[0];
    }

    /// <summary>Floors are picked most often, then ceilings, then walls.</summary>
    private float CrystalDecoOrientationPickWeight(CrystalDecoOrientation orientation) => orientation switch
    {
        CrystalDecoOrientation.Floor => 1f,
        CrystalDecoOrientation.Ceiling => 0.65f,
        _ => 0.55f,
    };

    /// <summary>Floor spawns at full density; ceilings and walls at reduced density.</summary>
    private float CrystalDecoOrientationSpawnMultiplier(CrystalDecoOrientation orientation) => orientation switch
    {
        CrystalDecoOrientation.Floor => 1f,
        CrystalDecoOrientation.Ceiling => 0.75f,
        _ => 0.65f,
    };

    /// <summary>
    /// Records the type and orientation under the anchor and points each footprint tile back to it,
    /// so a lookup on any covered tile finds the whole decoration.
    /// </summary>
    private void PlaceCrystalDeco(Vector2I anchorPos, int typeIndex, CrystalDecoDef crystal, CrystalDecoOrientation orientation)
    {
        _crystalDecos[anchorPos] = typeIndex;
        _crystalDecoOrientations[anchorPos] = orientation;

        foreach (Vector2I localTile in GetCrystalDecoLocalTiles(crystal, orientation))
        {
            Vector2I footprintPos = new Vector2I(anchorPos.X + localTile.X, anchorPos.Y + localTile.Y);
            _crystalDecoTiles[footprintPos] = anchorPos;
        }
    }

    /// <summary>
    /// Returns footprint offsets from the anchor, with width and height swapped for wall
    /// orientations. Floor footprints grow upward (negative y) and the others grow downward.
    /// FootprintW 2 and FootprintH 3 on a floor give x 0 to 1 over y 0, -1 and -2; on a wall they
    /// give x 0 to 2 over y 0 to 1. This is a lazy iterator, so each foreach recomputes the
    /// offsets.
    /// </summary>
    private IEnumerable<Vector2I> GetCrystalDecoLocalTiles(CrystalDecoDef crystal, CrystalDecoOrientation orientation)
    {
        int width = crystal.FootprintW;
        int height = crystal.FootprintH;
        if (orientation is CrystalDecoOrientation.LeftWall or CrystalDecoOrientation.RightWall)
        {
            width = crystal.FootprintH;
            height = crystal.FootprintW;
        }

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int localY = orientation == CrystalDecoOrientation.Floor ? -y : y;
                yield return new Vector2I(x, localY);
            }
        }
    }
}
