namespace Autodesk.AutoCAD.Mcp.Common.Util;

/// <summary>
/// Configuration settings for JSON compression features
/// </summary>
public class JsonCompressionSettings
{
    /// <summary>
    /// Gets or sets whether array compression is enabled (default: true)
    /// </summary>
    public bool EnableArrayCompression { get; set; } = true;

    /// <summary>
    /// Gets or sets whether object deduplication is enabled (default: false)
    /// </summary>
    public bool EnableObjectDeduplication { get; set; } = false;

    /// <summary>
    /// Gets or sets whether string deduplication is enabled (default: false)
    /// </summary>
    public bool EnableStringDeduplication { get; set; } = false;

    /// <summary>
    /// Gets or sets the maximum number of properties an object can have to be eligible for deduplication (default: 4)
    /// </summary>
    public int MaxPropertyCountForObjectDeduplication { get; set; } = 4;

    /// <summary>
    /// Gets or sets the minimum number of occurrences for an object to be deduplicated (default: 2)
    /// </summary>
    public int MinOccurrenceForObjectDeduplication { get; set; } = 2;

    /// <summary>
    /// Gets or sets the minimum array size for compression (default: 3)
    /// </summary>
    public int ArrayCompressionMinSize { get; set; } = 3;

    /// <summary>
    /// Gets or sets the maximum sparsity for a sparse array (default: 0.5, meaning max 50% missing values)
    /// </summary>
    public double ArrayCompressionMaxSparsity { get; set; } = 0.5;

    /// <summary>
    /// Gets or sets the minimum similarity threshold for structurally similar arrays (default: 0.7, meaning 70% key matches)
    /// </summary>
    public double ArrayCompressionMinSimilarity { get; set; } = 0.7;

    /// <summary>
    /// Indicates whether any compression feature is enabled
    /// </summary>
    public bool Enabled => EnableObjectDeduplication || EnableArrayCompression || EnableStringDeduplication;
}
