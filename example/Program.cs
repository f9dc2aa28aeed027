using System;
using System.Linq;
using MiningGame.Example;

if (args.Contains("imager"))
{
    Host.Play(Host.ImagerScene());
    return;
}

Console.WriteLine("usage: dotnet run --project example -- imager");
