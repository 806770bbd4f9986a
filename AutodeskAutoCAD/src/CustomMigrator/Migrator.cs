using System;
using System.IO;
using Microsoft.Win32;

namespace Autodesk.AutoCAD.CustomMigrator
{
    public static class Migrator
    {
        // Set when a step of the migration failed; the caller reads it when the run ends.
        public static bool m_bErrors = false;

        // Searches the support path of the profile the product's Profiles key names as current.
        public static string FindFirstDefaultSupportFile(bool isAcad, string file, string regRootKey)
        {
            string profilesKey = regRootKey + "\\Profiles";
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(MigUtil.StripWOWFromCURegKey(profilesKey)))
            {
                string profileName = key?.GetValue("") as string;
                return profileName == null ? null : FindFirstProfileSupportFile(isAcad, file, profilesKey + "\\" + profileName);
            }
        }

        // The first folder of the profile's support path (General\ACAD, General\Support for LT)
        // that holds the file; null when none does.
        public static string FindFirstProfileSupportFile(bool isAcad, string file, string profileKey)
        {
            if (Path.IsPathRooted(file) && File.Exists(file))
                return file;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(MigUtil.StripWOWFromCURegKey(profileKey + "\\General")))
            {
                string supportPath = key?.GetValue(isAcad ? "ACAD" : "Support") as string ?? "";
                foreach (string folder in supportPath.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string path = Path.Combine(folder, file);
                    if (File.Exists(path))
                        return path;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// The log the caller supplies: a text log and an XML log of sections and elements.
    /// </summary>
    public interface IFileLog : ITxtLog, IXmlLog
    {
    }

    /// <summary>
    /// Base of classes that write detail messages to the XML log through LogHelper.
    /// </summary>
    public class Logable
    {
        protected LogHelper LogHelper { get; private set; }

        public Logable(IXmlLog logger)
        {
            LogHelper = new LogHelper(logger);
        }
    }

    public class LogHelper
    {
        readonly IXmlLog m_logger;

        public LogHelper(IXmlLog logger)
        {
            m_logger = logger;
        }

        public void LogMessage(string format, params object[] args)
        {
            string message = args.Length == 0 ? format : string.Format(format, args);
            m_logger.LogXMLElement(LogOperation.Message, LogCategory.DetailInfo, message);
        }
    }
}
