/*
 * Names the sections of the migration log. Each member has a Description attribute whose value is
 * a key string with a DESC_ prefix, not display text.
 */
using System.ComponentModel;

namespace Autodesk.AutoCAD.CustomMigrator
{
    public enum LogSection
    {
        /// <summary>
        /// No explicit values are set, so Profile is 0 and each later member is one more, up to
        /// BackupSettings = 17. Reordering or inserting members changes every later number.
        /// </summary>
        [Description("DESC_Profile")]
        Profile,
        [Description("DESC_CUI")]
        CUI,
        [Description("DESC_MNS")]
        MNS,
        [Description("DESC_Image")]
        Image,
        [Description("DESC_LineFile")]
        LineFile,
        [Description("DESC_UserLineFile")]
        UserLineFile,
        [Description("DESC_HatchFile")]
        HatchFile,
        [Description("DESC_UserHatchFile")]
        UserHatchFile,
        [Description("DESC_PgpFile")]
        PgpFile,
        [Description("DESC_General")]
        General,
        [Description("DESC_Import")]
        Import,
        [Description("DESC_Ribbon")]
        Ribbon,
        [Description("DESC_ToolPalette")]
        ToolPalette,
        [Description("DESC_ProfileStorage")]
        ProfileStorage,
        [Description("DESC_MySettings")]
        MySettings,
        [Description("DESC_MaterialLibrary")]
        MaterialLibrary,
        [Description("DESC_ResetSettings")]
        ResetSettings,
        [Description("DESC_BackupSettings")]
        BackupSettings
    }
}
