// Stand-in for the CAD host's lookup of the files a specialty product installs, which is not
// available here. Only what the migrator calls: Instance.GetProductSpecificFilePath(file). No
// specialty product is installed here, so the lookup always answers an empty path.
namespace Autodesk.AutoCAD.CustomMigrator
{
    public class ProductSpecificFilePaths
    {
        public static ProductSpecificFilePaths Instance { get; } = new ProductSpecificFilePaths();

        public string GetProductSpecificFilePath(string fileName)
        {
            return string.Empty;
        }
    }
}
