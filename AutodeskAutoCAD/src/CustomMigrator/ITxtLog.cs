/*
 * Declares a sink that writes one text line per call.
 */
namespace Autodesk.AutoCAD.CustomMigrator
{
	public interface ITxtLog
	{
        void Log2File(string sLine);
	}
}
