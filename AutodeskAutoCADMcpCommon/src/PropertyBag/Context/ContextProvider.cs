using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Registry;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Context;

/// <summary>
/// Binds the property bag to one database: collections, handles, formatting and update hooks go
/// to the type and extension registries with the database as their context.
/// </summary>
public class ContextProvider
{
    private readonly Database _database;
    private bool _numericMode;
    private object? _formattingContext;

    public ContextProvider(Database database)
    {
        _database = database;
    }

    public IEnumerable<object> GetObjectsByType(string typeName) => TypeRegistry.ResolveCollection(_database, typeName);

    /// <summary>
    /// In numeric mode numbers are handed back unformatted, so aggregations can do their math;
    /// the object given is the formatting source for values that come without one. Disposing the
    /// result restores the previous mode.
    /// </summary>
    public IDisposable PushNumericFormattingMode(bool numeric, object? formattingContext = null)
    {
        var previous = (_numericMode, _formattingContext);
        _numericMode = numeric;
        _formattingContext = formattingContext;
        return new Restore(() => (_numericMode, _formattingContext) = previous);
    }

    public object? FormatValue(object? value, string field, object? source, object? parentContext = null)
    {
        if (value == null || _numericMode && IsNumber(value))
            return value;
        return ExtensionRegistry.FormatValue(value, field, source ?? _formattingContext!, parentContext ?? _formattingContext);
    }

    private static bool IsNumber(object value) =>
        value is double or float or decimal or int or long or short or byte or uint or ulong or ushort or sbyte;

    public string GetObjectHandle(object obj) => ExtensionRegistry.GetObjectHandle(obj);

    public object? GetObjectByHandle(string handle) => ExtensionRegistry.GetObjectByHandle(_database, handle);

    public void StartUpdateTransaction() => ExtensionRegistry.StartUpdateTransaction(_database);

    public void CommitUpdateTransaction() => ExtensionRegistry.CommitUpdateTransaction(_database);

    public void AbortUpdateTransaction() => ExtensionRegistry.AbortUpdateTransaction(_database);

    public void StartObjectUpdate(object obj) => ExtensionRegistry.StartObjectUpdate(_database, obj);

    public void EndObjectUpdate(object obj) => ExtensionRegistry.EndObjectUpdate(_database, obj);

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
