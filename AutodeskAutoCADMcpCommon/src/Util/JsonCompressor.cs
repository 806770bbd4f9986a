using System.Collections;
using System.Text.Json;

namespace Autodesk.AutoCAD.Mcp.Common.Util;

/// <summary>
/// Static class for applying JSON compression to any object structure.
/// Can be used in any MCP tool call by passing JsonCompressionSettings.
/// </summary>
public static class JsonCompressor
{
  /// <summary>
  /// Applies compression to a JSON object.
  /// </summary>
  /// <param name="jsonData">The object to compress. Can be Dictionary (object), IList (array), or primitive type.</param>
  /// <param name="settings">Compression settings.</param>
  /// <param name="originalTokens">Original token count (optional, will be calculated if not provided).</param>
  /// <returns>Compression result with step information.</returns>
  public static CompressionResult Compress(
    object jsonData,
    JsonCompressionSettings settings,
    int originalTokens = -1)
  {
    // Each step reuses the token count of the previous step's output, so TokensSaved reports the
    // savings of that step alone and not a running total.
    var steps = new List<CompressionStepInfo>();
    var hasObjectDeduplication = false;
    var hasArrayCompression = false;
    var hasStringDeduplication = false;

    // Only a negative value triggers counting; passing 0 is taken as a real count of zero.
    if (originalTokens < 0)
    {
      var jsonString = JsonSerializer.Serialize(jsonData);
      originalTokens = TokenizerUtil.CountTokens(jsonString);
    }

    object compressed = jsonData;

    // Apply object deduplication (before arrays so arrays can reference dictionary)
    if (settings.EnableObjectDeduplication)
    {
      var result = ApplyObjectDeduplication(compressed, settings);

      // The compressors return the same instance when they have nothing to do, so a reference
      // comparison is enough to detect "not applied".
      if (result != compressed)
      {
        var tokensAfter = TokenizerUtil.CountTokens(
          JsonSerializer.Serialize(result));
        var saved = originalTokens - tokensAfter;

        hasObjectDeduplication = true;
        compressed = result;
        steps.Add(new CompressionStepInfo
        {
          Name = "object_deduplication",
          TokensAfter = tokensAfter,
          TokensSaved = saved,
          Applied = true
        });
        // From here on the baseline is the output of this step, so the next step's savings are
        // counted against it.
        originalTokens = tokensAfter;
      }
    }

    // Apply string deduplication (after object deduplication, before arrays)
    if (settings.EnableStringDeduplication)
    {
      var result = ApplyStringDeduplication(compressed, settings);

      if (result != compressed)
      {
        var tokensAfter = TokenizerUtil.CountTokens(
          JsonSerializer.Serialize(result));
        var saved = originalTokens - tokensAfter;

        hasStringDeduplication = true;
        compressed = result;
        steps.Add(new CompressionStepInfo
        {
          Name = "string_deduplication",
          TokensAfter = tokensAfter,
          TokensSaved = saved,
          Applied = true
        });
        // String deduplication skips "$/N" references, so it depends on object deduplication
        // having run first in this sequence.
        originalTokens = tokensAfter;
      }
    }

    // Apply array compression
    if (settings.EnableArrayCompression)
    {
      // This step runs last, so rows and headers can hold "$/N" and "#/N" references produced by
      // the earlier steps.
      var result = CompressArrays(compressed, settings);
      var resultJson = JsonSerializer.Serialize(result);

      if (resultJson != JsonSerializer.Serialize(compressed))
      {
        var tokensAfter = TokenizerUtil.CountTokens(resultJson);
        var saved = originalTokens - tokensAfter;

        hasArrayCompression = true;
        compressed = result;
        steps.Add(new CompressionStepInfo
        {
          Name = "array_compression",
          TokensAfter = tokensAfter,
          TokensSaved = saved,
          Applied = true
        });
      }
    }

    // Add decoding hints if the reserved dictionaries exist
    if ((hasObjectDeduplication || hasArrayCompression || hasStringDeduplication) &&
        compressed is Dictionary<string, object> dict)
    {
      // Hints can only be attached when the root is a dictionary; for a root array or primitive
      // the result carries no hints.
      var decodeParts = new List<string>();

      if (hasObjectDeduplication || hasStringDeduplication)
      {
        var dictParts = new List<string>();
        if (hasObjectDeduplication) dictParts.Add("$/N→__object_dictionary[N]");
        if (hasStringDeduplication) dictParts.Add("#/N→__string_dictionary[N]");
        decodeParts.Add($"Dictionaries: {string.Join(", ", dictParts)}");
      }

      if (hasArrayCompression)
      {
        decodeParts.Add("Tabular: {__headers,__rows}=compressed arrays");
      }

      // The keys named here are also skipped by the deduplication walkers, so a second pass over
      // the same data does not count or replace inside them.
      dict["__decode_hints"] = decodeParts;
    }

    return new CompressionResult
    {
      Data = compressed ?? jsonData,
      Steps = steps
    };
  }

  /// <summary>
  /// Checks if a string is an object reference (matches $/\d+ pattern).
  /// </summary>
  private static bool IsObjectReference(string s)
  {
    // At least one digit is required after "$/", so "$/" alone is treated as an ordinary string.
    if (s.Length < 3 || s[0] != '$' || s[1] != '/')
      return false;

    for (int i = 2; i < s.Length; i++)
    {
      if (!char.IsDigit(s[i]))
        return false;
    }

    return true;
  }

  #region Object Deduplication

  /// <summary>
  /// Applies object deduplication: finds duplicate objects and replaces them with references.
  /// Creates "__object_dictionary" key with unique objects array.
  /// </summary>
  private static object ApplyObjectDeduplication(
    object jsonData,
    JsonCompressionSettings settings)
  {
    // Only a root dictionary gets deduplicated, because "__object_dictionary" has to be stored on
    // it.
    if (jsonData is not Dictionary<string, object> dict)
      return jsonData;

    // Count all objects in the data structure
    var objectCounts = CountObjects(dict, settings);

    // Get unique objects that appear multiple times
    var uniqueObjects = objectCounts
      .Where(x => x.Value >= settings.MinOccurrenceForObjectDeduplication)
      .Select(x => x.Key)
      .ToList();

    // If MinOccurrenceForObjectDeduplication is 1 or less, every eligible object is put in the
    // dictionary, including ones that occur once.
    if (uniqueObjects.Count == 0)
      return jsonData; // No deduplication needed

    // Create mapping: object -> index
    var objectToIndex = uniqueObjects
      .Select((json, index) => new { json, index })
      .ToDictionary(x => x.json, x => x.index);

    // Store unique objects themselves (deserialize from JSON strings)
    var uniqueObjectsArray = uniqueObjects
      .Select(json => JsonSerializer.Deserialize<Dictionary<string, object>>(json))
      .ToArray();

    // Replace objects in original structure with references
    var result = new Dictionary<string, object>(dict);
    // The copy of the root is shallow: nested dictionaries and lists are still shared with the
    // input and get replaced in place.
    ReplaceObjectsWithIndices(result, objectToIndex, settings);

    // Add dictionary at root level
    result["__object_dictionary"] = uniqueObjectsArray;

    return result;
  }

  /// <summary>
  /// Checks if an object is a "simple property-only object".
  /// Criteria: all values are primitive, has at least 1 property, no more than MaxPropertyCount.
  /// </summary>
  private static bool IsDeduplicatableObject(
    object obj,
    JsonCompressionSettings settings)
  {
    if (obj is not Dictionary<string, object> dict)
      return false;

    // Criteria: has properties (at least 1)
    if (dict.Count < 1 || dict.Count > settings.MaxPropertyCountForObjectDeduplication)
      return false;

    // Criteria: all values are primitive
    return dict.Values.All(v =>
      v == null ||
      v is string ||
      v is bool ||
      v is int ||
      v is long ||
      v is double ||
      v is float ||
      v is decimal ||
      v is byte ||
      v is short ||
      v is uint ||
      v is ulong ||
      v is ushort ||
      v is sbyte
    );
  }

  /// <summary>
  /// Counts how many times each object appears in the data structure.
  /// </summary>
  private static Dictionary<string, int> CountObjects(
    Dictionary<string, object> data,
    JsonCompressionSettings settings)
  {
    var objectCounts = new Dictionary<string, int>();

    void CountObjectsInValue(object obj)
    {
      if (IsDeduplicatableObject(obj, settings))
      {
        // Serialize to JSON string for comparison
        var json = JsonSerializer.Serialize(obj);
        // Two objects count as the same only when their serialized JSON matches exactly, so the
        // same properties in a different insertion order are counted separately.
        objectCounts[json] = objectCounts.GetValueOrDefault(json, 0) + 1;
        // A matching object is counted as a whole, and the walk does not go into it; it can only
        // hold primitives anyway.
        return;
      }

      // Recursively count in nested structures
      switch (obj)
      {
        case Dictionary<string, object> d:
          foreach (var kvp in d)
          {
            // Skip dictionaries and headers
            if (kvp.Key != "__object_dictionary" &&
                kvp.Key != "__string_dictionary" &&
                kvp.Key != "__headers" &&
                kvp.Key != "__rows" &&
                kvp.Key != "__decode_hints")
            {
              CountObjectsInValue(kvp.Value);
            }
          }
          break;

        case object[] arr:
          foreach (var item in arr)
          {
            if (item != null)
              CountObjectsInValue(item);
          }
          break;

        // Strings do not implement IList, so the string guard matters only when an object also
        // matches IList in some other way.
        case IList list when obj is not string:
          foreach (var item in list)
          {
            if (item != null)
              CountObjectsInValue(item);
          }
          break;
      }
    }

    CountObjectsInValue(data);
    return objectCounts;
  }

  /// <summary>
  /// Replaces objects in the data structure with references (strings "$/N").
  /// </summary>
  private static void ReplaceObjectsWithIndices(
    Dictionary<string, object> data,
    Dictionary<string, int> objectToIndex,
    JsonCompressionSettings settings)
  {
    void ReplaceInValue(object? obj, Action<object>? replaceCallback)
    {
      // Check if this is a deduplicatable object
      if (IsDeduplicatableObject(obj!, settings))
      {
        var json = JsonSerializer.Serialize(obj);
        if (objectToIndex.ContainsKey(json))
        {
          // The root is called with a null callback, so a root that matches itself is never
          // replaced.
          if (replaceCallback != null)
          {
            replaceCallback($"$/{objectToIndex[json]}");
          }
          return;
        }
      }

      // Recursively process nested structures
      switch (obj)
      {
        case Dictionary<string, object> d:
          // Replacements are buffered because assigning to d while enumerating d.Keys would throw.
          var keysToUpdate = new List<(string key, object replacement)>();

          foreach (var key in d.Keys)
          {
            if (key != "__object_dictionary" && key != "__string_dictionary" && key != "__headers" && key != "__rows" && key != "__decode_hints")
            {
              ReplaceInValue(d[key], replacement => keysToUpdate.Add((key, replacement)));
            }
          }

          foreach (var (key, replacement) in keysToUpdate)
          {
            d[key] = replacement;
          }
          break;

        case object[] arr:
          if (arr.GetType() != typeof(object[]) && replaceCallback != null)
          {
            arr = arr.Cast<object>().ToArray();
            replaceCallback(arr);
          }
          for (int i = 0; i < arr.Length; i++)
          {
            if (arr[i] != null)
            {
              int index = i; // Capture for lambda
              // Array elements can be assigned during iteration because the loop goes by index,
              // not by enumerator.
              ReplaceInValue(arr[index], replacement => arr[index] = replacement);
            }
          }
          break;

        case IList list when obj is not string:
          if (list is not List<object> && replaceCallback != null)
          {
            list = list.Cast<object>().ToList();
            replaceCallback(list);
          }
          for (int i = 0; i < list.Count; i++)
          {
            if (list[i] != null)
            {
              int index = i; // Capture for lambda
              ReplaceInValue(list[index], replacement => list[index] = replacement);
            }
          }
          break;
      }
    }

    ReplaceInValue(data, null);
  }

  #endregion

  #region String Deduplication

  /// <summary>
  /// Applies string deduplication: finds duplicate strings and replaces them with references.
  /// Creates "__string_dictionary" key with unique strings array.
  /// </summary>
  private static object ApplyStringDeduplication(
    object jsonData,
    JsonCompressionSettings settings)
  {
    if (jsonData is not Dictionary<string, object> dict)
      return jsonData;

    // Count all strings in the data structure
    var stringCounts = CountStrings(dict);

    // Get unique strings that appear multiple times (and are worth deduplicating)
    var uniqueStrings = stringCounts
      .Where(x => x.Value > 1 && x.Key.Length > x.Value.ToString().Length + 1)
      .Select(x => x.Key)
      .ToList();

    if (uniqueStrings.Count == 0)
      return jsonData; // No deduplication needed

    // Create mapping: string -> index
    var stringToIndex = uniqueStrings
      .Select((str, index) => new { str, index })
      .ToDictionary(x => x.str, x => x.index);

    // Replace strings in original structure with references
    var result = new Dictionary<string, object>(dict);
    ReplaceStringsWithIndices(result, stringToIndex);

    // Add dictionary at root level (as JSON array to preserve types)
    result["__string_dictionary"] = uniqueStrings;

    return result;
  }

  /// <summary>
  /// Counts how many times each string appears in the data structure.
  /// </summary>
  private static Dictionary<string, int> CountStrings(Dictionary<string, object> data)
  {
    var stringCounts = new Dictionary<string, int>();

    void CountStringsInObject(object obj)
    {
      switch (obj)
      {
        case string str:
          // Skip object references (already deduplicated)
          if (IsObjectReference(str))
            return;
          // Keys are never counted, only values; this includes strings nested under the "__*" keys
          // of a prior compression.
          stringCounts[str] = stringCounts.GetValueOrDefault(str, 0) + 1;
          break;

        case Dictionary<string, object> d:
          foreach (var value in d.Values)
          {
            CountStringsInObject(value);
          }
          break;

        case IDictionary d:
          foreach (var value in d.Values)
          {
            CountStringsInObject(value!);
          }
          break;

        case IEnumerable e when obj is not string:
          foreach (var item in e)
          {
            CountStringsInObject(item);
          }
          break;
      }
    }

    CountStringsInObject(data);
    return stringCounts;
  }

  /// <summary>
  /// Replaces strings in the data structure with references ("#/N").
  /// </summary>
  private static void ReplaceStringsWithIndices(
    Dictionary<string, object> data,
    Dictionary<string, int> stringToIndex)
  {
    void ReplaceInObject(object obj)
    {
      switch (obj)
      {
        case Dictionary<string, object> d:
          // First pass: collect updates to avoid modifying collection while enumerating
          var keysToUpdate = new List<string>();

          foreach (var key in d.Keys)
          {
            // Only these two reserved keys are skipped here, so strings in "__headers", "__rows"
            // and "__decode_hints" can still be replaced.
            if (key == "__string_dictionary" || key == "__object_dictionary")
              continue;

            var value = d[key];

            // Check if this value itself is a string that needs replacement
            if (value is string str &&
                !IsObjectReference(str) &&
                stringToIndex.ContainsKey(str))
            {
              keysToUpdate.Add(key);
            }
            else
            {
              // Recursively process nested objects
              ReplaceInObject(value);
            }
          }

          // Second pass: update strings
          foreach (var key in keysToUpdate)
          {
            var str = (string)d[key];
            d[key] = $"#/{stringToIndex[str]}";
          }
          break;

        case object[] arr:
          for (int i = 0; i < arr.Length; i++)
          {
            var item = arr[i];

            if (item is string str &&
                !IsObjectReference(str) &&
                stringToIndex.ContainsKey(str))
            {
              arr[i] = $"#/{stringToIndex[str]}";
            }
            else if (item != null)
            {
              ReplaceInObject(item);
            }
          }
          break;

        case IList list when obj is not string:
          for (int i = 0; i < list.Count; i++)
          {
            var item = list[i];

            if (item is string str &&
                !IsObjectReference(str) &&
                stringToIndex.ContainsKey(str))
            {
              list[i] = $"#/{stringToIndex[str]}";
            }
            else if (item != null)
            {
              ReplaceInObject(item);
            }
          }
          break;

        // Other enumerables are walked only for nested containers, since their own string items
        // cannot be reassigned.
        case IEnumerable e when obj is not string:
          foreach (var item in e)
          {
            ReplaceInObject(item);
          }
          break;
      }
    }

    ReplaceInObject(data);
  }

  #endregion

  #region Array Compression (Similar Objects Optimization)

  /// <summary>
  /// Applies array compression: converts arrays of similar objects to column-based format.
  /// </summary>
  private static object CompressArrays(
    object data,
    JsonCompressionSettings settings)
  {
    return data switch
    {
      Dictionary<string, object> dict => CompressPlainObjectDict(dict, settings),
      object[] array => CompressPlainObjectArray(array, settings),
      _ => data
    };
  }

  /// <summary>
  /// Compresses array of plain objects.
  /// </summary>
  private static object CompressPlainObjectArray(object[] array, JsonCompressionSettings settings)
  {
    // Skip small arrays
    if (array.Length < settings.ArrayCompressionMinSize || array.Length == 0)
    {
      // This sends the elements to the recursive compressor, so nested arrays inside them can
      // still be turned into tables.
      return array.Select(item => CompressArrays(item, settings)).ToArray();
    }
    
    // Check if first element is a dictionary
    if (array[0] is not Dictionary<string, object>)
    {
      return array.Select(item => CompressArrays(item, settings)).ToArray();
    }
    
    // Check if all elements are dictionaries
    if (!array.All(item => item is Dictionary<string, object>))
    {
      return array.Select(item => CompressArrays(item, settings)).ToArray();
    }
    
    var firstDict = (Dictionary<string, object>)array[0];
    // The keys are sorted only for the comparison; the headers keep the first element's insertion
    // order.
    var firstKeysSorted = firstDict.Keys.OrderBy(k => k).ToArray();
    
    // Quick check: if all dicts have the same set of keys, skip full analysis
    if (array.Cast<Dictionary<string, object>>().All(dict =>
        dict.Keys.OrderBy(k => k).SequenceEqual(firstKeysSorted)))
    {
      // Homogeneous - create rows directly
      var homogeneousKeys = firstDict.Keys.ToArray();
      // The rows follow the column order of the first object's keys, and every other object has
      // the same keys.
      var rows = array.Cast<Dictionary<string, object>>()
        .Select(dict => ConvertPlainDictToRow(dict, homogeneousKeys, settings))
        .ToArray();
      
      return new Dictionary<string, object>
      {
        ["__headers"] = homogeneousKeys,
        ["__rows"] = rows
      };
    }

    // Analyze field statistics
    var allKeys = array.Cast<Dictionary<string, object>>().SelectMany(d => d.Keys).Distinct().ToHashSet();
    var firstKeys = firstDict.Keys.ToHashSet();
    var firstKeysOrdered = firstDict.Keys.ToList();

    var keyFrequency = allKeys.ToDictionary(
      key => key,
      key => array.Cast<Dictionary<string, object>>().Count(d => d.ContainsKey(key)));

    // Check similarity: share of keys present in at least the required number of objects
    var minRequiredCount = (int)System.Math.Ceiling(
      array.Length * settings.ArrayCompressionMinSimilarity);

    // For example, with 10 objects and a similarity of 0.8, a key must appear in at least 8
    // objects, and at least 80% of all keys must meet that bar.
    if ((double)keyFrequency.Values.Count(count => count >= minRequiredCount) / allKeys.Count < settings.ArrayCompressionMinSimilarity)
    {
      return array.Select(item => CompressArrays(item, settings)).ToArray();
    }

    // Check sparsity: count null values
    var totalSlots = array.Length * allKeys.Count;
    var filledSlots = array.Cast<Dictionary<string, object>>().Sum(obj => obj.Count);
    // Missing keys count as empty slots, but keys present with a null value count as filled. For
    // example, 4 objects over 5 keys with 16 keys present give 20 slots and a sparsity of 0.2.
    var sparsity = 1.0 - (double)filledSlots / totalSlots;

    if (sparsity > settings.ArrayCompressionMaxSparsity)
    {
      return array.Select(item => CompressArrays(item, settings)).ToArray();
    }

    // Compress
    var keys = firstKeysOrdered.Concat(allKeys.Except(firstKeys).OrderBy(k => k)).ToArray();
    var compressedRows = array.Cast<Dictionary<string, object>>()
      .Select(dict => ConvertPlainDictToRow(dict, keys, settings))
      .ToArray();
    
    return new Dictionary<string, object>
    {
      ["__headers"] = keys,
      ["__rows"] = compressedRows
    };
  }
  
  /// <summary>
  /// Compresses plain dictionary recursively.
  /// </summary>
  private static object CompressPlainObjectDict(Dictionary<string, object> dict, JsonCompressionSettings settings)
  {
    var result = new Dictionary<string, object>();
    foreach (var kvp in dict)
    {
      result[kvp.Key] = CompressArrays(kvp.Value, settings);
    }
    return result;
  }
  
  /// <summary>
  /// Converts a plain object to a row with defined keys.
  /// </summary>
  private static object[] ConvertPlainDictToRow(
    Dictionary<string, object> dict,
    string[] keys,
    JsonCompressionSettings settings)
  {
    var row = new object[keys.Length];
    
    for (int i = 0; i < keys.Length; i++)
    {
      if (dict.TryGetValue(keys[i], out var value))
      {
        row[i] = CompressArrays(value, settings);
      }
      else
      {
        // A missing key becomes null, so in a row an absent key and an explicit null look the
        // same.
        row[i] = null!;
      }
    }
    
    return row;
  }

  #endregion
}
