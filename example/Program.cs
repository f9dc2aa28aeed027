/*
 * Plays the imager scene if any argument is imager; otherwise plays the terrain scene at --layer's
 * value or 0, run by console commands until quit.
 */
using System;
using System.Linq;
using MiningGame.Example;

// dotnet run --project example -- [--layer N] | imager
if (args.Contains("imager"))
{
    Host.Play(Host.ImagerScene());
    return;
}

int layerArg = Array.IndexOf(args, "--layer");
var tree = Host.Play(Host.TerrainScene(layerArg >= 0 ? int.Parse(args[layerArg + 1]) : 0));
string line;
while ((line = Console.ReadLine()) != null && Host.Run(tree, line))
{
}
