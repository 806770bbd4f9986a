/*
 * Names the sections of the migration summary report. Each member has a Description attribute
 * holding a key string that starts with DESC_SUMMARY_REPORT_.
 */
using System.ComponentModel;

namespace Autodesk.AutoCAD.CustomMigrator
{

    public enum SummaryReportLogSection
    {
        /// <summary>
        /// General is set to 0 and the rest follow in declaration order, so Materials is 23.
        /// Inserting or moving a member shifts the number of every member after it.
        /// </summary>
        [Description("DESC_SUMMARY_REPORT_General")]
        General = 0,
        [Description("DESC_SUMMARY_REPORT_Error")]
        Error,
        [Description("DESC_SUMMARY_REPORT_Profiles")]
        Profiles,
        [Description("DESC_SUMMARY_REPORT_CUI")]
        CUI,
        [Description("DESC_SUMMARY_REPORT_ToolPalettes")]
        ToolPalettes,
        [Description("DESC_SUMMARY_REPORT_CustomIcon")]
        CustomIcon,
        [Description("DESC_SUMMARY_REPORT_ContentCatalog")]
        ContentCatalog,
        [Description("DESC_SUMMARY_REPORT_ProfileStorage")]
        ProfileStorage,
        [Description("DESC_SUMMARY_REPORT_PGP")]
        PGP,
        [Description("DESC_SUMMARY_REPORT_LineType")]
        LineType,
        [Description("DESC_SUMMARY_REPORT_ACADLineType")]
        ACADLineType,
        [Description("DESC_SUMMARY_REPORT_ISOLineType")]
        ISOLineType,
        [Description("DESC_SUMMARY_REPORT_UserLineType")]
        UserLineType,
        [Description("DESC_SUMMARY_REPORT_HatchPattern")]
        HatchPattern,
        [Description("DESC_SUMMARY_REPORT_ACADHatchPattern")]
        ACADHatchPattern,
        [Description("DESC_SUMMARY_REPORT_ISOHatchPattern")]
        ISOHatchPattern,
        [Description("DESC_SUMMARY_REPORT_UserHatchPattern")]
        UserHatchPattern,
        [Description("DESC_SUMMARY_REPORT_PlotFiles")]
        PlotFiles,
        [Description("DESC_SUMMARY_REPORT_PlotterConfig")]
        PlotterConfig,
        [Description("DESC_SUMMARY_REPORT_PlotterStyle")]
        PlotterStyle,
        /// <summary>
        /// The key suffix here is PlotterPMP, not the member name PMP, so for this entry the key
        /// cannot be built by appending the member name to the prefix.
        /// </summary>
        [Description("DESC_SUMMARY_REPORT_PlotterPMP")]
        PMP,
        [Description("DESC_SUMMARY_REPORT_DrawingTemplates")]
        DrawingTemplates,
        [Description("DESC_SUMMARY_REPORT_Shapes")]
        Shapes,
        [Description("DESC_SUMMARY_REPORT_Materials")]
        Materials
    }
}
