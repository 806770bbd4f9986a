/*
 * Defines the slash-joined key names that identify values in the JSON settings document. Also
 * defines the file-extension lists that decide which support files are gathered from a folder, and
 * a default template path that is inserted when that setting is absent.
 */
using System.Linq;

namespace Autodesk.AutoCAD.CustomMigrator {
    internal class MySettingsKeys {
        public const string ProjectConfig = "ProjectConfiguration";
        public const string ProjectConfigGeneral = "General";
        public const string AltPageSetUpsTemplate = "General/AlternativePageSetUpsTemplate";
        public const string QnewTemplate = "General/QnewTemplate";
        public const string TemplatePath = "General/TemplatePath";
        public const string ToolPalettePath = "General/ToolPalettePath";
        public const string AuthorPalettePath = "General/AuthorPalettePath";
        public const string ProjectConfigVariables = "Variables";
        public const string TrustedPaths = "Variables/TRUSTEDPATHS";
        public const string ProjectConfigProjectOnly = "ProjectOnly";
        public const string PartialCUIs = "ProjectOnly/PartialCUIs";
        public const string SupportFileFolders = "supportFileFolders";

        /// <summary>
        /// Joins the parts with '/', so ("General", "QnewTemplate") gives "General/QnewTemplate",
        /// the same form as the constants above; built names can therefore be compared directly
        /// against them.
        /// </summary>
        public static string BuildValueName(params string[] keys) {
            return string.Join("/", keys);
        }

        /// <summary>
        /// Returns the text after the last '/', so "General/TemplatePath" gives "TemplatePath". A
        /// key with no '/' is returned whole, and null stays null.
        /// </summary>
        public static string? KeyNamePart(string? key) {
            if (key == null) {
                return null;
            }
            return key.Split('/').Last();
        }
    }

    /// <summary>
    /// Extensions are stored without a leading dot and are passed as wildcard lists to the
    /// file-list builders that scan support folders.
    /// </summary>
    internal class MySettingsSupportFileTypes {
        internal static string[] PlotFileExtensions = new[] {
            "pc3",
            "pmp",
            "ctb",
            "stb"
        };

        internal static string[] TemplateFileExtensions = new[] {
            "dwt"
        };

        internal static string[] LineTypeFileExtensions = new[] {
            "lin"
        };

        internal static string[] ShapeFileExtensions = new[] {
            "shx"
        };

        internal static string[] HatchPatternFileExtensions = new[] {
            "pat"
        };

        internal static string[] OtherSupportFileExtensions = new[] {
            "lsp",
            "fas",
            "vlx",
            "dcl",
            "dws",
            "ttf",
            "mln",
            "ies",
            "scr",
            "png",
            "jpg",
            "jpeg",
            "bmp"
        };
    }

    internal class MySettingsDefaultValues {
        // with environment variable %localrootfolder%
        internal static string DefaultAlternativePageSetUpsTemplatePath = @"%localrootfolder%\Template\SheetSets\Architectural Imperial.dwt";
    }
}
