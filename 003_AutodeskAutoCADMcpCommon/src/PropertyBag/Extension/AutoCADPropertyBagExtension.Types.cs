namespace Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;

public partial class AutoCADPropertyBagExtension
{
    /// <summary>
    /// Registers the host's object types. The registration of the drawing types is not written
    /// yet: until then no host type is registered and discovery lists none.
    /// </summary>
    private void InitializeTypes()
    {
    }
}
