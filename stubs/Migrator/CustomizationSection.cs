// Stand-in for the CAD host's menu-customization library (Autodesk.AutoCAD.Customization), which
// is not available here. Only what the migrator calls: CustomizationSection(file).PartialCuiFiles.
// The stand-in reads the menu file as XML and lists the text of its PartialCuiFile elements.
using System.Collections.Generic;
using System.Xml;

namespace Autodesk.AutoCAD.Customization
{
    public class CustomizationSection
    {
        public List<string> PartialCuiFiles { get; } = new List<string>();

        public CustomizationSection(string menuFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(menuFile);
            foreach (XmlNode node in doc.GetElementsByTagName("PartialCuiFile"))
                PartialCuiFiles.Add(node.InnerText);
        }
    }
}
