namespace Autodesk.AutoCAD.Mcp.Common.Util;

/// <summary>
/// Result of compression operation with step information
/// </summary>
public class CompressionResult
{
    /// <summary>
    /// Gets or sets the step-by-step information about the compression pipeline
    /// </summary>
    public List<CompressionStepInfo> Steps { get; set; } = [];

    /// <summary>
    /// Gets or sets the compressed data
    /// </summary>
    public object? Data { get; set; }
}

/// <summary>
/// Information about a single compression step
/// </summary>
public class CompressionStepInfo
{
    /// <summary>
    /// Gets or sets the name of the compression step
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the number of estimated tokens after this step
    /// </summary>
    public int TokensAfter { get; set; }

    /// <summary>
    /// Gets or sets the number of tokens saved by this step
    /// </summary>
    public int TokensSaved { get; set; }

    /// <summary>
    /// Gets or sets whether the step was applied
    /// </summary>
    public bool Applied { get; set; }
}
