using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MiningGame.Example;
using StbImageSharp;
using StbImageWriteSharp;
using Xunit;

namespace MiningGame.Tests;

public class TerrainImagerTests
{
    [Fact]
    public void SceneWritesTileableTerrainPngOfSolidCells()
    {
        string output = Path.Combine(Path.GetTempPath(), $"imager-{Guid.NewGuid():N}.png");
        // A 12x5 atlas whose cell (cx, cy) is coloured (cx * 20, cy * 50, 0).
        string atlas = Path.Combine(Path.GetTempPath(), $"atlas-{Guid.NewGuid():N}.png");
        var atlasPixels = Enumerable.Range(0, 192 * 80).SelectMany(i => new[] { (byte)(i % 192 / 16 * 20), (byte)(i / 192 / 16 * 50), (byte)0, (byte)255 }).ToArray();
        using (var stream = File.Create(atlas))
            new ImageWriter().WritePng(atlasPixels, 192, 80, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
        var imager = Host.ImagerScene();
        imager.OutputPath = output;
        imager.TerrainTexturePath = atlas;
        imager.NoiseSeed = 7;

        string printed = Printed.By(() => Host.Play(imager));

        Assert.Contains($"[TerrainImager] SUCCESS! Saved to: {output}", printed);
        var png = ImageResult.FromMemory(File.ReadAllBytes(output), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        File.Delete(output);
        File.Delete(atlas);
        Assert.Equal((2048, 2048), (png.Width, png.Height));

        // Every 16x16 cell is either drawn whole from the atlas or left transparent.
        int cols = 128, rows = 128;
        var solid = new bool[cols, rows];
        for (int cx = 0; cx < cols; cx++)
        for (int cy = 0; cy < rows; cy++)
        {
            var alphas = Enumerable.Range(0, 256).Select(i => png.Data[((cy * 16 + i / 16) * png.Width + cx * 16 + i % 16) * 4 + 3]).Distinct().ToList();
            Assert.Single(alphas);
            solid[cx, cy] = alphas[0] == 255;
        }
        int generated = int.Parse(Regex.Match(printed, @"Generated (\d+) tileable solid tiles").Groups[1].Value);
        Assert.Equal(generated, solid.Cast<bool>().Count(s => s));
        Assert.Contains($"Rendered {generated} tiles", printed);

        // A cell solid to the north, east, south and north-east only is drawn from atlas cell (9, 1).
        bool S(int x, int y) => solid[(x + cols) % cols, (y + rows) % rows];
        var cells = (from x in Enumerable.Range(0, cols) from y in Enumerable.Range(0, rows)
                     where S(x, y) && S(x, y - 1) && S(x + 1, y) && S(x, y + 1) && S(x + 1, y - 1) && !S(x - 1, y) && !S(x + 1, y + 1)
                     select (x, y)).ToList();
        Assert.NotEmpty(cells);
        int Channel((int x, int y) cell, int channel) => png.Data[(cell.y * 16 * png.Width + cell.x * 16) * 4 + channel];
        Assert.All(cells, c => Assert.Equal((180, 50), (Channel(c, 0), Channel(c, 1))));

        // The noise is sampled on circles, so the last column meets column 0 the way any two
        // neighbouring columns meet: no more cells differ across the seam than across the
        // roughest neighbouring pair inside the image.
        int Differ(int a, int b) => Enumerable.Range(0, rows).Count(y => solid[a, y] != solid[b, y]);
        int roughest = Enumerable.Range(0, cols - 1).Max(x => Differ(x, x + 1));
        Assert.InRange(Differ(cols - 1, 0), 0, roughest);
        Assert.True(Differ(0, cols / 2) > roughest, "far columns differ more than neighbours");
    }

    [Fact]
    public void MissingTexturePrintsErrorAndWritesNothing()
    {
        string output = Path.Combine(Path.GetTempPath(), $"imager-{Guid.NewGuid():N}.png");
        var imager = Host.ImagerScene();
        imager.ImageWidth = 256;
        imager.ImageHeight = 256;
        imager.OutputPath = output;
        imager.TerrainTexturePath = "res://Assets/no_such_tileset.png";

        string printed = Printed.By(() => Host.Play(imager));

        Assert.Contains("[TerrainImager] Failed to load texture: res://Assets/no_such_tileset.png", printed);
        Assert.DoesNotContain("SUCCESS", printed);
        Assert.False(File.Exists(output));
    }
}
