/*
 * Gathers the summary report's entries during a migration in one shared store, split into general,
 * plot file and per-profile section data. Each Add method forwards its entry to the matching
 * section data. A profile's section is created on the first entry for that profile name.
 */
using System.Collections.Generic;

namespace Autodesk.AutoCAD.CustomMigrator
{
    /// <summary>
    /// What the summary report shows, gathered while the migration runs: general sections, plot
    /// file sections and sections for each profile. The caller writes the report from it.
    /// </summary>
    public static class SummaryReportLogUtil
    {
        /// <summary>
        /// One instance for the whole process: entries from every migrator pile up here until the
        /// report is written.
        /// </summary>
        public static SummaryReportLogData LogData { get; } = new SummaryReportLogData();
    }

    public class SummaryReportLogData
    {
        public SummaryReportLogSectionData GeneralSections { get; } = new SummaryReportLogSectionData();
        public SummaryReportLogSectionData PlotFilesSections { get; } = new SummaryReportLogSectionData();
        public Dictionary<string, SummaryReportLogSectionData> ProfileSections { get; } = new Dictionary<string, SummaryReportLogSectionData>();

        public void AddGeneralXMLElement(SummaryReportLogSection section, LogOperation operation, SummaryReportLogCategory category, string message)
        {
            GeneralSections.AddXMLElement(section, operation, category, message);
        }

        public void AddPlotFilesXMLElement(SummaryReportLogSection section, LogOperation operation, SummaryReportLogCategory category, string message)
        {
            PlotFilesSections.AddXMLElement(section, operation, category, message);
        }

        public void AddProfileXMLElement(string profileName, SummaryReportLogSection section, LogOperation operation, SummaryReportLogCategory category, string message)
        {
            // The dictionary uses its default case-sensitive comparer, so "Default" and "default"
            // get separate sections.
            if (!ProfileSections.ContainsKey(profileName))
                ProfileSections.Add(profileName, new SummaryReportLogSectionData());
            ProfileSections[profileName].AddXMLElement(section, operation, category, message);
        }
    }
}
