// Namespaces that the files' using directives name. Everything they would hold lives in
// Autodesk.AutoCAD.CustomMigrator, so they are declared empty.
namespace DorbeNixTool.WinMigLib.Shared { }
namespace Autodesk.AutoCAD.CustomMigrator.Interface { }
namespace Autodesk.AutoCAD.CustomMigrator.Rules { }
namespace Autodesk.AutoCAD.CustomMigrator.Shared { }
