/*
 * Labels the fields of the summary report, numbered from Description = 0 to EnterpriseCUI = 12.
 */
namespace Autodesk.AutoCAD.CustomMigrator
{
    public enum SummaryReportLogCategory
    {
        Description = 0,
        Error,
        SourceProduct,
        DestinationProduct,
        MigrationTime,
        RestoreText,
        DefaultProfileName,
        MigrationItemCount,
        FromPath,
        ToPath,
        DetailInfo,
        MainCUI,
        EnterpriseCUI
    }
}
