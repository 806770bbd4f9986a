/*
 * Declares XML logging: each element gets an operation and a category and is grouped under start
 * and end section calls.
 */
namespace Autodesk.AutoCAD.CustomMigrator
{
    public interface IXmlLog
    {
        void LogXMLStartSection(LogSection section);
        void LogXMLEndSection();
        void LogXMLElement(LogOperation operation, LogCategory category, string message);
    }
}
