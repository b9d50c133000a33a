using System;
using System.Threading.Tasks;

namespace DriveSpacer.Models;

/// <summary>One optimization action offered in the Optimize tab.</summary>
public sealed class OptimizeTool
{
    public required string Title { get; init; }
    public required string Description { get; init; }
    public required string ButtonText { get; init; }
    /// <summary>
    /// The action is async so a long tool can run without blocking the UI thread.
    /// </summary>
    public required Func<Task> Run { get; init; }
    /// <summary>Short text shown in the button corner.</summary>
    public string Badge { get; init; } = "";
}
