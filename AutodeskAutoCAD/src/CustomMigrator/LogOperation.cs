/*
 * Kind of action a log entry records, numbered Flag = 0 to Message = 3.
 */
namespace Autodesk.AutoCAD.CustomMigrator
{
    public enum LogOperation
    {
        Flag = 0,
        Registry,
        File,
        Message
    }
}
