/*
 * Classifies each logged message, numbered consecutively from Usage = 0 to DetailInfo = 8.
 */
namespace Autodesk.AutoCAD.CustomMigrator
{
    public enum LogCategory
    {
        Usage = 0,
        Error,
        HiddenError,
        GeneralInfo,
        SummaryInfo,
        FileCopy,
        DataMigrated,
        ProfileMigrated,
        DetailInfo
    }
}
