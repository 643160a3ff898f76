namespace BriroNor.UI;

/// <summary>The names and texts of one tool of the product.</summary>
public sealed class ToolInfo
{
    /// <summary>Short, stable id; names the tool's demo counter file.</summary>
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required string Description { get; init; }

    /// <summary>What the demo allows, in a sentence or two.</summary>
    public required string DemoDescription { get; init; }

    public required string DemoShort { get; init; }
}
