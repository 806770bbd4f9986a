using Autodesk.AutoCAD.Mcp.Common.PropertyBag.Extension;

namespace Autodesk.Civil.Mcp.PropertyBag.Extension;

public partial class Civil3DPropertyBagExtension : AutoCADPropertyBagExtension
{
}
