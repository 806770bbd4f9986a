/*
 * Implements the migrator library's IFileLog with three outputs in a folder that the constructor
 * creates. The first is a text log that is flushed as each line is written. The second is an XML
 * tree of nested sections, held in memory until Dispose saves it. The third is a summary report,
 * built from SummaryReportLogUtil.LogData when WriteSummaryReport is called. That method does not
 * use the text writer, so it works before or after disposal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.CustomMigrator;

namespace MigratorExample
{
    /// <summary>
    /// The caller's logger: a text log (migration.log), an XML log of sections and elements
    /// (migration-log.xml), and the summary report (summary.xml) written from
    /// SummaryReportLogUtil.LogData when the run ends.
    /// </summary>
    public class FileLog : IFileLog, IDisposable
    {
        readonly StreamWriter m_log;
        readonly XElement m_xmlRoot = new XElement("MigrationLog");
        /// <summary>
        /// The top of the stack is the element that receives new sections and elements. The root
        /// stays at the bottom.
        /// </summary>
        readonly Stack<XElement> m_sections = new Stack<XElement>();

        public string LogFile { get; private set; }
        public string XmlLogFile { get; private set; }
        public string SummaryFile { get; private set; }

        public FileLog(string folder)
        {
            Directory.CreateDirectory(folder);
            LogFile = Path.Combine(folder, "migration.log");
            XmlLogFile = Path.Combine(folder, "migration-log.xml");
            SummaryFile = Path.Combine(folder, "summary.xml");
            m_log = new StreamWriter(LogFile) { AutoFlush = true };
            // Pushing the root lets elements logged outside any section go directly under
            // MigrationLog.
            m_sections.Push(m_xmlRoot);
        }

        public void Log2File(string sLine)
        {
            m_log.WriteLine(sLine);
        }

        public void LogXMLStartSection(LogSection section)
        {
            var element = new XElement("Section", new XAttribute("Name", section));
            m_sections.Peek().Add(element);
            m_sections.Push(element);
        }

        public void LogXMLEndSection()
        {
            // Each call must pair with LogXMLStartSection. Popping the root would leave the stack
            // empty, and Peek would then throw.
            m_sections.Pop();
        }

        public void LogXMLElement(LogOperation operation, LogCategory category, string message)
        {
            m_sections.Peek().Add(new XElement("Element", new XAttribute("Operation", operation), new XAttribute("Category", category), message));
        }

        static IEnumerable<XElement> Sections(SummaryReportLogSectionData data)
        {
            // Each dictionary key becomes a named Section. Each entry becomes an element named
            // after its category, with the message as its text.
            return data.DictLogElements.Select(s => new XElement("Section", new XAttribute("Name", s.Key),
                s.Value.Select(e => new XElement(e.Category.ToString(), e.Message))));
        }

        public void WriteSummaryReport()
        {
            var data = SummaryReportLogUtil.LogData;
            new XElement("SummaryReport",
                new XElement("General", Sections(data.GeneralSections)),
                new XElement("PlotFiles", Sections(data.PlotFilesSections)),
                data.ProfileSections.Select(p => new XElement("Profile", new XAttribute("Name", p.Key), Sections(p.Value)))).Save(SummaryFile);
        }

        public void Dispose()
        {
            m_log.Dispose();
            // The XML log is written only here, so anything logged after disposal is not saved.
            m_xmlRoot.Save(XmlLogFile);
        }
    }
}
