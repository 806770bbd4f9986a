/*
 * Wraps a JSON result string and shapes it through chained calls before it is returned as an MCP
 * response. The first call of any kind parses the string once into plain dictionaries, arrays and
 * primitives. Later calls edit that shared tree in place or wrap it. Compress records
 * CompressionStats, which AddDebugLoggingInfo reads, so Compress must run first for compression
 * details to appear. Result serializes whatever the tree holds at that moment. Token counts are
 * always taken from the original string and cached.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Autodesk.AutoCAD.Mcp.Common.Util
{
    /// <summary>
    /// Formats results for MCP responses with optional JSON compression.
    /// Handles serialization, metadata injection, and compression workflow.
    /// </summary>
    public class ResultFormatter
    {
        /// <summary>
        /// Kept unchanged so that token counting always measures the input as received, not the
        /// edited tree.
        /// </summary>
        private readonly string _originalJson;
        /// <summary>
        /// After parsing this holds a Dictionary&lt;string, object&gt;, an object[], a primitive or
        /// null; if parsing fails it holds the raw string, and after AddDebugLoggingInfo it may
        /// hold an anonymous wrapper.
        /// </summary>
        private object _processedData;
        /// <summary>
        /// A separate flag is needed because null is a valid parse result, for the JSON text
        /// "null".
        /// </summary>
        private bool _isDeserialized;
        private CompressionStats _compressionStats;
        /// <summary>
        /// Nullable so that a count is computed only once; a failed count of -1 is cached as well.
        /// </summary>
        private int? _originalTokenCount;
        private List<CompressionStepInfo> _compressionSteps;

        public ResultFormatter(string json)
        {
            _originalJson = json;
        }

        /// <summary>
        /// Adds drawing name metadata to the response result
        /// </summary>
        public ResultFormatter AddDrawingName(string drawingName)
        {
            EnsureDeserialized();
            // An object root gets the key added in place, replacing any existing drawingName
            // value.
            if (_processedData is Dictionary<string, object> resultDict)
            {
                resultDict["drawingName"] = drawingName;
            }
            else if (_processedData != null)
            {
                // Arrays, primitives and raw-string fallbacks are wrapped instead. A null root is
                // left as it is, with no drawing name added.
                _processedData = new Dictionary<string, object>
                {
                    ["drawingName"] = drawingName,
                    ["result"] = _processedData
                };
            }
            return this;
        }

        /// <summary>
        /// Adds debug logging information to the response result (execution time and compression details)
        /// </summary>
        public ResultFormatter AddDebugLoggingInfo(long? executionTimeMs = null)
        {
            EnsureDeserialized();
            var debugInfo = new Dictionary<string, object>();

            if (executionTimeMs.HasValue)
            {
                debugInfo["execution_time_ms"] = executionTimeMs.Value;
            }

            // Token count (when compression disabled)
            if (_compressionStats == null)
            {
                int tokenCount = GetOriginalTokenCount();
                // When no tokenizer is available the count is -1, and the check then leaves
                // token_count out.
                if (tokenCount > 0)
                {
                    debugInfo["token_count"] = tokenCount;
                }
            }

            // Compression stats and typed diagnostics steps
            if (_compressionStats != null)
            {
                // savings_percentage turns the fraction into a percent; for example 1000 original
                // and 750 final tokens give 0.25, reported as 25.0.
                var compressionDebug = new Dictionary<string, object>
                {
                    ["original_tokens"] = _compressionStats.OriginalTokens,
                    ["final_tokens"] = _compressionStats.CompressedTokens,
                    ["total_tokens_saved"] = _compressionStats.TokensSaved,
                    ["savings_percentage"] = Math.Round(_compressionStats.SavingsPercentage * 100, 1)
                };

                // Add entity_diagnostics step info
                if (_compressionStats.Steps != null && _compressionStats.Steps.Count > 0)
                {
                    var steps = new List<Dictionary<string, object>>();
                    foreach (var s in _compressionStats.Steps)
                    {
                        steps.Add(new Dictionary<string, object>
                        {
                            ["name"] = s.Name,
                            ["tokens_after"] = s.TokensAfter,
                            ["tokens_saved"] = s.TokensSaved,
                            ["applied"] = s.Applied
                        });
                    }
                    compressionDebug["steps"] = steps;
                }

                debugInfo["compression"] = compressionDebug;
            }

            // Add debug info to result
            if (_processedData is Dictionary<string, object> resultDict)
            {
                resultDict["__debug_info"] = debugInfo;
            }
            else
            {
                // A non-dictionary root, including null or the anonymous wrapper from an earlier
                // call, is nested under "result", so a later AddDrawingName wraps it again.
                _processedData = new
                {
                    result = _processedData,
                    __debug_info = debugInfo
                };
            }

            return this;
        }

        /// <summary>
        /// Applies compression to the result using typed compression configuration.
        /// </summary>
        public ResultFormatter Compress(JsonCompressionSettings settings)
        {
            EnsureDeserialized();
            if (_processedData != null)
            {
                // When compression is disabled _compressionStats stays null, so debug info reports
                // token_count instead of compression figures.
                if (!settings.Enabled)
                {
                    return this; // No compression, return as-is
                }

                int originalTokenCount = GetOriginalTokenCount();

                var compressionResult = JsonCompressor.Compress(_processedData, settings, originalTokenCount);
                _compressionSteps = compressionResult.Steps;

                // The final count comes from the last applied step. If steps applied at 800 and a
                // later unapplied step reached 780, the result is 800; if none applied, it is the
                // original count.
                int compressedTokenCount = compressionResult.Steps
                    .LastOrDefault(s => s.Applied)?.TokensAfter ?? originalTokenCount;
                int tokensSaved = originalTokenCount - compressedTokenCount;
                double savingsPercentage = originalTokenCount > 0 ? (double)tokensSaved / originalTokenCount : 0;

                bool success = compressionResult.Steps.Any(s => s.Applied);

                _compressionStats = new CompressionStats
                {
                    OriginalTokens = originalTokenCount,
                    CompressedTokens = compressedTokenCount,
                    CompressionApplied = success,
                    Steps = compressionResult.Steps
                };

                // The tree is replaced only when at least one step applied; otherwise it stays as
                // parsed.
                if (success)
                {
                    _processedData = compressionResult.Data;
                }
            }

            return this;
        }

        /// <summary>
        /// Serializes the final result to JSON string
        /// </summary>
        public string Result
        {
            get
            {
                EnsureDeserialized();
                // Each read serializes the current state again, so calls chained after reading
                // Result change later reads.
                return JsonSerializer.Serialize(_processedData, DefaultOptions);
            }
        }

        /// <summary>
        /// Ensures the original JSON string is deserialized into processable object
        /// </summary>
        private void EnsureDeserialized()
        {
            if (_isDeserialized) return;

            try
            {
                // Invalid JSON throws here, and so does a duplicate property name during
                // conversion, because ToDictionary rejects repeated keys. Either way the catch
                // keeps the raw text, which Result then writes as a quoted JSON string.
                var element = JsonSerializer.Deserialize<JsonElement>(_originalJson);
                _processedData = ConvertJsonElementToPlainObject(element);
                _isDeserialized = true;
            }
            catch
            {
                _processedData = _originalJson;
                _isDeserialized = true;
            }
        }

        /// <summary>
        /// Converts JsonElement to plain CLR objects (Dictionary, List, primitives)
        /// This is needed to avoid JsonElement being out-scoped after serialization
        /// </summary>
        private static object ConvertJsonElementToPlainObject(JsonElement element)
        {
            // Whole numbers that fit in Int32 become int and all other numbers become double; for
            // example 3000000000 becomes 3E+09.
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number => element.TryGetInt32(out int intVal) ? intVal :
                                        element.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null,
                JsonValueKind.Object => element.EnumerateObject()
                    .ToDictionary(
                        prop => prop.Name,
                        prop => ConvertJsonElementToPlainObject(prop.Value)
                    ),
                JsonValueKind.Array => element.EnumerateArray()
                    .Select(item => ConvertJsonElementToPlainObject(item))
                    .ToArray(),
                _ => element.GetRawText()
            };
        }

        private int GetOriginalTokenCount()
        {
            if (!_originalTokenCount.HasValue)
            {
                // Computed at most once per formatter, so the Compress and AddDebugLoggingInfo
                // paths share one count.
                _originalTokenCount = TokenizerUtil.CountTokens(_originalJson);
            }
            return _originalTokenCount.Value;
        }

        /// <summary>
        /// Relaxed escaping writes non-ASCII and HTML-sensitive characters without escaping them,
        /// and nulls are always written.
        /// </summary>
        private static readonly JsonSerializerOptions DefaultOptions = new()
        {
            WriteIndented = false,
            PropertyNamingPolicy = null, // Keep original naming
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// Statistics about JSON compression
        /// </summary>
        public class CompressionStats
        {
            public int OriginalTokens { get; set; }
            public int CompressedTokens { get; set; }
            /// <summary>
            /// Derived from the stored counts: 1000 original and 750 compressed give 250 saved and
            /// a fraction of 0.25; zero original tokens give 0.
            /// </summary>
            public int TokensSaved => OriginalTokens - CompressedTokens;
            public double SavingsPercentage => OriginalTokens > 0 ? (double)TokensSaved / OriginalTokens : 0;
            public bool CompressionApplied { get; set; }
            public List<CompressionStepInfo> Steps { get; set; }
        }
    }
}
