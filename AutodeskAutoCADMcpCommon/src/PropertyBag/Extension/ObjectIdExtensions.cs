using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension
{
    /// <summary>
    /// ObjectId extension methods
    /// </summary>
    public static class ObjectIdExtensions
    {
        /// <summary>
        /// Check if ObjectId represents a specific AutoCAD object type
        /// Simple type checking using IsDerivedFrom
        /// </summary>
        /// <typeparam name="T">AutoCAD object type to check for</typeparam>
        /// <param name="id">ObjectId to check</param>
        /// <returns>True if ObjectId is of the specified type</returns>
        public static bool IsOfType<T>(this ObjectId id) where T : DBObject
        {
            // A null id is rejected first, before ObjectClass is read.
            if (id.IsNull) return false;

            // Simple inheritance check using AutoCAD's runtime type information
            var targetClass = RXObject.GetClass(typeof(T));
            // IsDerivedFrom also accepts subclasses, so checking for a base type such as Curve is
            // true for a Line id.
            return id.ObjectClass.IsDerivedFrom(targetClass);
        }

        /// <summary>
        /// Registers an object id type whose properties are the objects the id opens as, one
        /// property per type the builder names; resolve returns null for an id of another type.
        /// </summary>
        public static void RegisterProperties<T>(IPropertyTypeRegistry registry, string name, Func<ObjectId, T?> resolve, Action<ObjectIdPropertyBuilder> configure) where T : DBObject
        {
            var builder = new ObjectIdPropertyBuilder();
            configure(builder);
            registry.RegisterType<ObjectId>(name, (PropertyTypeBuilder<ObjectId> type) =>
            {
                foreach (var t in builder.Types)
                    type.WithProperty(t.Name, id => resolve(id) is { } obj && t.IsInstanceOfType(obj) ? obj : null);
            });
        }
    }
}
