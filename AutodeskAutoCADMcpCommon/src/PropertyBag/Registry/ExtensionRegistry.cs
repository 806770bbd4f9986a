using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;
using Autodesk.AutoCAD.Mcp.Common.Util;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Registry;

/// <summary>
/// Central registry for PropertyBag extensions
/// </summary>
public static class ExtensionRegistry
{
    /// <summary>
    /// Ordered so base extension types come before types derived from them; transaction and update
    /// hooks run in this order.
    /// </summary>
    private static readonly List<IPropertyBagExtension> _baseToDerived = new();
    /// <summary>
    /// The reverse of the base-first list, so the most derived extension is asked first for
    /// handles, lookups and formatting.
    /// </summary>
    private static readonly List<IPropertyBagExtension> _derivedToBase = new();
    private static bool _initialized = false;

    /// <summary>
    /// Startup the Extension Registry, by registering extensions and initialising them
    /// </summary>
    public static void Startup()
    {
        // The flag is set before discovery, so a failing or re-entrant discovery is never retried;
        // this check is not guarded against concurrent callers.
        if (!_initialized)
        {
            _initialized = true;
            DiscoverExtensions();
            InitializeExtensions();
        }
    }

    /// <summary>
    /// Discover extensions automatically from assemblies
    /// </summary>
    private static void DiscoverExtensions()
    {
        try
        {
            // The executing assembly is scanned as well as the MCP assemblies, so extensions
            // defined here are found too.
            var assemblies = new List<System.Reflection.Assembly> { System.Reflection.Assembly.GetExecutingAssembly() };
            assemblies.AddRange(ToolHelper.GetMcpAssemblies());
            foreach (var assembly in assemblies)
            {
                try
                {
                    // Only concrete types with a public parameterless constructor can be created
                    // by Activator; others are skipped silently.
                    // Types that cannot be loaded (e.g. WPF controls where WPF is absent) are
                    // left out, as GetAllAvailableToolTypes does, rather than the whole assembly.
                    Type[] types;
                    try { types = assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.OfType<Type>().ToArray(); }
                    var extensionTypes = types
                        .Where(t => typeof(IPropertyBagExtension).IsAssignableFrom(t)
                                    && !t.IsInterface
                                    && !t.IsAbstract
                                    && t.GetConstructor(System.Type.EmptyTypes) != null);

                    foreach (var type in extensionTypes)
                    {
                        try
                        {
                            // A constructor that throws drops only that extension.
                            var instance = (IPropertyBagExtension)System.Activator.CreateInstance(type)!;
                            if (instance != null)
                            {
                                _baseToDerived.Add(instance);
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // Sort by dependency: base extensions first
            _baseToDerived.Sort((a, b) =>
            {
                var aType = a.GetType();
                var bType = b.GetType();
                // Ordered by inheritance depth, so a base always precedes its derived types;
                // types of equal depth compare equal, and List.Sort is unstable, so their relative order is not fixed.
                return InheritanceDepth(aType).CompareTo(InheritanceDepth(bType));
            });

            // Create derived-to-base order (reverse)
            _derivedToBase.AddRange(_baseToDerived);
            _derivedToBase.Reverse();
        }
        catch { }
    }

    private static int InheritanceDepth(System.Type type)
    {
        var depth = 0;
        for (var t = type.BaseType; t != null; t = t.BaseType) depth++;
        return depth;
    }

    /// <summary>
    /// Initialize all extensions at startup
    /// </summary>
    private static void InitializeExtensions()
    {
        foreach (var ext in _baseToDerived)
        {
            // A failing Initialize is swallowed and the extension stays registered, so it still
            // takes part in later calls.
            try { ext.Initialize(); }
            catch { }
        }
    }

    /// <summary>
    /// Get object handle, derived-to-base, return first non-empty
    /// </summary>
    public static string GetObjectHandle(object obj)
    {
        // The first non-empty handle wins, so a derived extension overrides its base; with no
        // extensions or no match the result is an empty string.
        foreach (var ext in _derivedToBase)
        {
            var handle = ext.GetObjectHandle(obj);
            if (!string.IsNullOrEmpty(handle))
                return handle;
        }
        return string.Empty;
    }

    /// <summary>
    /// Get object by handle, derived-to-base, return first non-null
    /// </summary>
    public static object? GetObjectByHandle(object context, string handle)
    {
        foreach (var ext in _derivedToBase)
        {
            var obj = ext.GetObjectByHandle(context, handle);
            if (obj != null) return obj;
        }
        return null;
    }

    /// <summary>
    /// Start update transaction, base-to-derived
    /// </summary>
    public static void StartUpdateTransaction(object context)
    {
        // Unlike discovery and initialization, exceptions here propagate, and extensions after the
        // failing one are not started.
        foreach (var ext in _baseToDerived)
            ext.StartUpdateTransaction(context);
    }

    /// <summary>
    /// Commit update transaction, base-to-derived
    /// </summary>
    public static void CommitUpdateTransaction(object context)
    {
        foreach (var ext in _baseToDerived)
            ext.CommitUpdateTransaction(context);
    }

    /// <summary>
    /// Abort update transaction, base-to-derived
    /// </summary>
    public static void AbortUpdateTransaction(object context)
    {
        foreach (var ext in _baseToDerived)
            ext.AbortUpdateTransaction(context);
    }

    /// <summary>
    /// Start object update, base-to-derived
    /// </summary>
    public static void StartObjectUpdate(object context, object obj)
    {
        foreach (var ext in _baseToDerived)
            ext.StartObjectUpdate(context, obj);
    }

    /// <summary>
    /// End object update, base-to-derived
    /// </summary>
    public static void EndObjectUpdate(object context, object obj)
    {
        foreach (var ext in _baseToDerived)
            ext.EndObjectUpdate(context, obj);
    }

    /// <summary>
    /// Format value, derived-to-base, return first non-null
    /// </summary>
    public static object? FormatValue(object? value, string propertyName, object sourceObject, object? queryContext = null)
    {
        // Null values skip the extensions entirely; an extension returning null means "not
        // handled", so a null cannot be produced as a formatted result for a non-null value.
        if (value == null) return null;

        foreach (var ext in _derivedToBase)
        {
            // The first non-null result wins; if no extension formats the value the method returns
            // null, not the original value.
            var formatted = ext.FormatValue(value, propertyName, sourceObject, queryContext);
            if (formatted != null) return formatted;
        }
        return null;
    }
}
