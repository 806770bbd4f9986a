namespace Autodesk.AutoCAD.Runtime { }
namespace Autodesk.AutoCAD.DatabaseServices { }
namespace Autodesk.AutoCAD.Geometry { }
namespace Autodesk.AutoCAD.ApplicationServices { }
namespace Autodesk.AutoCAD.ApplicationServices.Core { }
namespace Autodesk.AutoCAD.EditorInput { }
namespace Autodesk.AutoCAD.Colors { }
namespace Autodesk.AutoCAD.DatabaseServices.Filters { }
