using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Context;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Registry;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Filtering
{
    /// <summary>
    /// Schema-aware filtering system that supports both ExpandoObject and .NET objects
    /// Supports logical operators (and/or), field mapping, and custom serialization context
    /// </summary>
    public class ObjectFilter
    {
        private readonly string _filterExpression;
        private readonly List<FilterGroup> _filterGroups;
        private readonly string _objectType;
        private readonly string _levelPath; // Add level path for proper field lookup
        private readonly Dictionary<string, PropertyMapping> _propertyMappings;
        private readonly bool _isSchemaAware;
        private ContextProvider _context;

        /// <summary>
        /// Create a basic filter without schema validation
        /// </summary>
        /// <param name="filterExpression">Filter expression to parse</param>
        /// <param name="context">Context provider for formatting services</param>
        public ObjectFilter(string filterExpression, ContextProvider context)
        {
            _filterExpression = filterExpression?.Trim();
            // An empty or null expression yields no groups, and Matches then returns true before
            // the groups are ever consulted.
            _filterGroups = ParseFilterExpression(_filterExpression);
            _objectType = null; // No schema validation
            _levelPath = null; // No level path for basic constructor
            _propertyMappings = new Dictionary<string, PropertyMapping>();
            _isSchemaAware = false; // Schema-aware filtering only available with type specification
            _context = context;
        }

        /// <summary>
        /// Create a schema-aware filter with validation by specifying the target object type
        /// </summary>
        /// <param name="filterExpression">Filter expression to parse</param>
        /// <param name="objectType">Target object type for schema validation</param>
        /// <param name="context">Context provider for formatting services</param>
        /// <param name="levelPath">Current level path for proper field lookup (e.g., "Objects[].Layer")</param>
        public ObjectFilter(string filterExpression, string objectType, ContextProvider context, string levelPath = null)
        {
            _filterExpression = filterExpression?.Trim();
            _filterGroups = ParseFilterExpression(_filterExpression);
            _objectType = objectType;
            _levelPath = levelPath; // Store the level path

            // Collect ALL filter conditions for pre-resolution
            var allConditions = _filterGroups.SelectMany(g => g.Conditions).ToList();
            // Mappings are resolved once per filter, so each Matches call only does a dictionary
            // lookup per condition instead of scanning schema fields.
            _propertyMappings = PreResolvePropertyMappings(allConditions, objectType, levelPath);
            // Schema awareness needs at least one resolved mapping; if none of the property names
            // match a schema field, every condition falls back to plain reflection.
            _isSchemaAware = !string.IsNullOrEmpty(objectType) && _propertyMappings.Count > 0;
            _context = context;
        }

        /// <summary>
        /// Check if an object matches the filter criteria
        /// </summary>
        /// <param name="obj">Object to evaluate (ExpandoObject or any .NET object)</param>
        /// <returns>True if object matches filter criteria</returns>
        public bool Matches(object obj)
        {
            // An empty expression matches everything, including null objects, so this check must
            // stay ahead of the null check.
            if (string.IsNullOrEmpty(_filterExpression))
                return true;

            // A null object never matches a non-empty filter, even "X = null", because evaluation
            // never reaches CompareValues.
            if (obj == null)
                return false;

            // Evaluate filter groups (OR logic between groups, AND logic within groups)
            return _filterGroups.Any(group => EvaluateGroup(obj, group));
        }

        /// <summary>
        /// Get a filtering lambda for use in LINQ queries
        /// </summary>
        /// <returns>Lambda function for filtering</returns>
        public Func<object, bool> ToPredicate()
        {
            return obj => Matches(obj);
        }

        private bool EvaluateGroup(object obj, FilterGroup group)
        {
            // All conditions within a group must match (AND logic)
            return group.Conditions.All(condition => EvaluateCondition(obj, condition));
        }

        /// <summary>
        /// Parse filter expression supporting 'and'/'or' operators
        /// </summary>
        private List<FilterGroup> ParseFilterExpression(string expression)
        {
            var groups = new List<FilterGroup>();

            if (string.IsNullOrEmpty(expression))
                return groups;

            // Split by 'or' operator first
            var orGroups = Regex.Split(expression, @"\s+or\s+(?=(?:[^']*'[^']*')*[^']*$)(?=(?:[^""]*""[^""]*"")*[^""]*$)", RegexOptions.IgnoreCase);

            foreach (var orGroup in orGroups)
            {
                // "and" binds tighter than "or": "a=1 and b=2 or c=3" becomes the groups [a=1,
                // b=2] and [c=3].
                var andConditions = Regex.Split(orGroup.Trim(), @"\s+and\s+(?=(?:[^']*'[^']*')*[^']*$)(?=(?:[^""]*""[^""]*"")*[^""]*$)", RegexOptions.IgnoreCase);
                var conditions = new List<FilterCondition>();

                foreach (var conditionText in andConditions)
                {
                    var condition = ParseCondition(conditionText.Trim());
                    // Text with no recognised operator is silently dropped, so "a=1 and junk"
                    // behaves like "a=1".
                    if (condition != null)
                        conditions.Add(condition);
                }

                // A group whose conditions all failed to parse is dropped instead of kept empty;
                // an empty group would match every object, since All on an empty list is true.
                if (conditions.Count > 0)
                    groups.Add(new FilterGroup { Conditions = conditions });
            }

            return groups;
        }

        /// <summary>
        /// Parse individual filter condition
        /// </summary>
        private FilterCondition ParseCondition(string conditionText)
        {
            if (string.IsNullOrEmpty(conditionText))
                return null;

            // Supported operators, ordered by specificity (multi-character first)
            var operators = new[]
            {
                (">=", FilterOperator.GreaterThanOrEqual),
                ("<=", FilterOperator.LessThanOrEqual),
                ("!=", FilterOperator.NotEqual),
                ("=", FilterOperator.Equal),
                (">", FilterOperator.GreaterThan),
                ("<", FilterOperator.LessThan),
                ("contains", FilterOperator.Contains),
                ("startswith", FilterOperator.StartsWith),
                ("endswith", FilterOperator.EndsWith)
            };

            foreach (var (opText, opValue) in operators)
            {
                // Match "<property> <operator> <value>" with optional whitespace around the operator
                var pattern = @"^(.+?)\s*" + Regex.Escape(opText) + @"\s*(.+)$";
                var regex = new Regex(pattern, RegexOptions.IgnoreCase);
                var match = regex.Match(conditionText);

                if (match.Success)
                {
                    var propertyName = match.Groups[1].Value.Trim();
                    var value = match.Groups[2].Value.Trim();

                    // Remove quotes from string values
                    if ((value.StartsWith("'") && value.EndsWith("'")) ||
                        (value.StartsWith("\"") && value.EndsWith("\"")))
                    {
                        value = value.Substring(1, value.Length - 2);
                    }

                    return new FilterCondition
                    {
                        PropertyName = propertyName,
                        Operator = opValue,
                        Value = value
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Evaluate a single filter condition against an object using schema-aware property mapping
        /// </summary>
        private bool EvaluateCondition(object obj, FilterCondition condition)
        {
            try
            {
                object propertyValue;

                // First priority: Use pre-resolved schema mapping if available
                if (_isSchemaAware && _propertyMappings.TryGetValue(condition.PropertyName, out var mapping))
                {
                    propertyValue = GetPropertyValueFromMapping(obj, mapping);
                }
                else
                {
                    // Unmapped properties are read directly from the object
                    propertyValue = GetPropertyValue(obj, condition.PropertyName);
                }

                return CompareValues(propertyValue, condition.Value, condition.Operator);
            }
            catch
            {
                // If property access fails, condition doesn't match
                return false;
            }
        }

        /// <summary>
        /// Pre-resolve property mappings during filter construction for maximum performance
        /// </summary>
        private Dictionary<string, PropertyMapping> PreResolvePropertyMappings(List<FilterCondition> conditions, string objectType, string levelPath)
        {
            var mappings = new Dictionary<string, PropertyMapping>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrEmpty(objectType) || conditions == null || conditions.Count == 0)
                return mappings;

            var schema = Autodesk.AutoCAD.Mcp.Common.PropertyBag.Registry.TypeRegistry.GetSchemaDefinition(objectType);
            if (schema == null)
                return mappings;

            // Access schema fields directly ONCE outside the loop
            var fields = GetFieldDefinitionsForSearch(schema, levelPath);
            if (fields == null || fields.Length == 0)
                return mappings;

            foreach (var condition in conditions)
            {
                // Duplicate property names across conditions resolve once; later duplicates reuse
                // the first mapping.
                if (!string.IsNullOrEmpty(condition.PropertyName) && !mappings.ContainsKey(condition.PropertyName))
                {
                    // Extract base property name from dot notation (e.g., "Values" from "Values.Type")
                    var basePropertyName = condition.PropertyName.Contains('.')
                        ? condition.PropertyName.Split('.')[0]
                        : condition.PropertyName;

                    // Direct iteration with string comparison, first match wins
                    JsonFieldDefinition matchingField = null;
                    foreach (var field in fields)
                    {
                        if (string.Equals(field.Name, basePropertyName, StringComparison.OrdinalIgnoreCase))
                        {
                            matchingField = field;
                            break; // Exit immediately on first match
                        }
                    }

                    if (matchingField != null)
                    {
                        // Handle dot notation differently - keep original path but use base field
                        if (condition.PropertyName.Contains('.'))
                        {
                            mappings[condition.PropertyName] = new PropertyMapping
                            {
                                FieldName = matchingField.Name,
                                ApiName = matchingField.EffectiveApiName,
                                CustomResolver = matchingField.CustomResolver,
                                HasCustomResolver = matchingField.CustomResolver != null,
                                HasApiName = !string.IsNullOrEmpty(matchingField.EffectiveApiName),
                                DotNotationPath = condition.PropertyName // Store full dot path
                            };
                        }
                        else
                        {
                            mappings[condition.PropertyName] = new PropertyMapping
                            {
                                FieldName = matchingField.Name,
                                ApiName = matchingField.EffectiveApiName,
                                CustomResolver = matchingField.CustomResolver,
                                HasCustomResolver = matchingField.CustomResolver != null,
                                HasApiName = !string.IsNullOrEmpty(matchingField.EffectiveApiName)
                            };
                        }
                    }
                }
            }

            return mappings;
        }

        /// <summary>
        /// Extract property value using schema-aware mapping for maximum performance
        /// Supports nested property access through dot notation
        /// </summary>
        private object GetPropertyValueFromMapping(object obj, PropertyMapping mapping)
        {
            if (obj == null)
                return null;

            try
            {
                // Handle dot notation for nested property access
                if (!string.IsNullOrEmpty(mapping.DotNotationPath))
                {
                    object baseValue;

                    // Extract the base property using schema field mapping
                    if (mapping.HasCustomResolver)
                    {
                        // Use custom resolver
                        baseValue = mapping.CustomResolver(obj);
                    }
                    else if (mapping.HasApiName)
                    {
                        // Use API name reflection (same as ExtractPropertyValue)
                        baseValue = ExtractPropertyValue(obj, mapping.ApiName);
                    }
                    else
                    {
                        // Fallback to field name for explicit properties
                        baseValue = ExtractPropertyValue(obj, mapping.FieldName);
                    }

                    // Apply ContextProvider formatting
                    baseValue = _context.FormatValue(baseValue, mapping.FieldName, obj);

                    // Apply nested property access to the formatted base value
                    if (baseValue != null)
                    {
                        var pathSegments = mapping.DotNotationPath.Split('.'); // "Values.Type" -> ["Values", "Type"]
                        if (pathSegments.Length > 1)
                        {
                            // Apply nested property access with formatted base value
                            object result = baseValue;
                            // Index 0 is the base field already resolved above, so the walk starts
                            // at 1: for "Values.Type" only "Type" is read from baseValue.
                            for (int i = 1; i < pathSegments.Length; i++) // Skip base property, apply nested parts
                            {
                                result = ExtractPropertyValue(result, pathSegments[i]);
                                if (result == null) break; // Stop if nested property not found
                            }
                            return result;
                        }
                    }

                    return baseValue; // No nesting needed
                }

                // Standard property access
                object propertyValue;

                // Priority 1: Custom resolver with proper formatting (for special types like ObjectId)
                if (mapping.HasCustomResolver)
                {
                    var rawValue = mapping.CustomResolver(obj);
                    // In the undotted path only custom-resolver values are passed through
                    // FormatValue; API-name and field-name reads are compared raw.
                    propertyValue = _context.FormatValue(rawValue, mapping.FieldName, obj);
                }
                // Priority 2: Direct API name access (no field name fallback for required props)
                else if (mapping.HasApiName)
                {
                    propertyValue = ExtractPropertyValue(obj, mapping.ApiName);
                }
                // Priority 3: Field name access (only for explicitly configured properties)
                else
                {
                    propertyValue = ExtractPropertyValue(obj, mapping.FieldName);
                }

                return propertyValue;
            }
            catch (Exception ex)
            {
                // Report property filtering errors
                Console.WriteLine($"Error extracting property '{mapping.DotNotationPath ?? mapping.FieldName}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Extract property value from any object type (universal extraction method)
        /// </summary>
        /// <param name="obj">Any .NET object by reference</param>
        /// <param name="propertyName">Property name to extract</param>
        /// <returns>Property value or null if not found</returns>
        public static object ExtractPropertyValue(object obj, string propertyName)
        {
            if (obj == null || string.IsNullOrEmpty(propertyName))
                return null;

            // Support dot notation for nested properties (e.g., "Item.Area")
            if (propertyName.Contains('.'))
            {
                return ExtractNestedPropertyValue(obj, propertyName);
            }

            // Handle dynamic objects first (highest priority for performance)
            if (obj is Dictionary<string, object> dict)
            {
                return dict.TryGetValue(propertyName, out var value) ? value : null;
            }

            if (obj is IDictionary<string, object> idict)
            {
                return idict.TryGetValue(propertyName, out var value) ? value : null;
            }

            if (obj is ExpandoObject expando)
            {
                return ((IDictionary<string, object>)expando).TryGetValue(propertyName, out var value) ? value : null;
            }

            // Handle .NET objects with optimized reflection
            var objType = obj.GetType();

            // Try exact property match first (fastest path)
            var prop = objType.GetProperty(propertyName,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop != null && prop.CanRead)
            {
                return prop.GetValue(obj);
            }

            // Walk the type hierarchy looking for a declared property
            var baseType = objType;
            while (baseType != null)
            {
                var property = baseType.GetProperty(propertyName,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.DeclaredOnly);
                if (property != null && property.CanRead)
                {
                    return property.GetValue(obj);
                }
                baseType = baseType.BaseType;
            }

            // Try method invocation (parameterless getters)
            var method = objType.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                ?.FirstOrDefault(m => m.GetParameters().Length == 0 && !m.IsSpecialName &&
                                     m.ReturnType != typeof(void) &&
                                     m.Name.Equals($"Get{propertyName}", StringComparison.OrdinalIgnoreCase));
            if (method != null)
            {
                return method.Invoke(obj, null);
            }

            return null;
        }

        /// <summary>
        /// Extract nested property value using dot notation (e.g., "Item.Area", "Properties.Color")
        /// </summary>
        private static object ExtractNestedPropertyValue(object obj, string propertyPath)
        {
            if (obj == null || string.IsNullOrEmpty(propertyPath))
                return null;

            // Each segment goes back through ExtractPropertyValue, so dictionaries, expandos and
            // CLR objects can be mixed along one path.
            var properties = propertyPath.Split('.');
            var currentObj = obj;

            foreach (var property in properties)
            {
                currentObj = ExtractPropertyValue(currentObj, property);
                if (currentObj == null)
                    return null;
            }

            return currentObj;
        }

        /// <summary>
        /// Extract property value without schema mapping
        /// </summary>
        private object GetPropertyValue(object obj, string propertyName)
        {
            return ExtractPropertyValue(obj, propertyName);
        }

        /// <summary>
        /// Get the field definitions to search for a schema, using the given level when it has fields
        /// </summary>
        private JsonFieldDefinition[] GetFieldDefinitionsForSearch(JsonSchemaDefinition schema, string levelPath = null)
        {
            if (!string.IsNullOrEmpty(levelPath))
            {
                // Look for the specific level (e.g., "Objects[].Layer")
                var level = schema.Levels?.FirstOrDefault(l =>
                    string.Equals(l.Path, levelPath, StringComparison.OrdinalIgnoreCase));

                if (level?.Fields != null && level.Fields.Length > 0)
                {
                    return level.Fields;
                }
            }

            // Fall back to the schema's top-level fields
            return schema.Fields ?? new JsonFieldDefinition[0];
        }

        /// <summary>
        /// Get the field definitions to search for a schema at the current level path
        /// </summary>
        private JsonFieldDefinition[] GetFieldDefinitionsForSearch(JsonSchemaDefinition schema)
        {
            return GetFieldDefinitionsForSearch(schema, _levelPath);
        }

        /// <summary>
        /// Compare values using specified operator with type conversion support
        /// </summary>
        private bool CompareValues(object propertyValue, string filterValue, FilterOperator op)
        {
            // Handle "null" filter value specially
            if (string.Equals(filterValue, "null", StringComparison.OrdinalIgnoreCase))
            {
                return op switch
                {
                    FilterOperator.Equal => propertyValue == null,
                    FilterOperator.NotEqual => propertyValue != null,
                    _ => false
                };
            }

            // Handle null property values
            if (propertyValue == null)
            {
                // A null property matches only "!=" against a non-empty value; every other
                // operator, including Contains, fails.
                return op == FilterOperator.NotEqual && !string.IsNullOrEmpty(filterValue);
            }

            // Equality and the text operators compare ToString() output, so a number 5.0 may not
            // equal "5" under "=", depending on its formatting.
            var propertyString = propertyValue.ToString();

            return op switch
            {
                FilterOperator.Equal => string.Equals(propertyString, filterValue, StringComparison.OrdinalIgnoreCase),
                FilterOperator.NotEqual => !string.Equals(propertyString, filterValue, StringComparison.OrdinalIgnoreCase),
                FilterOperator.Contains => propertyString.Contains(filterValue, StringComparison.OrdinalIgnoreCase),
                FilterOperator.StartsWith => propertyString.StartsWith(filterValue, StringComparison.OrdinalIgnoreCase),
                FilterOperator.EndsWith => propertyString.EndsWith(filterValue, StringComparison.OrdinalIgnoreCase),
                FilterOperator.GreaterThan => CompareNumeric(propertyValue, filterValue) > 0,
                FilterOperator.LessThan => CompareNumeric(propertyValue, filterValue) < 0,
                FilterOperator.GreaterThanOrEqual => CompareNumeric(propertyValue, filterValue) >= 0,
                FilterOperator.LessThanOrEqual => CompareNumeric(propertyValue, filterValue) <= 0,
                _ => false
            };
        }

        /// <summary>
        /// Compare values numerically, fall back to string comparison if not numeric
        /// </summary>
        private int CompareNumeric(object propertyValue, string filterValue)
        {
            // double.TryParse uses the current culture, so "1,5" and "1.5" can parse differently
            // depending on the thread culture.
            if (double.TryParse(propertyValue?.ToString(), out var propNum) &&
                double.TryParse(filterValue, out var filterNum))
            {
                var diff = propNum - filterNum;
                // Values within 1e-10 count as equal, so 2.00000000001 >= 2 and 2 <= 1.99999999999
                // both hold.
                if (Math.Abs(diff) < 1e-10) return 0; // Handle floating point precision
                return diff > 0 ? 1 : -1;
            }

            // If either side is not numeric, the ordering is by text, so "10" < "9" is true.
            return string.Compare(propertyValue?.ToString(), filterValue, StringComparison.OrdinalIgnoreCase);
        }


    }

    /// <summary>
    /// Represents a single filter condition
    /// </summary>
    public class FilterCondition
    {
        public string PropertyName { get; set; }
        public FilterOperator Operator { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Represents a group of AND conditions
    /// </summary>
    public class FilterGroup
    {
        public List<FilterCondition> Conditions { get; set; } = new();
    }

    /// <summary>
    /// Pre-resolved property mapping for filtering performance optimization
    /// </summary>
    internal class PropertyMapping
    {
        public string FieldName { get; set; }
        public string ApiName { get; set; }
        public Func<object, object> CustomResolver { get; set; }
        public bool HasCustomResolver { get; set; }
        public bool HasApiName { get; set; }
        /// <summary>
        /// Null for plain names; set only when the condition used dot notation, which switches
        /// GetPropertyValueFromMapping to the nested path.
        /// </summary>
        public string DotNotationPath { get; set; } // For nested property access like "Values.Type"
    }
}
