using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Schema;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;

/// <summary>
/// Takes named object types with their readable properties: either as getters on a
/// <see cref="PropertyTypeBuilder{T}"/>, or as a level configured on a <see cref="JsonLevelBuilder"/>.
/// </summary>
public interface IPropertyTypeRegistry
{
    void RegisterType<T>(string name, Action<PropertyTypeBuilder<T>> configure);

    void RegisterType<T>(string name, Action<JsonLevelBuilder> configure);
}

public sealed class PropertyTypeBuilder<T>
{
    /// <summary>Each property with the type its getter returns, which names its schema type.</summary>
    public List<(string Name, Type ValueType, Func<T, object?> Getter)> Properties { get; } = new();

    public PropertyTypeBuilder<T> WithProperty<TValue>(string name, Func<T, TValue> getter)
    {
        Properties.Add((name, typeof(TValue), obj => getter(obj)));
        return this;
    }
}

/// <summary>Names the object types that an object id registration opens the id as.</summary>
public sealed class ObjectIdPropertyBuilder
{
    public List<Type> Types { get; } = new();

    public ObjectIdPropertyBuilder RegisterType<T>()
    {
        Types.Add(typeof(T));
        return this;
    }
}
