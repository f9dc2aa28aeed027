/*
 * Captures everything written to Console.Out while an action runs, and restores the previous
 * writer even if the action throws; test parallelization is off because the console is shared.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiningGame.Tests;

/// <summary>Collects what the game prints while an action runs.</summary>
public static class Printed
{
    public static string By(Action action)
    {
        var original = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(original);
        }
        return writer.ToString();
    }
}
