/*
 * Holds summary-report entries grouped by section, each entry being an operation, a category and a
 * message. AddXMLElement skips an entry when its section already holds one with the same operation
 * and category and a message equal ignoring case, so a repeated error is listed once. Otherwise it
 * appends the entry, creating the section's list on first use.
 */
using System.Collections.Generic;

namespace Autodesk.AutoCAD.CustomMigrator
{
	public class SummaryReportLogElement
	{
        public SummaryReportLogElement(LogOperation operation, SummaryReportLogCategory category, string message)
        {
            Operation = operation;
            Category = category;
            // A null message becomes an empty string, so ContainsElement can call Equals on any
            // stored message.
            Message = message == null ? "" : message;
        }

        public LogOperation Operation { get; set; }

        public SummaryReportLogCategory Category { get; set; }

        public string Message { get; set; }
    }


    /// <summary>
    /// Summary Report Log Section Data : Class Definition
    /// </summary>
    public class SummaryReportLogSectionData
    {
        public Dictionary<SummaryReportLogSection, List<SummaryReportLogElement>> DictLogElements { get; private set; }

        public SummaryReportLogSectionData()
        {
            DictLogElements = new Dictionary<SummaryReportLogSection, List<SummaryReportLogElement>>();
        }

        public void AddXMLElement(SummaryReportLogSection section, LogOperation operation, SummaryReportLogCategory category, string message)
        {
            if (ContainsElement(section, operation, category, message))
                return;

            SummaryReportLogElement elem = new SummaryReportLogElement(operation, category, message);
            if (DictLogElements.ContainsKey(section))
            {
                DictLogElements[section].Add(elem);
            }
            else
            {
                List<SummaryReportLogElement> elements = new List<SummaryReportLogElement>();
                elements.Add(elem);
                DictLogElements.Add(section, elements);
            }
        }

        public bool ContainsElement(SummaryReportLogSection section, LogOperation operation, SummaryReportLogCategory category, string message)
        {
            if (!DictLogElements.ContainsKey(section))
                return false;

            foreach (SummaryReportLogElement elem in DictLogElements[section])
            {
                // A null message never matches, so AddXMLElement stores a new empty-message
                // element on every such call. Messages are compared in the current culture,
                // ignoring case.
                if (elem.Category ==  category && elem.Operation == operation && 
                    message != null && elem.Message.Equals(message, System.StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
