/*
 * Builds a background image whose edges tile seamlessly, once, when the node becomes ready. Perlin
 * noise is sampled on coordinates that wrap in both axes to fill a grid of stone or empty tiles.
 * Each stone tile then gets an atlas tile picked from the pattern of its eight neighbours, which
 * are also looked up with wrapping. Those tiles are copied into a transparent RGBA image that is
 * saved as a PNG. The fields _tiles, _tilesWide and _tilesHigh are shared across the methods, so
 * the steps in _Ready must run in the order written.
 */
using Godot;
using System.Collections.Generic;

/// <summary>
/// Generates a tileable parallax background image from terrain.
/// </summary>
public partial class TerrainImager : Node2D
{
    /// <summary>
    /// Static and shared by every instance: it maps an 8-bit neighbour mask built in
    /// GetAutoTileCoords to an atlas cell in tile units (column, row). It is filled once, guarded
    /// by _blobMapInitialized.
    /// </summary>
    private static readonly Dictionary<int, Vector2I> BlobTileMap = new();
    private static bool _blobMapInitialized = false;

    [Export] public int ImageWidth { get; set; } = 2048;
    [Export] public int ImageHeight { get; set; } = 2048;
    [Export] public int TileSize { get; set; } = 16;
    /// <summary>
    /// Compared with noise remapped to 0..1; a tile is stone when the value is at or below this, so
    /// raising it gives more stone.
    /// </summary>
    [Export] public float CaveThreshold { get; set; } = 0.45f;
    [Export] public float NoiseFrequency { get; set; } = 0.02f;
    [Export] public int NoiseSeed { get; set; } = 12345;
    [Export] public string OutputPath { get; set; } = "res://Assets/parallax_background.png";
    [Export] public string TerrainTexturePath { get; set; } = "res://Assets/Blocks/Rock Bottom Tilesets/Stone_Lush.png";
    [Export] public float BlendBorderSize { get; set; } = 0.15f;

    private FastNoiseLite _caveNoise;
    private byte[,] _tiles;
    private int _tilesWide;
    private int _tilesHigh;

    private const byte EMPTY = 0;
    private const byte STONE = 1;

    /// <summary>
    /// Order matters: the mask table and noise must exist before generation, and rendering reads
    /// the _tiles grid that generation fills.
    /// </summary>
    public override void _Ready()
    {
        GD.Print("[TerrainImager] Starting TILEABLE terrain image generation...");
        GD.Print($"[TerrainImager] Output size: {ImageWidth}x{ImageHeight}");

        // Integer division drops leftover pixels: a 2050-pixel width with 16-pixel tiles gives 128
        // tiles, so the last 2 pixel columns stay transparent.
        _tilesWide = ImageWidth / TileSize;
        _tilesHigh = ImageHeight / TileSize;

        GD.Print($"[TerrainImager] Tiles: {_tilesWide}x{_tilesHigh} ({_tilesWide * _tilesHigh} total)");

        InitializeBlobTileMap();
        SetupNoise();
        GenerateTileableTerrain();
        RenderAndExport();
    }

    private void SetupNoise()
    {
        _caveNoise = new FastNoiseLite();
        _caveNoise.NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin;
        _caveNoise.Seed = NoiseSeed;
        _caveNoise.Frequency = NoiseFrequency;
        _caveNoise.FractalOctaves = 3;

        GD.Print($"[TerrainImager] Noise configured: seed={NoiseSeed}, freq={NoiseFrequency}, threshold={CaveThreshold}");
    }

    private void GenerateTileableTerrain()
    {
        _tiles = new byte[_tilesWide, _tilesHigh];

        int solidCount = 0;
        // Both circles have this radius; the factor of 50 applied to the samples below sets how
        // far apart noise features are, together with NoiseFrequency.
        float radius = 1.0f;

        for (int x = 0; x < _tilesWide; x++)
        {
            for (int y = 0; y < _tilesHigh; y++)
            {
                // Each axis maps to an angle from 0 to 2π, so an index one past the last would
                // land back on index 0. That makes the noise continuous across the left/right and
                // top/bottom edges.
                float angleX = ((float)x / _tilesWide) * Mathf.Pi * 2f;
                float angleY = ((float)y / _tilesHigh) * Mathf.Pi * 2f;

                // (cos, sin) of each angle gives a point on a circle per axis, four components in
                // all. Each 3D sample below uses three of them, and both samples stay periodic in
                // x and y.
                float cylinderX = Mathf.Cos(angleX) * radius;
                float cylinderY = Mathf.Sin(angleX) * radius;
                float cylinderZ = Mathf.Cos(angleY) * radius;
                float cylinderW = Mathf.Sin(angleY) * radius;

                float noiseVal1 = _caveNoise.GetNoise3D(cylinderX * 50f, cylinderY * 50f, cylinderZ * 50f);
                // The +100 offset moves the second sample to an unrelated region of the noise
                // field, so the two samples do not simply repeat each other.
                float noiseVal2 = _caveNoise.GetNoise3D(cylinderZ * 50f + 100f, cylinderW * 50f + 100f, cylinderX * 50f + 100f);

                float blendedNoise = (noiseVal1 + noiseVal2) / 2.0f;
                // Maps the average from roughly -1..1 to 0..1. For example, an average of -0.2
                // becomes 0.4, which is at or below the default 0.45 threshold, so the tile is
                // stone.
                float normalized = (blendedNoise + 1f) / 2f;

                bool isSolid = normalized <= CaveThreshold;
                _tiles[x, y] = (byte)(isSolid ? STONE : EMPTY);

                if (isSolid)
                {
                    solidCount++;
                }
            }
        }

        float coverage = (float)solidCount / (_tilesWide * _tilesHigh) * 100f;
        GD.Print($"[TerrainImager] Generated {solidCount} tileable solid tiles ({coverage:F1}% coverage)");
    }

    private void RenderAndExport()
    {
        // Load terrain texture with error handling
        var terrainTexture = GD.Load<Texture2D>(TerrainTexturePath);
        if (terrainTexture == null)
        {
            GD.PrintErr($"[TerrainImager] Failed to load texture: {TerrainTexturePath}");
            return;
        }

        // The texture's pixels are needed as an Image so tiles can be copied out with BlitRect.
        var textureImage = terrainTexture.GetImage();
        if (textureImage == null)
        {
            GD.PrintErr($"[TerrainImager] Failed to get image from texture");
            return;
        }

        GD.Print($"[TerrainImager] Loaded atlas: {textureImage.GetWidth()}x{textureImage.GetHeight()}");

        // Starts fully transparent, so empty tiles show whatever lies behind the background.
        var outputImage = Image.CreateEmpty(ImageWidth, ImageHeight, false, Image.Format.Rgba8);

        // Fill with transparent background
        outputImage.Fill(new Color(0, 0, 0, 0));

        int renderedTiles = 0;

        for (int x = 0; x < _tilesWide; x++)
        {
            for (int y = 0; y < _tilesHigh; y++)
            {
                if (_tiles[x, y] == STONE)
                {
                    Vector2I atlasCoords = GetAutoTileCoords(x, y);

                    // Atlas coordinates are in tiles, so the atlas is read with the same TileSize
                    // as the output. For example, cell (9,2) with 16-pixel tiles is the 16x16
                    // block at pixel (144,32).
                    var atlasTileRect = new Rect2I(
                        atlasCoords.X * TileSize,
                        atlasCoords.Y * TileSize,
                        TileSize,
                        TileSize
                    );

                    var outputPos = new Vector2I(x * TileSize, y * TileSize);

                    outputImage.BlitRect(textureImage, atlasTileRect, outputPos);
                    renderedTiles++;
                }
            }
        }

        GD.Print($"[TerrainImager] Rendered {renderedTiles} tiles");

        // Save as PNG
        var err = outputImage.SavePng(OutputPath);

        if (err == Error.Ok)
        {
            GD.Print($"[TerrainImager] SUCCESS! Saved to: {OutputPath}");
            GD.Print($"[TerrainImager] Image dimensions: {ImageWidth}x{ImageHeight}");
            GD.Print($"[TerrainImager] You can now use this as a parallax background texture.");
        }
        else
        {
            GD.PrintErr($"[TerrainImager] Failed to save PNG: {err}");
        }
    }

    /// <summary>
    /// Returns false before the grid exists. C# % keeps the sign of the dividend, hence adding the
    /// size before the second modulo: x = -1 with 128 tiles wide gives ((-1 % 128) + 128) % 128 =
    /// 127.
    /// </summary>
    private bool IsSolid(int x, int y)
    {
        if (_tiles == null) return false;

        int wrappedX = ((x % _tilesWide) + _tilesWide) % _tilesWide;
        int wrappedY = ((y % _tilesHigh) + _tilesHigh) % _tilesHigh;

        return _tiles[wrappedX, wrappedY] == STONE;
    }

    /// <summary>
    /// Bits 0-3 mark solid north, east, south and west neighbours. A diagonal bit is set only when
    /// both cardinals next to it are solid too, because a diagonal's shape is hidden otherwise.
    /// Example: solid N, E and NE give 1 | 2 | 16 = 0b00010011, which maps to (4,2).
    /// </summary>
    private Vector2I GetAutoTileCoords(int x, int y)
    {
        bool north = IsSolid(x, y - 1);
        bool east = IsSolid(x + 1, y);
        bool south = IsSolid(x, y + 1);
        bool west = IsSolid(x - 1, y);
        bool northEast = IsSolid(x + 1, y - 1);
        bool northWest = IsSolid(x - 1, y - 1);
        bool southEast = IsSolid(x + 1, y + 1);
        bool southWest = IsSolid(x - 1, y + 1);

        int neighbourhood = 0;
        if (north) neighbourhood |= (1 << 0);
        if (east) neighbourhood |= (1 << 1);
        if (south) neighbourhood |= (1 << 2);
        if (west) neighbourhood |= (1 << 3);
        if (northEast && north && east) neighbourhood |= (1 << 4);
        if (northWest && north && west) neighbourhood |= (1 << 5);
        if (southEast && south && east) neighbourhood |= (1 << 6);
        if (southWest && south && west) neighbourhood |= (1 << 7);

        if (BlobTileMap.TryGetValue(neighbourhood, out Vector2I coords))
        {
            return coords;
        }

        // Masks absent from the table fall back to (2,1), the same cell the table gives for all
        // four cardinals solid with no diagonals.
        return new Vector2I(2, 1);
    }

    private static void InitializeBlobTileMap()
    {
        // Because the table is static, a second instance skips refilling it.
        if (_blobMapInitialized) return;

        // Row 0
        BlobTileMap[0b00000100] = new Vector2I(0, 0);
        BlobTileMap[0b00000110] = new Vector2I(1, 0);
        BlobTileMap[0b00001110] = new Vector2I(2, 0);
        BlobTileMap[0b00001100] = new Vector2I(3, 0);
        BlobTileMap[0b00101111] = new Vector2I(4, 0);
        BlobTileMap[0b01001110] = new Vector2I(5, 0);
        BlobTileMap[0b10001110] = new Vector2I(6, 0);
        BlobTileMap[0b00011111] = new Vector2I(7, 0);
        BlobTileMap[0b01000110] = new Vector2I(8, 0);
        BlobTileMap[0b11001111] = new Vector2I(9, 0);
        BlobTileMap[0b11001110] = new Vector2I(10, 0);
        BlobTileMap[0b10001100] = new Vector2I(11, 0);

        // Row 1
        BlobTileMap[0b00000101] = new Vector2I(0, 1);
        BlobTileMap[0b00000111] = new Vector2I(1, 1);
        BlobTileMap[0b00001111] = new Vector2I(2, 1);
        BlobTileMap[0b00001101] = new Vector2I(3, 1);
        BlobTileMap[0b01000111] = new Vector2I(4, 1);
        BlobTileMap[0b11011111] = new Vector2I(5, 1);
        BlobTileMap[0b11101111] = new Vector2I(6, 1);
        BlobTileMap[0b10001101] = new Vector2I(7, 1);
        BlobTileMap[0b01010111] = new Vector2I(8, 1);
        BlobTileMap[0b00010111] = new Vector2I(9, 1);
        BlobTileMap[0b10101101] = new Vector2I(10, 1);
        BlobTileMap[0b10111111] = new Vector2I(11, 1);

        // Row 2
        BlobTileMap[0b00000001] = new Vector2I(0, 2);
        BlobTileMap[0b00000011] = new Vector2I(1, 2);
        BlobTileMap[0b00001011] = new Vector2I(2, 2);
        BlobTileMap[0b00001001] = new Vector2I(3, 2);
        BlobTileMap[0b00010011] = new Vector2I(4, 2);
        BlobTileMap[0b00111011] = new Vector2I(5, 2);
        BlobTileMap[0b10101111] = new Vector2I(6, 2);
        BlobTileMap[0b00101001] = new Vector2I(7, 2);
        BlobTileMap[0b01011111] = new Vector2I(8, 2);
        // Every neighbour solid, a tile fully enclosed by stone.
        BlobTileMap[0b11111111] = new Vector2I(9, 2);
        BlobTileMap[0b01001111] = new Vector2I(10, 2);
        BlobTileMap[0b10001111] = new Vector2I(11, 2);

        // Row 3
        BlobTileMap[0b00000000] = new Vector2I(0, 3);
        BlobTileMap[0b00000010] = new Vector2I(1, 3);
        BlobTileMap[0b00001010] = new Vector2I(2, 3);
        BlobTileMap[0b00001000] = new Vector2I(3, 3);
        BlobTileMap[0b10011111] = new Vector2I(4, 3);
        BlobTileMap[0b01101111] = new Vector2I(5, 3);
        BlobTileMap[0b00111111] = new Vector2I(6, 3);
        BlobTileMap[0b01111111] = new Vector2I(7, 3);

        // Count logs the number of distinct masks.
        _blobMapInitialized = true;
        GD.Print($"[TerrainImager] Blob tile map initialized with {BlobTileMap.Count} entries");
    }
}
