using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MiningGame.Example;
using StbImageSharp;
using Xunit;

namespace MiningGame.Tests;

public class TerrainImagerTests
{
    [Fact]
    public void SceneWritesTileableTerrainPngOfSolidCells()
    {
        string output = Path.Combine(Path.GetTempPath(), $"imager-{Guid.NewGuid():N}.png");
        var imager = Host.ImagerScene();
        imager.OutputPath = output;

        string printed = Printed.By(() => Host.Play(imager));

        Assert.Contains($"[TerrainImager] SUCCESS! Saved to: {output}", printed);
        var png = ImageResult.FromMemory(File.ReadAllBytes(output), ColorComponents.RedGreenBlueAlpha);
        File.Delete(output);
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
