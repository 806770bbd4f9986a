namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;

/// <summary>
/// Abstraction interface for property bag extensions.
/// Provides host-agnostic operations for working with AutoCAD entities,
/// including handle resolution, transaction management, and value formatting.
/// </summary>
public interface IPropertyBagExtension
{
    void Initialize();
    string? GetObjectHandle(object obj);
    /// <summary>
    /// Returns null when the handle does not resolve to an object in the given context.
    /// </summary>
    object? GetObjectByHandle(object context, string handle);
    /// <summary>
    /// Updates are meant to run inside this transaction and end in either commit or abort.
    /// </summary>
    void StartUpdateTransaction(object context);
    void CommitUpdateTransaction(object context);
    void AbortUpdateTransaction(object context);
    /// <summary>
    /// Each object update is meant to be enclosed by this call and EndObjectUpdate on the same
    /// object.
    /// </summary>
    void StartObjectUpdate(object context, object obj);
    void EndObjectUpdate(object context, object obj);
    /// <summary>
    /// The property name and source object let formatting depend on which property produced the
    /// value.
    /// </summary>
    object FormatValue(
        object value,
        string propertyName,
        object sourceObject,
        object? queryContext = null);
}
