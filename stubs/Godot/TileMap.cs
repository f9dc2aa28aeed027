// Stand-in for the Godot engine's C# API (GodotSharp 4.4.1): tile map layers with real stored
// cells, and tile sets whose sources and tiles are real dictionaries. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class TileMapLayer : Node2D
{
    private readonly Dictionary<Vector2I, (int SourceId, Vector2I AtlasCoords)> _cells = new();

    public TileSet TileSet { get; set; }
    public bool CollisionEnabled { get; set; } = true;

    /// <summary>Stores the cell; source -1 erases it.</summary>
    public void SetCell(Vector2I coords, int sourceId = -1, Vector2I? atlasCoords = null, int alternativeTile = 0)
    {
        if (sourceId == -1)
            _cells.Remove(coords);
        else
            _cells[coords] = (sourceId, atlasCoords ?? new Vector2I(-1, -1));
    }

    public Collections.Array<Vector2I> GetUsedCells() => new(_cells.Keys);

    /// <summary>Godot picks each cell's tile from the terrain's peering bits; here the cells are simply set.</summary>
    public void SetCellsTerrainConnect(Collections.Array<Vector2I> cells, int terrainSet, int terrain, bool ignoreEmptyTerrains = true)
    {
        foreach (var cell in cells)
            _cells[cell] = (terrainSet, Vector2I.Zero);
    }
}

public partial class TileSet : Resource
{
    private readonly SortedDictionary<int, TileSetSource> _sources = new();

    public Vector2I TileSize { get; set; } = new(16, 16);

    public int AddSource(TileSetSource source, int atlasSourceIdOverride = -1)
    {
        int id = atlasSourceIdOverride >= 0 ? atlasSourceIdOverride : _sources.Count == 0 ? 0 : _sources.Keys.Max() + 1;
        _sources[id] = source;
        return id;
    }

    public bool HasSource(int sourceId) => _sources.ContainsKey(sourceId);
    public TileSetSource GetSource(int sourceId) => _sources.GetValueOrDefault(sourceId);
    public int GetSourceCount() => _sources.Count;

    /// <summary>Physics layers are made in Godot's editor; a tile set built in code has none.</summary>
    public int GetPhysicsLayersCount() => 0;
}

public partial class TileSetSource : Resource { }

public partial class TileSetAtlasSource : TileSetSource
{
    private readonly Dictionary<Vector2I, TileData> _tiles = new();

    public Texture2D Texture { get; set; }
    public Vector2I TextureRegionSize { get; set; } = new(16, 16);

    public bool HasTile(Vector2I atlasCoords) => _tiles.ContainsKey(atlasCoords);
    public void CreateTile(Vector2I atlasCoords, Vector2I? size = null) => _tiles[atlasCoords] = new TileData();
    public TileData GetTileData(Vector2I atlasCoords, int alternativeTile) => _tiles.GetValueOrDefault(atlasCoords);
}

public partial class TileData : GodotObject
{
    public int GetCollisionPolygonsCount(int layerId) => 0;
}
