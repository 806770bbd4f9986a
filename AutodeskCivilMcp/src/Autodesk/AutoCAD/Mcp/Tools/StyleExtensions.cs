/*
 * Reads named sub-styles from arbitrary objects through reflection and lists which of their
 * members look like styles. GetEmbeddedStyle tries a fixed chain of lookups and returns the first
 * readable match. GetAvailableEmbeddedStyles collects readable properties and parameterless Get
 * methods whose types pass IsStyleType. Both catch every exception and return null or the list
 * built so far.
 */
using System.Reflection;

namespace Autodesk.AutoCAD.Mcp.Tools;

/// <summary>
/// Extensions para trabajar con estilos embebidos de objetos Civil 3D
/// </summary>
public static class StyleExtensions
{
    /// <summary>
    /// Obtiene un estilo embebido de un objeto Civil 3D
    /// </summary>
    public static object? GetEmbeddedStyle(this object? style, string embeddedStyleName)
    {
        // A null object or an empty name returns null before any reflection is done.
        if (style == null || string.IsNullOrEmpty(embeddedStyleName))
            return null;
        
        try
        {
            var styleType = style.GetType();
            
            // Intentar obtener la propiedad directamente
            var prop = styleType.GetProperty(embeddedStyleName);
            // This is an exact, case-sensitive lookup. GetProperty throws AmbiguousMatchException
            // when several properties share the name, and the catch turns that into null.
            if (prop != null && prop.CanRead)
                return prop.GetValue(style);
            
            // Buscar propiedades que contengan el nombre
            var matchingProp = styleType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => p.Name.Equals(embeddedStyleName, StringComparison.OrdinalIgnoreCase));
            // This case-insensitive fallback lets "profilestyle" find ProfileStyle.
            if (matchingProp != null && matchingProp.CanRead)
                return matchingProp.GetValue(style);
            
            // Buscar método Get*
            var methodName = "Get" + embeddedStyleName;
            var method = styleType.GetMethod(methodName);
            // Only a parameterless method is invoked. An overloaded Get method makes GetMethod
            // throw, which ends the search with null.
            if (method != null && method.GetParameters().Length == 0)
                return method.Invoke(style, null);
            
            // Buscar en propiedades que terminen en Style
            var styleProps = new[]
            {
                embeddedStyleName + "Style",
                embeddedStyleName.Replace("Style", ""),
                char.ToUpper(embeddedStyleName[0]) + embeddedStyleName.Substring(1)
            };
            
            // For "labelStyle" the candidates are "labelStyleStyle", "label" and "LabelStyle",
            // tried in that order.
            foreach (var sp in styleProps)
            {
                var styleProp = styleType.GetProperty(sp);
                if (styleProp != null && styleProp.CanRead)
                    return styleProp.GetValue(style);
            }
        }
        catch
        {
        }
        
        // Reached when no lookup matched.
        return null;
    }
    
    /// <summary>
    /// Obtiene la lista de nombres de estilos embebidos disponibles
    /// </summary>
    public static List<string> GetAvailableEmbeddedStyles(this object? style)
    {
        var result = new List<string>();
        
        if (style == null)
            return result;
        
        try
        {
            var styleType = style.GetType();
            
            // Obtener todas las propiedades públicas
            var props = styleType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var p in props)
            {
                if (p.CanRead && IsStyleType(p.PropertyType))
                {
                    result.Add(p.Name);
                }
            }
            
            // Obtener todos los métodos Get*
            var methods = styleType.GetMethods(BindingFlags.Public | BindingFlags.Instance);
            foreach (var m in methods)
            {
                // The "Get" check is case-sensitive, so property accessors such as get_Name are
                // skipped. GetAxisStyle is listed as "AxisStyle".
                if (m.Name.StartsWith("Get") && m.GetParameters().Length == 0 && IsStyleType(m.ReturnType))
                {
                    var name = m.Name.Substring(3);
                    // This skips names already added from a property of the same name.
                    if (!result.Contains(name))
                        result.Add(name);
                }
            }
        }
        catch
        {
        }
        
        return result;
    }
    
    private static bool IsStyleType(Type? type)
    {
        if (type == null)
            return false;
        
        var name = type.Name;
        // The match tests substrings of the simple type name, or any namespace containing "Civil".
        // For example, a type named GridLines matches.
        if (name.Contains("Style") || 
            name.Contains("Option") || 
            name.Contains("Axis") ||
            name.Contains("Grid") ||
            name.Contains("Graph") ||
            type.Namespace?.Contains("Civil") == true)
        {
            return true;
        }
        
        return false;
    }
}
