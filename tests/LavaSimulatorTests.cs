using System.Linq;
using Godot;
using Xunit;

namespace MiningGame.Tests;

public class LavaSimulatorTests
{
    /// <summary>A 12x10 tile array: open above, walls at x=0 and x=11, a floor at y=9; type 3 counts as open.</summary>
    private static byte[,] Basin()
    {
        var tiles = new byte[12, 10];
        for (int y = 0; y < 10; y++)
        {
            tiles[0, y] = 1;
            tiles[11, y] = 1;
        }
        for (int x = 0; x < 12; x++)
            tiles[x, 9] = 1;
        tiles[5, 4] = 3;
        return tiles;
    }

    [Fact]
    public void PouredLavaFallsSpreadsAndSettlesInTheBasin()
    {
        var lava = new LavaSimulator(Basin(), 12, 10, 0);
        lava.AddLiquid(5, 0, 1f);
        lava.AddLiquid(6, 0, 1f);
        lava.AddLiquid(0, 0, 1f);   // solid wall: ignored
        Assert.True(lava.IsActive);

        for (int tick = 0; tick < 2000 && lava.IsActive; tick++)
            lava.Simulate();

        Assert.False(lava.IsActive);
        var cells = lava.GetVisibleLavaPositions(-100, -100, 100, 100);
        Assert.All(cells, c => Assert.Equal(8, c.Y));                        // all of it on the floor row
        Assert.True(cells.Count >= 8, $"spread over {cells.Count} cells");
        Assert.Equal(2f, cells.Sum(c => lava.GetLiquid(c.X, c.Y)), 2);       // nothing lost or made
        Assert.True(lava.IsSurface(3, 8));
        Assert.False(lava.IsSurface(3, 7));
        Assert.Empty(lava.GetVisibleLavaPositions(1, 0, 10, 7));

        lava.RemoveLiquid(3, 8);
        Assert.Equal(0f, lava.GetLiquid(3, 8));
        Assert.DoesNotContain(new Vector2I(3, 8), lava.GetVisibleLavaPositions(-100, -100, 100, 100));
    }
}
