/*
 * Plain data holder with no logic, pairing a field name with an API name, a resolver delegate, and
 * discriminator-based conditional field lists.
 */
namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag;

internal class ResolvedProperty
{
    public string FieldName { get; set; }
    public string EffectiveApiName { get; set; }
    public Func<object, object> CustomResolver { get; set; }

    public string DiscriminatorField { get; set; }
    public Dictionary<string, List<string>> ConditionalFields { get; set; }
    public ResolvedProperty DiscriminatorResolvedProperty { get; set; }
}
