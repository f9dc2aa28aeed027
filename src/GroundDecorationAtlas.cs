using Godot;

namespace MiningGame;

/// <summary>
/// Definition for a 2x2 ground decoration.
/// </summary>
public struct GroundDeco2x2Def
{
    public string Name;
    public Vector2I TopLeft;
    public Vector2I TopRight;
    public Vector2I BottomLeft;
    public Vector2I BottomRight;

    /// <summary>
    /// Each corner is the atlas cell for one quarter of the 2x2 decoration.
    /// </summary>
    public GroundDeco2x2Def(string name, Vector2I tl, Vector2I tr, Vector2I bl, Vector2I br)
    {
        Name = name;
        TopLeft = tl;
        TopRight = tr;
        BottomLeft = bl;
        BottomRight = br;
    }
}

/// <summary>
/// Definition for hanging decorations (vertical hanging vines/columns).
/// </summary>
public struct HangingDecoDef
{
    /// <summary>
    /// Column selects the atlas column the hanging piece is taken from. Is3Part chooses between a
    /// three-part piece and a shorter one.
    /// </summary>
    public int Column;
    public bool Is3Part;

    public HangingDecoDef(int column, bool is3Part)
    {
        Column = column;
        Is3Part = is3Part;
    }
}

/// <summary>
/// Definition for mushroom decoration (simple or combined from cap + stalk).
/// </summary>
public struct MushroomDecoDef
{
    public string Name;
    public Vector2I AtlasPos;
    public Vector2I Size;
    /// <summary>
    /// Relative weight compared with the other mushroom defs, with 1.0 as the default.
    /// </summary>
    public float SpawnWeight;

    /// <summary>If true, this is a combined mushroom made from cap + stalk atlas sections.</summary>
    public bool IsCombined;
    /// <summary>Cap atlas position. Only used when IsCombined is true.</summary>
    public Vector2I CapAtlasPos;
    /// <summary>
    /// Cap and stalk sizes use the same units as Size, and both are zero for a simple mushroom.
    /// </summary>
    public Vector2I CapSize;
    /// <summary>Stalk atlas position. Only used when IsCombined is true.</summary>
    public Vector2I StalkAtlasPos;
    public Vector2I StalkSize;
    /// <summary>X offset for the stalk within the combined mushroom (so it appears under the cap).</summary>
    public int StalkOffsetX;

    /// <summary>Create a simple mushroom definition.</summary>
    public MushroomDecoDef(string name, Vector2I atlasPos, Vector2I size, float weight = 1.0f)
    {
        Name = name;
        AtlasPos = atlasPos;
        Size = size;
        SpawnWeight = weight;
        IsCombined = false;
        CapAtlasPos = Vector2I.Zero;
        CapSize = Vector2I.Zero;
        StalkAtlasPos = Vector2I.Zero;
        StalkSize = Vector2I.Zero;
        StalkOffsetX = 0;
    }

    /// <summary>Create a combined mushroom definition (cap + stalk).</summary>
    public static MushroomDecoDef Combined(string name, Vector2I capPos, Vector2I capSize,
        Vector2I stalkPos, Vector2I stalkSize, int stalkOffsetX, float weight = 1.0f)
    {
        // Size is the cap width by the cap height plus the stalk height. For example, a cap of (2,
        // 1) with a stalk of (1, 2) gives (2, 3). The stalk width does not widen the total, so
        // StalkOffsetX plus the stalk width should stay within the cap width.
        return new MushroomDecoDef
        {
            Name = name,
            AtlasPos = Vector2I.Zero, // Not used for combined
            Size = new Vector2I(capSize.X, capSize.Y + stalkSize.Y),
            SpawnWeight = weight,
            IsCombined = true,
            CapAtlasPos = capPos,
            CapSize = capSize,
            StalkAtlasPos = stalkPos,
            StalkSize = stalkSize,
            StalkOffsetX = stalkOffsetX,
        };
    }
}

/// <summary>
/// Definition for crystal decoration.
/// Crystal images can be irregular sizes, stored with pixel dimensions.
/// FootprintW/H define how many 16x16 cells the crystal occupies for placement logic.
/// </summary>
public struct CrystalDecoDef
{
    public string Name;
    /// <summary>Pixel X offset in the atlas (not grid-aligned).</summary>
    public int PixelX;
    /// <summary>Pixel Y offset in the atlas (not grid-aligned).</summary>
    public int PixelY;
    /// <summary>Actual width in pixels when copying crystal graphics.</summary>
    public int PixelW;
    /// <summary>Actual height in pixels when copying crystal graphics.</summary>
    public int PixelH;
    /// <summary>Cell footprint width for placement (pixel width rounded up to 16px cells).</summary>
    public int FootprintW;
    /// <summary>Cell footprint height for placement (pixel height rounded up to 16px cells).</summary>
    public int FootprintH;
    public float SpawnWeight;

    /// <summary>Create with pixel dimensions; the cell footprint is derived from them.</summary>
    public CrystalDecoDef(string name, int px, int py, int pw, int ph, float weight = 1.0f)
    {
        Name = name;
        PixelX = px;
        PixelY = py;
        PixelW = pw;
        PixelH = ph;
        // Rounds up to whole 16-pixel cells. For example, pw = 20 gives (20 + 15) / 16 = 2, and pw
        // = 16 gives 1. A zero dimension gives a footprint of 0.
        FootprintW = (pw + 15) / 16;
        FootprintH = (ph + 15) / 16;
        SpawnWeight = weight;
    }
}
